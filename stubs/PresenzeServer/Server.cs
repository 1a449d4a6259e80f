// Stand-in for the company's PresenzeService web service (PresenzeService.asmx, SOAP 1.1 GetData(metodo, parametri),
// JSON in and out), which the app syncs with and which cannot be had here. A small HttpListener server on loopback
// over a JSON file of tables (the app's table and column names), read on every call and written back after a change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PresenzeServer
{
    public class Server : IDisposable
    {
        static readonly string[] Tabelle = { "Contatti", "Contatti_Dispositivi", "ProfiloUtenze", "VarchiAccesso",
            "VarchiAccesso_Contatti", "OrariRighe", "Assenze", "Attivita", "ClassificazioneOre", "CategorieRimborso",
            "Timbrature", "IntegrazioneTimbrature", "Rimborsi" };

        // Tables the phone uploads, with their primary key.
        static readonly Dictionary<string, string> Chiavi = new Dictionary<string, string>
        {
            { "Timbrature", "idTimbratura" }, { "VarchiAccesso", "idVarco" },
            { "IntegrazioneTimbrature", "idOrarioAggiuntivo" }, { "Rimborsi", "idRimborso" }
        };

        // Tables that carry only the user's rows, with the user's column.
        static readonly Dictionary<string, string> ColonneUtente = new Dictionary<string, string>
        {
            { "Contatti", "idContatto" }, { "Timbrature", "UserID" }, { "IntegrazioneTimbrature", "idContatto" },
            { "Rimborsi", "idContatto" }, { "Contatti_Dispositivi", "idContatto" }
        };

        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Tempuri = "http://tempuri.org/";
        static readonly JsonSerializerSettings Json = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        readonly HttpListener listener = new HttpListener();
        readonly string dataFile;
        readonly object gate = new object();

        public Server(string url, string dataFile)
        {
            if (!new Uri(url).IsLoopback)
                throw new ArgumentException("Only a loopback url is allowed: " + url);
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            this.dataFile = dataFile;
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(ctx));
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            int status = 200;
            string type = "text/xml; charset=utf-8", body;
            if (!req.Url.AbsolutePath.Equals("/PresenzeService.asmx", StringComparison.OrdinalIgnoreCase))
            {
                status = 404; type = "text/plain"; body = "Not found";
            }
            else if (req.HttpMethod == "GET")
            {
                type = "text/html; charset=utf-8";
                body = "<html><body><h1>PresenzeService</h1><p>GetData(metodo, parametri)</p></body></html>";
            }
            else if (req.HttpMethod != "POST")
            {
                status = 405; type = "text/plain"; body = "Method not allowed";
            }
            else
            {
                string code = "soap:Client";
                try
                {
                    string xml = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                    var call = XDocument.Parse(xml).Root.Element(Soap + "Body").Element(Tempuri + "GetData");
                    string metodo = (string)call.Element(Tempuri + "metodo") ?? "";
                    string parametri = (string)call.Element(Tempuri + "parametri") ?? "";
                    string result;
                    lock (gate)
                        result = GetData(metodo, parametri, ref code);
                    body = Envelope(new XElement(Tempuri + "GetDataResponse", new XElement(Tempuri + "GetDataResult", result)));
                }
                catch (Exception e)
                {
                    status = 500;
                    body = Envelope(new XElement(Soap + "Fault", new XElement("faultcode", code), new XElement("faultstring", e.Message)));
                }
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static string Envelope(XElement content)
        {
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", content)).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The sync: checks user and device, applies the uploaded rows, answers with the tables.
        /// </summary>
        string GetData(string metodo, string parametri, ref string code)
        {
            if (metodo != "")
                return Reply(new JObject { ["errore"] = "Metodo non previsto: " + metodo });
            var p = JsonConvert.DeserializeObject<JObject>(parametri, Json);
            int user = (int?)p["userid"] ?? 0;
            string device = (string)p["deviceId"] ?? "";
            code = "soap:Server";
            var db = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(dataFile), Json);
            string now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            bool changed = false;

            // 1. The user must be Attivo and the device abilitato for that user; an unseen device is added, not enabled.
            var contatto = Tabella(db, "Contatti").FirstOrDefault(r => (int?)r["idContatto"] == user);
            var dispositivi = Tabella(db, "Contatti_Dispositivi");
            var link = dispositivi.FirstOrDefault(r => (int?)r["idContatto"] == user && (string)r["idDispositivo"] == device);
            if (link == null && contatto != null)
            {
                dispositivi.Add(new JObject
                {
                    ["idAssociazione"] = ProssimaChiave(dispositivi, "idAssociazione"), ["idContatto"] = user,
                    ["idDispositivo"] = device, ["descrizione"] = "", ["abilitato"] = false,
                    ["DataInserimento"] = now, ["DataModifica"] = now, ["IdOperatore"] = 0, ["IsDirty"] = false, ["IsTombstone"] = false
                });
                changed = true;
            }
            if (contatto == null || (bool?)contatto["Attivo"] != true || link == null || (bool?)link["abilitato"] != true)
            {
                if (changed)
                    Salva(db);
                return Reply(new JObject { ["errore"] = "Utente o dispositivo non abilitato" });
            }

            // 2. Uploaded rows by primary key: tombstones delete, keys below 0 get the next free key, others replace.
            foreach (var kv in Chiavi)
            {
                if (!(p[kv.Key] is JArray righe))
                    continue;
                var tabella = Tabella(db, kv.Key);
                foreach (JObject riga in righe)
                {
                    int id = (int)riga[kv.Value];
                    foreach (var vecchia in tabella.Where(r => (int?)r[kv.Value] == id).ToList())
                        vecchia.Remove();
                    changed = true;
                    if ((bool?)riga["IsTombstone"] == true)
                        continue;
                    riga[kv.Value] = id < 0 ? ProssimaChiave(tabella, kv.Value) : id;
                    riga["IsDirty"] = false;
                    riga["IsTombstone"] = false;
                    tabella.Add(riga);
                }
            }
            if (changed)
                Salva(db);

            // 3. Every table; the user's tables carry only the user's rows.
            var reply = new JObject { ["errore"] = "", ["lastSync"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            foreach (string t in Tabelle)
                reply[t] = new JArray(Tabella(db, t).Where(r => !ColonneUtente.ContainsKey(t) || (int?)r[ColonneUtente[t]] == user));
            return Reply(reply);
        }

        static JArray Tabella(JObject db, string nome)
        {
            if (!(db[nome] is JArray t))
                db[nome] = t = new JArray();
            return t;
        }

        static int ProssimaChiave(JArray tabella, string chiave)
        {
            return Math.Max(1, tabella.Select(r => (int?)r[chiave] ?? 0).DefaultIfEmpty(0).Max() + 1);
        }

        void Salva(JObject db)
        {
            File.WriteAllText(dataFile, db.ToString(Formatting.Indented));
        }

        static string Reply(JObject o)
        {
            return o.ToString(Formatting.None);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string url = "http://127.0.0.1:5077", data = Path.Combine(AppContext.BaseDirectory, "dati.json");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--urls")
                    url = args[i + 1];
                else if (args[i] == "--data")
                    data = args[i + 1];
            }
            var server = new Server(url, data);
            server.Start();
            Console.WriteLine("PresenzeService on " + url + "/PresenzeService.asmx, data " + data);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
