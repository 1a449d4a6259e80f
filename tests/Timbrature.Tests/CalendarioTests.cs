using System;
using Newtonsoft.Json.Linq;
using Timbrature.Models;
using Xunit;

namespace Timbrature.Tests
{
    public class CalendarioTests
    {
        [Fact]
        public void SincronizzazioneECalendario()
        {
            using (var scena = new Scena())
            {
                scena.AggiungiTimbratura(("orarioIngresso1", "08:30"), ("orarioUscita1", "12:30"), ("orarioIngresso2", "14:00"));
                scena.ModificaDati(d => ((JArray)d["Rimborsi"]).Add(new JObject
                {
                    ["idRimborso"] = 1, ["idCategorieRimborso"] = 1, ["idContatto"] = 7, ["data"] = DateTime.Today, ["importo"] = 8.5, ["attivato"] = true
                }));

                // A server that refuses the device: its message, and stamping disabled.
                scena.SalvaImpostazioni();
                Assert.Equal("False", scena.Impostazione("Abilitato"));

                scena.AbilitaDispositivo();
                Assert.Equal("True", scena.Impostazione("Abilitato"));
                Assert.Equal("1", scena.Impostazione("IdDitta"));
                Assert.Equal("200", scena.Impostazione("RaggioVarchiAttivita"));
                Assert.Equal(7, scena.Locale<OrariRighe>().Count);
                Assert.Equal(2, scena.Locale<VarchiAccesso>().Count);

                // Each pair of the day's row is an agenda item; the refund's day is marked (the page
                // reads the refunds as it appears, before its sync, so from the next time on).
                scena.Risincronizza();
                string schermo = scena.Cmd("screen");
                Assert.Contains("08:30 - 12:30 [Green]", schermo);
                Assert.Contains("14:00 -  [Red]", schermo);
                Assert.Contains("(background Azure)", schermo);
                Assert.Contains("Punti di accesso", schermo);

                // A profile that may no longer save access points: the menu item goes at the next sync.
                scena.ModificaDati(d => d["ProfiloUtenze"][0]["AbilitatoSalvataggioPuntiAccesso"] = false);
                scena.Risincronizza();
                Assert.DoesNotContain("Punti di accesso", scena.Cmd("screen"));
            }
        }
    }
}
