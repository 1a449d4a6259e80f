/*
 * Drives the stamping flow end to end through the Scena harness: each test sets up a scene, sets
 * Wi-Fi, GPS, network and permission state with text commands, taps the entry or exit button,
 * answers the dialogs, and then checks the server's Timbrature rows, the local database or the
 * screen text. Riga and Vuota read the one row of the day and test a slot for emptiness. Seeded
 * stamps from AggiungiTimbratura come before Configura, while position and network commands come
 * after it.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SQLite;
using Xunit;

namespace Timbrature.Tests
{
    public class TimbraturaTests
    {
        /// <summary>
        /// Assert.Single fails the test if the server holds anything other than exactly one row, so
        /// every test here works on a single day's record.
        /// </summary>
        static JToken Riga(Scena scena) => Assert.Single(scena.Tabella("Timbrature"));

        /// <summary>
        /// A slot missing from the row reads as null and is mapped to DateTime.MinValue, so an
        /// absent slot and one holding MinValue both count as empty.
        /// </summary>
        static bool Vuota(JToken riga, string casella) => (riga.Value<DateTime?>(casella) ?? DateTime.MinValue) == DateTime.MinValue;

        [Fact]
        public void Ingresso()
        {
            using (var scena = new Scena())
            {
                scena.Configura();
                scena.Cmd("wifi Ufficio aa:bb:cc:dd:ee:01");
                scena.Cmd("gps 45.0703 7.6869");
                scena.Cmd("network off");
                // With the network off the tap only shows the message; the Assert.Empty after
                // network on shows that nothing was stored or sent later.
                Assert.Contains("\"Connessione internet assente.\"", scena.Cmd("tap btnTimbraIngresso"));
                scena.Cmd("answer OK");
                scena.Cmd("network on");
                Assert.Empty(scena.Tabella("Timbrature"));
                scena.Cmd("tap btnTimbraIngresso");

                // The day's row reached the server with the access point, and the calendar shows it.
                var riga = Riga(scena);
                Assert.Equal(7, (int)riga["UserID"]);
                Assert.Equal(1, (int)riga["idVarcoIngresso1"]);
                // The row arrives with id 1 rather than a negative local id of the kind
                // GetNextIndex hands out.
                Assert.Equal(1, (int)riga["idTimbratura"]);
                DateTime ingresso = (DateTime)riga["orarioIngresso1"];
                Assert.Equal(DateTime.Today, ingresso.Date);
                // An entry with no exit yet renders as the entry time, a dash and an empty exit,
                // tagged Red.
                Assert.Contains(ingresso.ToString("HH:mm") + " -  [Red]", scena.Cmd("screen"));
            }
        }

        [Fact]
        public void TimbraturaRimastaDaInviare()
        {
            using (var scena = new Scena())
            {
                scena.Configura();
                // Yesterday's entry, left unsent by an app that ended before its sync.
                using (var db = new SQLiteConnection(Path.Combine(scena.Cartella, "telefono", "Presenze_SQLite.db3"), true))
                    db.Insert(new Models.Timbrature { idTimbratura = -1, UserID = 7, orarioIngresso1 = DateTime.Today.AddDays(-1).AddHours(8), IsDirty = true });
                scena.Cmd("wifi Ufficio aa:bb:cc:dd:ee:01");
                scena.Cmd("gps 45.0703 7.6869");
                scena.Cmd("tap btnTimbraIngresso");

                // Both reach the server with today's stamp.
                var giorni = scena.Tabella("Timbrature").Select(r => ((DateTime)r["orarioIngresso1"]).Date).OrderBy(g => g);
                // The dates are sorted, so the check does not depend on the order in which the
                // server returns rows.
                Assert.Equal(new[] { DateTime.Today.AddDays(-1), DateTime.Today }, giorni);
            }
        }

        [Fact]
        public void UscitaSenzaIngresso()
        {
            using (var scena = new Scena())
            {
                scena.Configura();
                scena.Cmd("wifi Ufficio aa:bb:cc:dd:ee:01");
                scena.Cmd("gps 45.0703 7.6869");
                // btnTimbra is the exit button; with no entry today it asks before stamping.
                Assert.Contains("Mancata timbratura ingresso. Timbrare comunque l'uscita?", scena.Cmd("tap btnTimbra"));
                scena.Cmd("answer Si");

                var riga = Riga(scena);
                // The exit goes to slot 1 and the entry in that slot stays empty.
                Assert.True(Vuota(riga, "orarioIngresso1"));
                DateTime uscita = (DateTime)riga["orarioUscita1"];
                Assert.Equal(DateTime.Today, uscita.Date);
                Assert.Equal(1, (int)riga["idVarcoUscita1"]);
                Assert.Contains(" - " + uscita.ToString("HH:mm") + " [Red]", scena.Cmd("screen"));
            }
        }

        [Fact]
        public void OrdineDelleCaselleEMassimo()
        {
            using (var scena = new Scena())
            {
                // Seeds a day with an 08:30 entry in slot 1 and no exit, before the scene is
                // configured.
                scena.AggiungiTimbratura(("orarioIngresso1", "08:30"));
                scena.Configura();
                scena.Cmd("wifi Ufficio aa:bb:cc:dd:ee:01");
                scena.Cmd("gps 45.0703 7.6869");

                // An entry with the previous exit missing asks, then takes the next entry slot.
                Assert.Contains("Mancata timbratura uscita. Timbrare comunque l'entrata?", scena.Cmd("tap btnTimbraIngresso"));
                scena.Cmd("answer Si");
                Assert.False(Vuota(Riga(scena), "orarioIngresso2"));

                // Within five minutes of the last stamp the user is asked; Annulla stamps nothing.
                Assert.Contains("Vuoi timbrare nuovamente?", scena.Cmd("tap btnTimbra"));
                scena.Cmd("answer Annulla");
                Assert.True(Vuota(Riga(scena), "orarioUscita2"));

                // The exit skips slot 1, whose entry 2 already follows it; then the slots fill in order.
                foreach (string pulsante in new[] { "btnTimbra", "btnTimbraIngresso", "btnTimbra", "btnTimbraIngresso", "btnTimbra" })
                {
                    // Each tap is followed by Si, which accepts the repeat prompt, since every
                    // stamp falls within five minutes of the previous one. The five taps fill
                    // orarioUscita2, orarioIngresso3, orarioUscita3, orarioIngresso4 and
                    // orarioUscita4 in that order.
                    scena.Cmd("tap " + pulsante);
                    scena.Cmd("answer Si");
                }
                var riga = Riga(scena);
                Assert.True(Vuota(riga, "orarioUscita1"));
                foreach (string casella in new[] { "orarioUscita2", "orarioIngresso3", "orarioUscita3", "orarioIngresso4", "orarioUscita4" })
                    Assert.False(Vuota(riga, casella));

                // All four pairs used: both buttons refuse.
                foreach (string pulsante in new[] { "btnTimbraIngresso", "btnTimbra" })
                {
                    scena.Cmd("tap " + pulsante);
                    // The limit message only appears after the repeat prompt has been accepted.
                    Assert.Contains("\"Numero massimo di timbrature raggiunto\"", scena.Cmd("answer Si"));
                    scena.Cmd("answer Ok");
                }
            }
        }

        [Fact]
        public void TimbraturaRifiutataVieneAnnullata()
        {
            using (var scena = new Scena())
            {
                // Three seeded slots at 08:30, 12:30 and 14:00, which the later checks read back
                // as AddHours(12.5) and AddHours(14).
                scena.AggiungiTimbratura(("orarioIngresso1", "08:30"), ("orarioUscita1", "12:30"), ("orarioIngresso2", "14:00"));
                scena.Configura();
                scena.Cmd("wifi Ufficio aa:bb:cc:dd:ee:01");
                scena.Cmd("gps 45.0703 7.6869");
                // The device is disabled in the server's data after setup, so the tap succeeds
                // locally and the sync that follows is refused.
                scena.ModificaDati(d => d["Contatti_Dispositivi"][0]["abilitato"] = false);

                // The server refuses the sync: the stamp is taken back, only the latest slot.
                Assert.Contains("\"Utente o dispositivo non abilitato\"", scena.Cmd("tap btnTimbra"));
                scena.Cmd("answer OK");
                var locale = scena.Locale<Models.Timbrature>().Single();
                // Only the exit just stamped is cleared. The earlier slots keep their seeded
                // times.
                Assert.Equal(DateTime.MinValue, locale.orarioUscita2);
                Assert.Equal(DateTime.Today.AddHours(14), locale.orarioIngresso2);
                Assert.Equal(DateTime.Today.AddHours(12.5), locale.orarioUscita1);
                Assert.True(Vuota(Riga(scena), "orarioUscita2"));

                // Until the device is enabled again, stamping is refused.
                Assert.Contains("Utente o dispositivo non abilitato. Esegui nuovamente l'accesso", scena.Cmd("tap btnTimbraIngresso"));
            }
        }

        [Fact]
        public void RiconoscimentoDelPunto()
        {
            using (var scena = new Scena())
            {
                scena.Configura();
                // On the Wi-Fi point and inside the GPS point: Wi-Fi wins.
                scena.Cmd("wifi Ufficio aa:bb:cc:dd:ee:01");
                scena.Cmd("gps 45.0703 7.6869");
                scena.Cmd("tap btnTimbraIngresso");
                // Both the Wi-Fi point and the GPS point match here, and the Wi-Fi point's id, 1,
                // is the one stored.
                Assert.Equal(1, (int)Riga(scena)["idVarcoIngresso1"]);

                // Off Wi-Fi, inside the GPS point's radius.
                scena.Cmd("wifi off");
                scena.Cmd("tap btnTimbra");
                scena.Cmd("answer Si");
                Assert.Equal(2, (int)Riga(scena)["idVarcoUscita1"]);
                // The position is stored as "latitude,longitude" and reaches the server as given.
                Assert.Equal("45.0703,7.6869", (string)Riga(scena)["gpsUscita1"]);

                // Outside every point, within the user's radius of an activity site.
                scena.Cmd("gps 45.0641 7.6601");
                scena.Cmd("tap btnTimbraIngresso");
                scena.Cmd("answer Si");
                // -1 means no access point matched, and the activity site's id is recorded
                // instead.
                Assert.Equal(-1, (int)Riga(scena)["idVarcoIngresso2"]);
                Assert.Equal(1, (int)Riga(scena)["idAttivitaIngresso2"]);

                // Far from everything: asked, and stamped with the position alone.
                scena.Cmd("gps 45.5 7.9");
                Assert.Contains("Vuoi timbrare comunque?", scena.Cmd("tap btnTimbra"));
                scena.Cmd("answer Si");
                // Two answers: one accepts the far-away prompt and the other the repeat prompt.
                // Without both, no exit would be stamped.
                scena.Cmd("answer Si");
                var riga = Riga(scena);
                Assert.Equal(-1, (int)riga["idVarcoUscita2"]);
                Assert.Equal(-1, (int)riga["idAttivitaUscita2"]);
                Assert.Equal("45.5,7.9", (string)riga["gpsUscita2"]);

                // No position at all: refused.
                scena.Cmd("permission Location denied");
                // With location permission denied and Wi-Fi off there is no way to place the
                // device.
                Assert.Contains("Dispositivo non connesso ad un punto di accesso WI-FI o GPS", scena.Cmd("tap btnTimbraIngresso"));
                scena.Cmd("answer OK");
                // The refused tap leaves the third entry slot empty.
                Assert.True(Vuota(Riga(scena), "orarioIngresso3"));
            }
        }
    }
}
