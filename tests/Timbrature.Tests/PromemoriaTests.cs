using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using PublicHoliday;
using Xunit;

namespace Timbrature.Tests
{
    public class PromemoriaTests
    {
        /// <summary>
        /// Every weekday's schedule row active (or only those listed), with the given times, and
        /// today's stamps replaced by the given ones.
        /// </summary>
        static void Orario(JObject dati, string[] orari, int[] attivi = null, params (string casella, string ora)[] timbrature)
        {
            string[] colonne = { "oraIngresso1", "oraUscita1", "oraIngresso2", "oraUscita2" };
            foreach (var riga in dati["OrariRighe"])
            {
                riga["attivo"] = attivi == null || attivi.Contains((int)riga["idOrarioRiga"]);
                for (int i = 0; i < colonne.Length; i++)
                    riga[colonne[i]] = i < orari.Length ? orari[i] : null;
            }
            var timbratura = new JObject { ["idTimbratura"] = 1, ["UserID"] = 7 };
            foreach (var (casella, ora) in timbrature)
                timbratura[casella] = DateTime.Today.Add(TimeSpan.Parse(ora));
            dati["Timbrature"] = timbrature.Length > 0 ? new JArray(timbratura) : new JArray();
        }

        /// <summary>
        /// The reminder the app schedules at its next start with these data, or null for none.
        /// </summary>
        static string Promemoria(Scena scena, Action<JObject> dati)
        {
            scena.ModificaDati(dati);
            scena.Risincronizza();
            scena.Cmd("boot");
            var promemoria = Regex.Matches(scena.Cmd("launch"), @"alarm set: (\S+ \S+)");
            return promemoria.Count > 0 ? promemoria[promemoria.Count - 1].Groups[1].Value : null;
        }

        static readonly string[] tardi = { "23.40", "23.50" };

        [Fact]
        public void PromemoriaETimbraturaDallaNotifica()
        {
            using (var scena = new Scena())
            {
                scena.ModificaDati(d => Orario(d, tardi));
                scena.Configura(notifiche: true);
                scena.Cmd("boot");
                Assert.Matches(@"alarm set: \S+ 23:45:00 broadcast LocalNotifierIntent101", scena.Cmd("launch"));
                Assert.Contains("LocalNotifierIntent101", scena.Cmd("alarms"));

                Assert.Contains("notification posted: 101 \"RICORDA DI TIMBRARE!\" \"Timbrare l'ingresso?\" [TIMBRA]", scena.Cmd("fire"));
                scena.Cmd("wifi Ufficio aa:bb:cc:dd:ee:01");
                scena.Cmd("gps 45.0703 7.6869");
                scena.Cmd("notification 101 TIMBRA");

                // The entry was stamped and synced, the notification is gone, and the next reminder
                // is the exit.
                var riga = Assert.Single(scena.Tabella("Timbrature"));
                Assert.Equal(DateTime.Today, ((DateTime)riga["orarioIngresso1"]).Date);
                Assert.DoesNotContain("101", scena.Cmd("notifications"));
                Assert.Contains("\"Timbrare l'uscita?\"", scena.Cmd("fire"));
            }
        }

        [Fact]
        public void PromemoriaDopoIlRiavvio()
        {
            using (var scena = new Scena())
            {
                scena.ModificaDati(d => Orario(d, tardi));
                scena.Configura(notifiche: true);
                scena.Cmd("boot");
                scena.Cmd("launch");

                // A reminder still due is set again at boot.
                Assert.Contains("alarm set:", scena.Cmd("boot"));
                Assert.Contains("LocalNotifierIntent101", scena.Cmd("alarms"));

                // One whose time has passed is dropped.
                string preferenze = Directory.GetFiles(Path.Combine(scena.Cartella, "telefono", "shared_prefs")).Single();
                File.WriteAllText(preferenze, Regex.Replace(File.ReadAllText(preferenze), "(name=\"data_notifica\">)[^<]*", "${1}" + DateTime.Now.AddHours(-1)));
                Assert.DoesNotContain("alarm set:", scena.Cmd("boot"));
                Assert.DoesNotContain("LocalNotifierIntent101", scena.Cmd("alarms"));
            }
        }

        [Fact]
        public void GiornoLavorativoEPromemoria()
        {
            using (var scena = new Scena())
            {
                string oggi = DateTime.Today.ToString("yyyy-MM-dd ");
                var festivi = new ItalyPublicHoliday().PublicHolidays(DateTime.Today.Year).Concat(new ItalyPublicHoliday().PublicHolidays(DateTime.Today.Year + 1)).ToList();
                Func<DateTime, DateTime> lavorativo = g => { while (festivi.Contains(g)) g = g.AddDays(1); return g; };
                Func<DateTime, int> riga = g => g.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)g.DayOfWeek;
                Action<JObject, DateTime, DateTime> assenza = (d, da, a) =>
                    d["Assenze"] = new JArray(new JObject { ["idAssenza"] = 1, ["assenzaDa"] = da, ["assenzaA"] = a });
                string[] orari = { "8.30", "12.30", "14.00", "18.00" };

                // With the checkbox off nothing is scheduled.
                scena.ModificaDati(d => Orario(d, orari));
                scena.Configura();
                scena.Cmd("boot");
                Assert.DoesNotContain("alarm set:", scena.Cmd("launch"));
                scena.Cmd("tap Impostazioni");
                scena.Cmd("tap label_checkbox");
                scena.Cmd("tap SALVA");

                // Each of the four reminders of a working day, from the day's stamps.
                string[] sera = { "23.10", "23.20", "23.30", "23.40" };
                Assert.Equal(oggi + "23:15:00", Promemoria(scena, d => Orario(d, sera)));
                Assert.Equal(oggi + "23:25:00", Promemoria(scena, d => Orario(d, sera, null, ("orarioIngresso1", "08:00"))));
                Assert.Equal(oggi + "23:35:00", Promemoria(scena, d => Orario(d, sera, null, ("orarioIngresso1", "08:00"), ("orarioUscita1", "12:00"))));
                Assert.Equal(oggi + "23:45:00", Promemoria(scena, d => Orario(d, sera, null, ("orarioIngresso1", "08:00"), ("orarioUscita1", "12:00"), ("orarioIngresso2", "13:00"))));
                // A schedule that stores an unused slot as an empty string.
                Assert.Equal(oggi + "23:15:00", Promemoria(scena, d => Orario(d, new[] { "23.10", "23.20", "", "" })));

                // An inactive day is skipped: only one weekday, two or more days ahead, is active.
                DateTime attivo = lavorativo(DateTime.Today.AddDays(2));
                Assert.Equal(attivo.ToString("yyyy-MM-dd ") + "08:35:00", Promemoria(scena, d => Orario(d, orari, new[] { riga(attivo) })));

                // An absence range is skipped, both ends included.
                DateTime dopo = lavorativo(DateTime.Today.AddDays(3));
                Assert.Equal(dopo.ToString("yyyy-MM-dd ") + "08:35:00", Promemoria(scena, d =>
                {
                    Orario(d, orari);
                    assenza(d, DateTime.Today, DateTime.Today.AddDays(2));
                }));

                // A public holiday is skipped (the nearest one this year, when it is near enough).
                DateTime festivo = festivi.FirstOrDefault(f => f > DateTime.Today && f <= DateTime.Today.AddDays(15));
                if (festivo != default(DateTime))
                    Assert.Equal(lavorativo(festivo).ToString("yyyy-MM-dd ") + "08:35:00", Promemoria(scena, d =>
                    {
                        Orario(d, orari);
                        assenza(d, DateTime.Today, festivo.AddDays(-1));
                    }));

                // The search stops after twenty days: the twentieth still counts, nothing beyond.
                DateTime ventesimo = DateTime.Today.AddDays(19);
                if (!festivi.Contains(ventesimo))
                    Assert.Equal(ventesimo.ToString("yyyy-MM-dd ") + "08:35:00", Promemoria(scena, d =>
                    {
                        Orario(d, orari);
                        assenza(d, DateTime.Today, DateTime.Today.AddDays(18));
                    }));
                Assert.Null(Promemoria(scena, d => Orario(d, orari, new int[0])));
            }
        }
    }
}
