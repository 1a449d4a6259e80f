using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Timbrature.Models;
using Xunit;

namespace Timbrature.Tests
{
    /// <summary>
    /// The rules the sync rests on: rows to and from the server, local ids, the table replace and
    /// the gathering of dirty rows.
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
        public async System.Threading.Tasks.Task IndiciLocaliETabelle()
        {
            using (var scena = new Scena())
            {
                var conn = App.Database.GetConnection();
                // An empty table, then a table whose lowest key is positive, give -1; a negative
                // minimum gives the next one below it.
                Assert.Equal(-1, await new Timbrature.Models.Timbrature().GetNextIndex(Timbrature.Models.Timbrature.NOME_TABELLA));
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

                // One dirty stamp at a time goes up; every dirty row of the other tables does.
                conn.Insert(new Timbrature.Models.Timbrature { idTimbratura = -1, IsDirty = true });
                conn.Insert(new Timbrature.Models.Timbrature { idTimbratura = -2, IsDirty = true });
                conn.Insert(new Timbrature.Models.Timbrature { idTimbratura = 4 });
                conn.Insert(new Rimborsi { idRimborso = -1, IsDirty = true });
                conn.Insert(new Rimborsi { idRimborso = -2, IsDirty = true });
                conn.Insert(new Rimborsi { idRimborso = 3 });
                conn.Close();
                Assert.Single(await FunzioniSync.getRecordsDaSincronizzare(Timbrature.Models.Timbrature.NOME_TABELLA));
                var rimborsi = await FunzioniSync.getRecordsDaSincronizzare(Rimborsi.NOME_TABELLA);
                Assert.Equal(new[] { -1, -2 }, rimborsi.Select(r => (int)r["idRimborso"]).OrderByDescending(i => i));
            }
        }

        [Fact]
        public void ServerIrraggiungibileDiventaErrore()
        {
            using (var scena = new Scena())
            {
                scena.Cmd("launch");
                // A port nothing listens on: the client's failure text becomes Errore, nothing throws.
                WsData risposta = Funzioni.CallWebService("", new WsData(), "http://127.0.0.1:1");
                Assert.StartsWith("Si è verificato un problema nella comunicazione con il server", risposta.Errore);
            }
        }
    }
}
