using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Timbrature.Models;
using Xunit;

namespace Timbrature.Tests
{
    /// <summary>
    /// The rules the sync rests on: rows to and from the server, local ids, the table replace, the
    /// gathering of dirty rows and a failed call.
    /// </summary>
    public class SincronizzazioneTests
    {
        [Fact]
        public void RigheVersoEDalServer()
        {
            var rimborso = new Rimborsi { idRimborso = -2, importo = 12.5, data = new DateTime(2026, 12, 14), attivato = true, note = null, foto = "Zm90bw==" };
            WsData riga = GenericTable.ToWsData(rimborso, Rimborsi.NOME_TABELLA);
            // A null string and the key-column name are left out; the other types are copied.
            Assert.False(riga.ContainsKey("note"));
            Assert.False(riga.ContainsKey("CampoNumeratore"));
            Assert.Equal(12.5, riga["importo"]);
            Assert.Equal(true, riga["attivato"]);

            // Back through JSON, as the server's rows arrive, with an empty value and an unknown key.
            var arrivata = JsonConvert.DeserializeObject<WsData>(JsonConvert.SerializeObject(riga));
            arrivata["idDitta"] = "";
            arrivata["colonnaSconosciuta"] = 3;
            var letto = (Rimborsi)GenericTable.FromWsData(arrivata, Rimborsi.NOME_TABELLA);
            Assert.Equal(-2, letto.idRimborso);
            Assert.Equal(12.5, letto.importo);
            Assert.Equal(new DateTime(2026, 12, 14), letto.data);
            Assert.True(letto.attivato);
            Assert.Equal("Zm90bw==", letto.foto);
            Assert.Null(letto.note);
            Assert.Equal(0, letto.idDitta);
        }

        [Fact]
        public async Task IndiciLocaliETabelle()
        {
            string cartella = Path.Combine(Path.GetTempPath(), "timbrature-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(cartella);
            App.PATH = Path.Combine(cartella, "Presenze_SQLite.db3");
            typeof(App).GetField("database", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var conn = App.Database.GetConnection();

            // An empty table, then a table whose lowest key is positive, give -1; a negative
            // minimum gives the next one below it.
            Assert.Equal(-1, await new Models.Timbrature().GetNextIndex(Models.Timbrature.NOME_TABELLA));
            conn.Insert(new VarchiAccesso { idVarco = 5 });
            Assert.Equal(-1, await new VarchiAccesso().GetNextIndex(VarchiAccesso.NOME_TABELLA));
            conn.Insert(new VarchiAccesso { idVarco = -3 });
            Assert.Equal(-4, await new VarchiAccesso().GetNextIndex(VarchiAccesso.NOME_TABELLA));

            // The server's copy replaces the whole table, and its rows arrive clean.
            var riga = GenericTable.ToWsData(new VarchiAccesso { idVarco = 9, nome = "Ufficio", IsDirty = true, IsTombstone = true }, VarchiAccesso.NOME_TABELLA);
            Assert.Equal("", FunzioniSync.SincronizzaTabella(VarchiAccesso.NOME_TABELLA, conn, new List<WsData> { riga }));
            var varchi = conn.Table<VarchiAccesso>().ToList();
            Assert.Equal(9, Assert.Single(varchi).idVarco);
            Assert.False(varchi[0].IsDirty || varchi[0].IsTombstone);

            // Every dirty row goes up, stamps as the other tables.
            conn.Insert(new Models.Timbrature { idTimbratura = -1, IsDirty = true });
            conn.Insert(new Models.Timbrature { idTimbratura = -2, IsDirty = true });
            conn.Insert(new Models.Timbrature { idTimbratura = 4 });
            conn.Insert(new Rimborsi { idRimborso = -1, IsDirty = true });
            conn.Insert(new Rimborsi { idRimborso = -2, IsDirty = true });
            conn.Insert(new Rimborsi { idRimborso = 3 });
            conn.Close();
            Assert.Equal(2, (await FunzioniSync.getRecordsDaSincronizzare(Models.Timbrature.NOME_TABELLA)).Count);
            var rimborsi = await FunzioniSync.getRecordsDaSincronizzare(Rimborsi.NOME_TABELLA);
            Assert.Equal(new[] { -1, -2 }, rimborsi.Select(r => (int)r["idRimborso"]).OrderByDescending(i => i));
        }

        [Fact]
        public void ServerCheNonRispondeBene()
        {
            // A port that accepts connections and closes them: the probe finds it up, the call fails.
            var rotto = new TcpListener(IPAddress.Loopback, 0);
            rotto.Start();
            Task.Run(() => { while (true) rotto.AcceptTcpClient().Close(); });
            using (var scena = new Scena())
            {
                scena.Configura();
                scena.Cmd("tap Impostazioni");
                scena.Cmd("type editUrl http://127.0.0.1:" + ((IPEndPoint)rotto.LocalEndpoint).Port);
                // The client's failure text comes back as Errore and is shown; nothing throws.
                Assert.Contains("\"Si è verificato un problema nella comunicazione con il server.", scena.Cmd("tap SALVA"));
            }
            rotto.Stop();
        }
    }
}
