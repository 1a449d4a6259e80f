using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Phone;
using PresenzeServer;
using SQLite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Timbrature.Tests
{
    /// <summary>
    /// One try of the app as a user runs it: the server on a copy of its sample data, on a free
    /// loopback port, and a phone with its own storage folder. The app runs in the phone's own
    /// process, so its state is read from its files.
    /// </summary>
    public sealed class Scena : IDisposable
    {
        public readonly string Cartella = Path.Combine(Path.GetTempPath(), "timbrature-" + Guid.NewGuid().ToString("N"));
        public readonly string FileDati;
        public readonly string Url;
        public readonly PhoneDevice Telefono;
        readonly Server server;

        public Scena()
        {
            Directory.CreateDirectory(Cartella);
            FileDati = Path.Combine(Cartella, "dati.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "dati.json"), FileDati);
            var porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)porta.LocalEndpoint).Port;
            porta.Stop();
            server = new Server(Url, FileDati);
            server.Start();
            Telefono = new PhoneDevice(Path.Combine(Cartella, "telefono"));
        }

        public string Cmd(string riga) => Telefono.Command(riga);

        public JArray Tabella(string nome) => (JArray)JObject.Parse(File.ReadAllText(FileDati))[nome];

        public void ModificaDati(Action<JObject> modifica)
        {
            var dati = JObject.Parse(File.ReadAllText(FileDati));
            modifica(dati);
            File.WriteAllText(FileDati, dati.ToString());
        }

        /// <summary>
        /// A stamp row of user 7 on the server, with the given slots set to today's times.
        /// </summary>
        public void AggiungiTimbratura(params (string casella, string ora)[] orari)
        {
            var riga = new JObject { ["idTimbratura"] = 1, ["UserID"] = 7, ["idDitta"] = 1 };
            foreach (var (casella, ora) in orari)
                riga[casella] = DateTime.Today.Add(TimeSpan.Parse(ora));
            ModificaDati(d => ((JArray)d["Timbrature"]).Add(riga));
        }

        /// <summary>
        /// The app's local tables, as the phone keeps them.
        /// </summary>
        public List<T> Locale<T>() where T : new()
        {
            using (var db = new SQLiteConnection(Path.Combine(Cartella, "telefono", "Presenze_SQLite.db3"), true))
                return db.Table<T>().ToList();
        }

        public string Impostazione(string chiave)
        {
            var valori = JObject.Parse(File.ReadAllText(Path.Combine(Cartella, "telefono", "settings.json")));
            return (string)valori[chiave];
        }

        /// <summary>
        /// The first start as the README's session does it: the settings saved, the device enabled
        /// on the server by hand, saved again, the calendar shown.
        /// </summary>
        public void Configura(bool notifiche = false)
        {
            SalvaImpostazioni(notifiche);
            AbilitaDispositivo();
        }

        /// <summary>
        /// The first save: the server does not know the device yet and refuses it.
        /// </summary>
        public void SalvaImpostazioni(bool notifiche = false)
        {
            Cmd("launch");
            Cmd("type editUrl " + Url);
            Cmd("type UserId 7");
            if (notifiche)
                Cmd("tap label_checkbox");
            Assert.Contains("\"Utente o dispositivo non abilitato\"", Cmd("tap SALVA"));
            Cmd("answer OK");
        }

        public void AbilitaDispositivo()
        {
            ModificaDati(d =>
            {
                foreach (var riga in d["Contatti_Dispositivi"])
                    riga["abilitato"] = true;
            });
            Cmd("tap Impostazioni");
            Assert.DoesNotContain("alert:", Cmd("tap SALVA"));
        }

        /// <summary>
        /// Opens the settings and comes back: the calendar page appears again and syncs.
        /// </summary>
        public string Risincronizza()
        {
            Cmd("tap Impostazioni");
            string uscita = Cmd("back");
            Assert.DoesNotContain("alert:", uscita);
            return uscita;
        }

        public void Dispose()
        {
            Telefono.Dispose();
            server.Dispose();
            try { Directory.Delete(Cartella, true); } catch (IOException) { }
        }
    }
}
