/*
 * Drives the day popup for hours and refunds through the phone's text commands, then reads the
 * server's data file to see what the sync sent. ApriGiornoConRimborso is the shared setup for both
 * tests. It seeds a stamp row on the server, configures the app, opens today's agenda item, stages
 * a photo file for the camera, ticks refund 1 and takes the picture. Nothing reaches the server
 * until a settings save or a Risincronizza round trip, so every server-side check comes after one
 * of those.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Timbrature.Tests
{
    public class DistribuzioneOreTests
    {
        /// <summary>
        /// A stamped day, its popup open from the agenda, the Pasto refund ticked with a photo.
        /// </summary>
        static byte[] ApriGiornoConRimborso(Scena scena)
        {
            // The row is added before Configura so that the sync run by its second save brings the
            // stamp to the phone, and the agenda can show "08:30 - 12:30".
            scena.AggiungiTimbratura(("orarioIngresso1", "08:30"), ("orarioUscita1", "12:30"));
            scena.Configura();
            scena.Cmd("day " + DateTime.Today.ToString("yyyy-MM-dd"));
            Assert.Contains("popup: DistribuzioneOre", scena.Cmd("tap 08:30 - 12:30"));
            byte[] foto = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4 };
            string file = Path.Combine(scena.Cartella, "scontrino.jpg");
            File.WriteAllBytes(file, foto);
            // The camera command has to come before the btnPicture tap so that the picture taken
            // is this file. The bytes are returned so callers can compare them, in base64, with
            // the server's foto field.
            scena.Cmd("camera " + file);
            scena.Cmd("tap rimborso_1/checkEnabled");
            scena.Cmd("tap rimborso_1/btnPicture");
            return foto;
        }

        /// <summary>
        /// On a phone set to Italian, as the app's users have it.
        /// </summary>
        [Fact]
        public void OreERimborsiDelGiorno()
        {
            var cultura = CultureInfo.CurrentCulture;
            // The culture is swapped only for the body and restored in finally, even when an
            // assertion throws, so later tests run under the original culture.
            CultureInfo.CurrentCulture = new CultureInfo("it-IT");
            try
            {
                OreERimborsiDelGiornoInItaliano();
            }
            finally
            {
                CultureInfo.CurrentCulture = cultura;
            }
        }

        static void OreERimborsiDelGiornoInItaliano()
        {
            using (var scena = new Scena())
            {
                byte[] foto = ApriGiornoConRimborso(scena);
                scena.Cmd("type ore_2/n_ore 2");
                scena.Cmd("type ore_2/n_min 30");
                // The amount is typed with a dot under Italian culture, and the stored value is
                // checked as 12.5 below.
                scena.Cmd("type rimborso_1/importo 12.50");
                scena.Cmd("type rimborso_1/notaRimborso Pranzo");
                Assert.Contains("popup closed: DistribuzioneOre", scena.Cmd("tap salva"));

                // Saving the settings syncs: both rows go up, dated that day; the calendar marks the day.
                scena.Cmd("tap Impostazioni");
                Assert.DoesNotContain("alert:", scena.Cmd("tap SALVA"));
                var ore = Assert.Single(scena.Tabella("IntegrazioneTimbrature"));
                // A single tuple checks hours 2, minutes 30, classification 2 and contact 7. The
                // classification matches the 2 in the ore_2 field names, and 7 is the user id that
                // Configura types.
                Assert.Equal((2, 30, 2, 7), ((int)ore["ore"], (int)ore["minuti"], (int)ore["idClassificazioneOre"], (int)ore["idContatto"]));
                Assert.Equal(DateTime.Today, (DateTime)ore["data"]);
                var rimborso = Assert.Single(scena.Tabella("Rimborsi"));
                Assert.Equal(12.5, (double)rimborso["importo"]);
                Assert.Equal("Pranzo", (string)rimborso["note"]);
                Assert.Equal(Convert.ToBase64String(foto), (string)rimborso["foto"]);
                Assert.True((bool)rimborso["attivato"]);
                Assert.Equal(DateTime.Today, (DateTime)rimborso["data"]);
                // A positive id shows the server gave the new refund row its own key.
                Assert.True((int)rimborso["idRimborso"] > 0);
                Assert.Contains("(background Azure)", scena.Cmd("screen"));

                // Reopened, the day shows what was saved, the amount in the phone's form; leaving
                // the amount as shown keeps it.
                scena.Cmd("day " + DateTime.Today.ToString("yyyy-MM-dd"));
                scena.Cmd("tap 08:30 - 12:30");
                string schermo = scena.Cmd("screen");
                Assert.Contains("Entry n_ore#2: \"2\"", schermo);
                // The saved 12.5 comes back in Italian form, with a comma.
                Assert.Contains("NumericTextBox importo#1: \"12,50\"", schermo);
                // Retyping the shown comma form must still round-trip to 12.5 on the server, as
                // checked just after.
                scena.Cmd("type rimborso_1/importo 12,50");
                scena.Cmd("tap salva");
                scena.Risincronizza();
                Assert.Equal(12.5, (double)Assert.Single(scena.Tabella("Rimborsi"))["importo"]);

                // Closing without saving writes nothing.
                scena.Cmd("day " + DateTime.Today.ToString("yyyy-MM-dd"));
                scena.Cmd("tap 08:30 - 12:30");
                scena.Cmd("type ore_2/n_ore 5");
                scena.Cmd("tap chiudi");
                // After chiudi nothing syncs, so the phone's own SQLite table is read instead. No
                // dirty row means the typed 5 hours were discarded.
                Assert.Empty(scena.Locale<Models.IntegrazioneTimbrature>().Where(i => i.IsDirty));
            }
        }

        [Fact]
        public void FotoEliminata()
        {
            using (var scena = new Scena())
            {
                ApriGiornoConRimborso(scena);
                // Once a photo is set, a second tap on the same button opens the viewer popup
                // instead of the camera.
                Assert.Contains("popup: ImgRimborsoPage", scena.Cmd("tap rimborso_1/btnPicture"));
                Assert.Contains("Image immagine", scena.Cmd("screen"));
                scena.Cmd("tap elimina");
                Assert.Contains("btnPicture#1: [image camera_unset.png]", scena.Cmd("screen"));
                scena.Cmd("tap salva");
                scena.Risincronizza();
                // After the delete, the save and a sync, the server row keeps no photo.
                Assert.Null((string)Assert.Single(scena.Tabella("Rimborsi"))["foto"]);
            }
        }
    }
}
