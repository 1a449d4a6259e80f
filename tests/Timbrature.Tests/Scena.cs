using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Phone;
using PresenzeServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Timbrature.Tests
{
    /// <summary>
    /// One try of the app as a user runs it: the server on a copy of its sample data, on a free
    /// loopback port, and a phone with its own storage folder.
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
            Directory.CreateDirectory(Path.Combine(Cartella, "telefono"));
            FileDati = Path.Combine(Cartella, "dati.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "dati.json"), FileDati);
            var porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)porta.LocalEndpoint).Port;
            porta.Stop();
            server = new Server(Url, FileDati);
            server.Start();
            // App.PATH and the database are process-wide: point them at this phone's storage.
            App.PATH = Path.Combine(Cartella, "telefono", "Presenze_SQLite.db3");
            typeof(App).GetField("database", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Telefono = new PhoneDevice(Path.Combine(Cartella, "telefono"));
        }

        public string Cmd(string riga) => Telefono.Command(riga);

        public JObject Dati => JObject.Parse(File.ReadAllText(FileDati));

        public JArray Tabella(string nome) => (JArray)Dati[nome];

        /// <summary>
        /// The first start as the README's session does it: the settings saved, the device enabled
        /// on the server by hand, saved again, the calendar shown.
        /// </summary>
        public void Configura(bool notifiche = false)
        {
            Cmd("launch");
            Cmd("type editUrl " + Url);
            Cmd("type UserId 7");
            if (notifiche)
                Cmd("tap label_checkbox");
            Assert.Contains("Utente o dispositivo non abilitato", Cmd("tap SALVA"));
            Cmd("answer OK");
            var dati = Dati;
            foreach (var riga in dati["Contatti_Dispositivi"])
                riga["abilitato"] = true;
            File.WriteAllText(FileDati, dati.ToString());
            Cmd("tap Impostazioni");
            Assert.DoesNotContain("non abilitato", Cmd("tap SALVA"));
        }

        public void Dispose()
        {
            Telefono.Dispose();
            server.Dispose();
            try { Directory.Delete(Cartella, true); } catch (IOException) { }
        }
    }
}
