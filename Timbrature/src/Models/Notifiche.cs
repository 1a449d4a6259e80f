using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using System.Collections;

using System.Threading.Tasks;
using PublicHoliday;
using Timbrature.Models;

namespace Timbrature.Models
{
    public class Notifiche
    {
        
        //---------------------------------------------------------------------------------------
        // Imposta la prossima notifica
        //---------------------------------------------------------------------------------------
        public static async void programNextNotification()
        {
            // Notifiche disabilitate
            if (!Settings.Notifiche) return;

            // bckp keeps the network time as read. nextWorkingDayAsync returns a date before it
            // (now minus 10 or 5 days) when it fails, and "now < bckp" then means give up.
            DateTime now = Funzioni.GetNetworkTime("it.pool.ntp.org");
            DateTime bckp = now;

            int dayOfWeek = (int)now.DayOfWeek;
            int monthOfYear = now.Month;

            // Sunday becomes 7 so day numbers run Monday = 1 to Sunday = 7, the same as
            // idOrarioRiga in OrariRighe.
            if (dayOfWeek == 0) dayOfWeek = 7;

            // Today's bounds, compared as Ticks against the stored stamp times in the query below.
            DateTime start = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, 0);
            DateTime end = new DateTime(now.Year, now.Month, now.Day, 23, 59, 59);

            bool notificationSend = false;

            //--------------------------------------------------------------
            // Cerco il giorno successivo lavorativo (senza ferie o giorni di chiusura)
            now = await nextWorkingDayAsync();
            //--------------------------------------------------------------
            if (now < bckp) return;

            // Il giorno lavorativo successivo
            int next_working_day = (int)now.DayOfWeek;
            if (next_working_day == 0) next_working_day = 7;


            List<OrariRighe> orario_giorno = new List<OrariRighe>();
            List<Timbrature> timbratura_giorno = new List<Timbrature>();

            try
            {
                // The schedule row is picked by weekday number, so each idOrarioRiga from 1 to 7
                // is one weekday.
                orario_giorno = await App.Database.GetRecords<OrariRighe>("Select * from OrariRighe Where attivo = 1 and idOrarioRiga = " + next_working_day);
                timbratura_giorno = await App.Database.GetRecords<Timbrature>("select * from Timbrature where orarioIngresso1 >= " + start.Ticks + " and orarioIngresso1 <= " + end.Ticks
                                                                                 +  " or orarioUscita1 >= " + start.Ticks + " and orarioUscita1 <= " + end.Ticks);

            }
            catch (Exception) { return; }


            // With no stamp today a blank record is added. Its default times read as "nothing
            // stamped", and index [0] always exists below.
            if (timbratura_giorno.Count == 0) timbratura_giorno.Add(new Timbrature());

            // Se il giorno della notifica è oggi
            if (next_working_day == dayOfWeek && now.Month == monthOfYear)
            {
                // Se non ho timbrato nulla
                if (timbratura_giorno[0].orarioIngresso1 == default(DateTime) &&
                    timbratura_giorno[0].orarioUscita1 == default(DateTime))
                {
                    // Schedule times are "H.mm" strings: "8.30" gives 08:30, plus 5 minutes gives
                    // a reminder at 08:35.
                    DateTime startNotification;

                    // Se ho il primo ingresso specificato
                    if (orario_giorno[0].oraIngresso1 != null && orario_giorno[0].oraIngresso1.Length > 0)
                    {
                        // Prendo l'ingresso1 come target per la data della notifica
                        startNotification = new DateTime(now.Year, now.Month, now.Day,
                                                        int.Parse(orario_giorno[0].oraIngresso1.Split('.')[0]),
                                                        int.Parse(orario_giorno[0].oraIngresso1.Split('.')[1]), 0);

                        // Aggiungo 5 minuti
                        startNotification = startNotification.AddMinutes(5);
                    }
                    else // prendo l'ingresso2
                    {
                        // Prendo l'ingresso2 come target per la data della notifica
                        startNotification = new DateTime(now.Year, now.Month, now.Day,
                                                        int.Parse(orario_giorno[0].oraIngresso2.Split('.')[0]),
                                                        int.Parse(orario_giorno[0].oraIngresso2.Split('.')[1]), 0);

                        // Aggiungo 5 minuti
                        startNotification = startNotification.AddMinutes(5);
                    }

                    // Se sono sotto di oggi alla data della notifica
                    if (now < startNotification)
                    {
                        // Invia la notifica di ingresso
                        DependencyService.Get<INotificationService>().Show("RICORDA DI TIMBRARE!", "Timbrare l'ingresso?", 101, startNotification);
                        // Once a reminder is set, the later checks for exit, second entry and
                        // second exit are skipped, so at most one is scheduled per run.
                        notificationSend = true;
                    }

                }

                // Non ho ancora timbrato l'uscita 
                if (timbratura_giorno[0].orarioUscita1 == default(DateTime) &&
                    timbratura_giorno[0].orarioIngresso2 == default(DateTime) && !notificationSend)
                {
                    // The exit is only due while neither the first exit nor the second entry has
                    // been stamped.
                    DateTime startNotification;

                    if (orario_giorno[0].oraUscita1 != null && orario_giorno[0].oraUscita1.Length > 0)
                    {
                        // Prendo l'uscita1 come target per la data della notifica
                        startNotification = new DateTime(now.Year, now.Month, now.Day,
                                                        int.Parse(orario_giorno[0].oraUscita1.Split('.')[0]),
                                                        int.Parse(orario_giorno[0].oraUscita1.Split('.')[1]), 0);

                        // Aggiungo 5 minuti
                        startNotification = startNotification.AddMinutes(5);
                    }
                    else
                    {
                        // Prendo l'uscita2 come target per la data della notifica
                        startNotification = new DateTime(now.Year, now.Month, now.Day,
                                                        int.Parse(orario_giorno[0].oraUscita2.Split('.')[0]),
                                                        int.Parse(orario_giorno[0].oraUscita2.Split('.')[1]), 0);

                        // Aggiungo 5 minuti
                        startNotification = startNotification.AddMinutes(5);
                    }

                    // se sono sotto di oggi alla data della notifica
                    if (now < startNotification)
                    {
                        // Invia la notifica di uscita

                        // Se l'ingresso1 e in orario precedente a quello della notifica
                        if (timbratura_giorno[0].orarioIngresso1 != default(DateTime) && timbratura_giorno[0].orarioIngresso1 < startNotification)
                        {
                            // The exit reminder is set only if the entry was stamped before the
                            // reminder time, or not stamped at all.
                            DependencyService.Get<INotificationService>().Show("RICORDA DI TIMBRARE!", "Timbrare l'uscita?", 101, startNotification);
                            notificationSend = true;
                        }
                        else if (timbratura_giorno[0].orarioIngresso1 == default(DateTime))
                        {
                            DependencyService.Get<INotificationService>().Show("RICORDA DI TIMBRARE!", "Timbrare l'uscita?", 101, startNotification);
                            notificationSend = true;
                        }
                    }
                }

                // Non ho ancora timbrato il secondo ingresso
                if (timbratura_giorno[0].orarioIngresso2 == default(DateTime) &&
                    timbratura_giorno[0].orarioUscita2 == default(DateTime) && !notificationSend)
                {
                    // The second-entry reminder needs both entry times in the schedule. A day with
                    // a single slot never gets one.
                    if (orario_giorno[0].oraIngresso1 != null && orario_giorno[0].oraIngresso1.Length > 0 &&
                        orario_giorno[0].oraIngresso2 != null && orario_giorno[0].oraIngresso2.Length > 0)
                    {

                        DateTime startNotification = new DateTime(now.Year, now.Month, now.Day,
                                                        int.Parse(orario_giorno[0].oraIngresso2.Split('.')[0]),
                                                        int.Parse(orario_giorno[0].oraIngresso2.Split('.')[1]), 0);

                        startNotification = startNotification.AddMinutes(5);

                        if (now < startNotification)
                        {
                            // Invia la notifica di ingresso
                            DependencyService.Get<INotificationService>().Show("RICORDA DI TIMBRARE!", "Timbrare l'ingresso?", 101, startNotification);
                            notificationSend = true;
                        }
                    }
                }

                // Non ho ancora timbrato la seconda uscita
                if (timbratura_giorno[0].orarioUscita2 == default(DateTime) &&
                        timbratura_giorno[0].orarioUscita3 == default(DateTime) && !notificationSend)
                {
                    if (orario_giorno[0].oraIngresso1 != null && orario_giorno[0].oraIngresso1.Length > 0 &&
                        orario_giorno[0].oraIngresso2 != null && orario_giorno[0].oraIngresso2.Length > 0)
                    {

                        // The second exit reuses the entry-time check above, then reads
                        // oraUscita2.
                        DateTime startNotification = new DateTime(now.Year, now.Month, now.Day,
                                                        int.Parse(orario_giorno[0].oraUscita2.Split('.')[0]),
                                                        int.Parse(orario_giorno[0].oraUscita2.Split('.')[1]), 0);

                        startNotification = startNotification.AddMinutes(5);

                        if (now < startNotification)
                        {
                            // Invia la notifica di uscita
                            DependencyService.Get<INotificationService>().Show("RICORDA DI TIMBRARE!", "Timbrare l'uscita?", 101, startNotification);
                            notificationSend = true;
                        }
                    }

                }

            }

            // Se non è stata ancora programmata la notifica
            if(!notificationSend || ( next_working_day != dayOfWeek || now.Month != monthOfYear))
            {

                //--------------------------------------------------------------
                // Cerco il giorno successivo lavorativo (senza ferie o giorni di chiusura)
                // Da il primo giorno disponibile per la notifica
                // Skippo se oggi ha gia inviato una notifica, e devo trovare solo al giorno dopo
                now = await nextWorkingDayAsync(true);
                //--------------------------------------------------------------

                DateTime targetNotification = now;
                // A date before bckp means the search failed, so nothing is scheduled.
                if (targetNotification < bckp) return;

                // Il giorno lavorativo successivo
                next_working_day = (int)targetNotification.DayOfWeek;
                if (next_working_day == 0) next_working_day = 7;

                orario_giorno = await App.Database.GetRecords<OrariRighe>("Select * from OrariRighe Where attivo = 1 and idOrarioRiga = " + next_working_day);
                // With no active schedule row for that weekday there is nothing to remind about.
                if (orario_giorno.Count <= 0) return;

                if (orario_giorno[0].oraIngresso1 != null && orario_giorno[0].oraIngresso1.Length > 0)
                {
                    // Prendo l'ingresso1 come target per la data della notifica
                    targetNotification = new DateTime(targetNotification.Year, targetNotification.Month, targetNotification.Day,
                                                    int.Parse(orario_giorno[0].oraIngresso1.Split('.')[0]),
                                                    int.Parse(orario_giorno[0].oraIngresso1.Split('.')[1]), 0);

                    // Aggiungo 5 minuti
                    targetNotification = targetNotification.AddMinutes(5);
                }
                else
                {
                    // Prendo l'ingresso2 come target per la data della notifica
                    targetNotification = new DateTime(targetNotification.Year, targetNotification.Month, targetNotification.Day,
                                                      int.Parse(orario_giorno[0].oraIngresso2.Split('.')[0]),
                                                      int.Parse(orario_giorno[0].oraIngresso2.Split('.')[1]), 0);

                    // Aggiungo 5 minuti
                    targetNotification = targetNotification.AddMinutes(5);
                }

                // Invia la notifica di ingresso
                DependencyService.Get<INotificationService>().Show("RICORDA DI TIMBRARE!", "Timbrare l'ingresso?", 101, targetNotification);
                notificationSend = true;


            }
        }

        //---------------------------------------------------------------------------------------
        // Cerca il prossimo giorno lavorativo
        //---------------------------------------------------------------------------------------
        private static async Task<DateTime> nextWorkingDayAsync(bool skipToday = false)
        {
            // Holidays, absences and the start day are all based on this network time.
            DateTime now = Funzioni.GetNetworkTime("it.pool.ntp.org");

            // Skip a oggi se necessario
            DateTime result = skipToday ? now.AddDays(1) : now;

            int dayOfWeek = (int)result.DayOfWeek;

            if (dayOfWeek == 0) dayOfWeek = 7;

            bool giornoLavorativo = false;
            bool giornoFerie = false;

            // The holidays of now's year and the next are loaded, as the search can pass December 31.
            IList<DateTime> public_holidays = new ItalyPublicHoliday().PublicHolidays(now.Year).Concat(new ItalyPublicHoliday().PublicHolidays(now.Year + 1)).ToList();

            DateTime start = new DateTime(result.Year, result.Month, result.Day, 0, 0, 0, 0);

            // Carico l'elenco delle assenze
            List<Assenze> assenze = new List<Assenze>();
            try
            {
                // Only absences ending on or after the start day are loaded. They are reused for
                // every day tried in the loop.
                assenze = await App.Database.GetRecords<Assenze>("Select * from Assenze Where assenzaA >= " + start.Ticks);
            }
            catch (Exception) { return now.AddDays(-10); }

            // At most 20 days are tried. If none qualifies, now minus 5 days is returned so the
            // caller stops.
            int max_count = 0;
            while (!giornoLavorativo && max_count < 20)
            {
                max_count++;

                // Determino il giorno della settimana 
                // (domenica = 7, lunedì = 1, martedì = 2, mercoledì= 3, giovedì = 4, venerdì = 5, sabato = 6)
                if (dayOfWeek == 0) dayOfWeek = 7;

                // Ho l'elenco dei giorni lavorativi
                List<OrariRighe> orario_giorno = new List<OrariRighe>();
                try
                {
                    orario_giorno = await App.Database.GetRecords<OrariRighe>("Select * from OrariRighe Where attivo = 1 and idOrarioRiga = " + dayOfWeek);
                }
                catch (Exception) { return now.AddDays(-10); }

                //---------------------------------------------------------------------------
                // Verifico se e' un giorno di ferie 
                DateTime check_time = new DateTime(result.Year, result.Month, result.Day);
                giornoFerie = false;
                for (int i = 0; i < assenze.Count; i++)
                {
                    // The absence range is inclusive at both ends and compared by date only.
                    if (check_time >= assenze[i].assenzaDa.Date && check_time <= assenze[i].assenzaA.Date)
                    {
                        giornoFerie = true;
                        break;
                    }
                }


                // Ho almeno un giorno lavorativo e non sono in ferie e non è un festivo
                if (orario_giorno.Count > 0 && giornoFerie == false && !public_holidays.Contains(check_time))
                {

                    //---------------------------------------------------------------------
                    // VERIFICO ANCHE DI AVERE ALMENO L'ORARIO
                    //---------------------------------------------------------------------
                    DateTime startOrario1 = default(DateTime);
                    DateTime startOrario2 = default(DateTime);

                    DateTime endOrario1 = default(DateTime);
                    DateTime endOrario2 = default(DateTime);

                    // A slot counts only when both its entry and its exit are set (an empty string
                    // is unset). "8.30" becomes "8:30" so DateTime.Parse can read it.
                    if (!string.IsNullOrEmpty(orario_giorno[0].oraUscita1) && !string.IsNullOrEmpty(orario_giorno[0].oraIngresso1))
                    {
                        startOrario1 = DateTime.Parse(orario_giorno[0].oraIngresso1.Replace(".", ":"));
                        endOrario1 = DateTime.Parse(orario_giorno[0].oraUscita1.Replace(".", ":"));
                    }

                    if (!string.IsNullOrEmpty(orario_giorno[0].oraUscita2) && !string.IsNullOrEmpty(orario_giorno[0].oraIngresso2))
                    {
                        startOrario2 = DateTime.Parse(orario_giorno[0].oraIngresso2.Replace(".", ":"));
                        endOrario2 = DateTime.Parse(orario_giorno[0].oraUscita2.Replace(".", ":"));
                    }

                    // An active row with no complete slot is not a working day, so the search
                    // moves on to the next day.
                    if (startOrario1 == DateTime.MinValue &&
                        startOrario2 == DateTime.MinValue &&
                        endOrario1 == DateTime.MinValue &&
                        endOrario2 == DateTime.MinValue)
                    {
                        result = result.AddDays(1);
                        dayOfWeek = (int)result.DayOfWeek;

                    }
                    else
                    {
                        giornoLavorativo = true;
                    }
                }
                else
                {
                    result = result.AddDays(1);
                    dayOfWeek = (int)result.DayOfWeek;
                }

            }

            if (!giornoLavorativo) return now.AddDays(-5);

            return result;

        }

    }
}
