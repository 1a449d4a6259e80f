/*
 * Adds a Wi-Fi point and a GPS point from the access-point popup, deletes point 2, and checks what
 * the next sync leaves on the server. The test then stamps an entry and expects it to carry the
 * server id of the new Wi-Fi point. The sample data start with two local points.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Timbrature.Tests
{
    public class PuntiAccessoTests
    {
        [Fact]
        public void SalvaEdEliminaPunti()
        {
            using (var scena = new Scena())
            {
                scena.Configura();
                Assert.Contains("popup: PopupPage", scena.Cmd("tap Punti di accesso"));

                // Not on Wi-Fi: an alert and no row.
                Assert.Contains("alert:", scena.Cmd("tap salvaWifi"));
                scena.Cmd("answer OK");
                // The count is still the two points from the sample data, so the refused save
                // added nothing.
                Assert.Equal(2, scena.Locale<Models.VarchiAccesso>().Count);

                // The codice and MACaddress checked below come from this network's name and
                // address.
                scena.Cmd("wifi Casa 11:22:33:44:55:66");
                scena.Cmd("type nome Casa");
                scena.Cmd("tap salvaWifi");
                // The picked map position is stored as the text "45.2,7.7" in the GPS field.
                scena.Cmd("map 45.2 7.7");
                scena.Cmd("type nome Cantiere");
                scena.Cmd("type raggio 100");
                scena.Cmd("tap salvaGps");
                // This removes the point with idVarco 2, which must be gone on the server after
                // the sync.
                scena.Cmd("tap elimina_2");
                scena.Cmd("tap chiudi");

                // The next sync sends the new points and the deletion; the server gives the ids.
                scena.Risincronizza();
                var varchi = scena.Tabella("VarchiAccesso");
                Assert.DoesNotContain(varchi, v => (int)v["idVarco"] == 2);
                var casa = varchi.Single(v => (string)v["nome"] == "Casa");
                Assert.Equal(("W", "Casa", "11:22:33:44:55:66"), ((string)casa["tipo"], (string)casa["codice"], (string)casa["MACaddress"]));
                var cantiere = varchi.Single(v => (string)v["nome"] == "Cantiere");
                Assert.Equal(("G", "45.2,7.7", 100), ((string)cantiere["tipo"], (string)cantiere["GPS"], (int)cantiere["raggio"]));

                // A stamp on the new Wi-Fi carries its server id.
                scena.Cmd("gps 45.0 7.0");
                scena.Cmd("tap btnTimbraIngresso");
                Assert.Equal((int)casa["idVarco"], (int)Assert.Single(scena.Tabella("Timbrature"))["idVarcoIngresso1"]);
            }
        }
    }
}
