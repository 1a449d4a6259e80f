/*
 * Runs the main attendance screen: a Syncfusion month calendar shows each day's recorded entry and
 * exit times, and two buttons record a new entry or exit. On appearing, the page configures the
 * calendar, loads active reimbursements for cell highlighting and runs Sincronizza, whose
 * continuation endSync rebuilds the calendar data through loadPresenze. A stamp goes through
 * timbraIngresso or timbraUscita into TimbraPresenza, which checks enablement, connectivity and
 * location (Wi-Fi first, then GPS) and writes into today's local Timbrature record of up to four
 * entry/exit pairs. A local write then triggers a sync, and a failed sync makes
 * deleteLastTimbratura clear the newest time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Syncfusion.SfSchedule.XForms;
using Timbrature.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Timbrature
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Coordinates read by CheckGps during the latest stamp attempt. TimbraPresenza zeroes them
        /// first, so nonzero values mean a GPS fix was obtained, even if it matched no access
        /// point.
        /// </summary>
        private double latitudine;
        private double longitudine;
        /// <summary>
        /// One popup instance, created in the constructor and reused by the toolbar command and by
        /// NewAccessPoint_Activated.
        /// </summary>
        private PopupPage _puntiAccessoPopup;
        private DistribuzioneOre _orarioPopup;
        /// <summary>
        /// Calendar data source, rebuilt by loadPresenze on every refresh; each stamped pair of a
        /// record becomes one item.
        /// </summary>
        private ObservableCollection<Presenze> presenze { get; set; }
        private ObservableCollection<Models.Timbrature> timbrature { get; set; }
        /// <summary>
        /// Guard against overlapping stamps: timbraIngresso and timbraUscita return at once while
        /// it is set, so a second tap during TimbraPresenza is ignored.
        /// </summary>
        private bool locked = false;
        /// <summary>
        /// True only after loadPresenze has finished with no automatic stamp pending.
        /// Schedule_CellTapped shows the stamp buttons only while it holds, and the stamp methods
        /// clear it while they run.
        /// </summary>
        private bool ready = false;
        /// <summary>
        /// Set by TimbraPresenza once a record is inserted or updated locally. The stamp methods
        /// read it to decide whether to sync, then clear it.
        /// </summary>
        private bool aggiornato = false;
        /// <summary>
        /// Stamp requested at construction. loadPresenze performs it once the data is loaded and
        /// then resets it to zero. While it is nonzero the manual buttons stay hidden.
        /// </summary>
        private int autoTimbratura = 0;
        /// <summary>
        /// Day last tapped in the calendar, reset to now on each appearance. OpenOrarioPopup loads
        /// the record of this day.
        /// </summary>
        private DateTime selectedDay = DateTime.Now;
        /// <summary>
        /// Set while a popup opened from this page is shown and cleared by that popup's
        /// Disappearing handler. OnAppearing returns early while it is set, so the calendar is
        /// neither reset nor resynced behind the popup.
        /// </summary>
        private bool popupAttivi = false;
        /// <summary>
        /// Ids of the matched access point and activity, with -1 when none matched. CheckWifi and
        /// CheckGps set them, and TimbraPresenza copies them into the record's fields for the
        /// stamped slot.
        /// </summary>
        private int currentAccessPoint = -1;
        private int currentAttivitaPoint = -1;
        /// <summary>
        /// Active reimbursements loaded in OnAppearing; Calendar_OnMonthCellLoaded colours the days
        /// they fall on.
        /// </summary>
        List<Rimborsi> rimborsi_list = new List<Rimborsi>();

        /// <summary>
        /// flagTimbratura selects an automatic stamp (see autoTimbratura). With 0, the next
        /// notification is scheduled here, and any error from that call is ignored so building the
        /// page cannot fail on it.
        /// </summary>
        public MainPage(int flagTimbratura = 0)
        {

            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, "Indietro");
            _puntiAccessoPopup = new PopupPage();
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    // On iOS the entry button gets left and bottom margins; other platforms keep
                    // the layout defaults.
                    btnTimbraIngresso.Margin = new Thickness(5, 0, 0, 5);
                    break;
                default:
                    break;
            }
            autoTimbratura = flagTimbratura;
            if (autoTimbratura == 0)
            {
                try {
                    Notifiche.programNextNotification();
                } catch(Exception e)
                {

                }
            }
        }

        //1 = TimbraIngresso
        //2 = TimbraUscita
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // While a popup opened from this page is showing, the page is left as it is: the
            // selected day is not reset and no new sync starts.
            if (popupAttivi) return;
            // The buttons become usable again only when loadPresenze sets ready after the sync
            // below.
            ready = false;
            schedule.HeaderHeight = 40;
            schedule.HeaderStyle = new HeaderStyle() { FontSize = 13, FontAttributes = FontAttributes.Bold };
            schedule.ScheduleView = ScheduleView.MonthView;
            schedule.SelectedDate = DateTime.Now;
            selectedDay = DateTime.Now;
            // With an automatic stamp pending, the manual buttons stay hidden until loadPresenze
            // has performed it.
            if (autoTimbratura == 0)
                btnTimbra.IsVisible = btnTimbraIngresso.IsVisible = true;
            else
                btnTimbra.IsVisible = btnTimbraIngresso.IsVisible = false;
            
            schedule.MonthViewSettings.AgendaViewStyle = new AgendaViewStyle() { HeaderHeight = 0 };
            schedule.Locale = "it";
            schedule.FirstDayOfWeek = 2;
            schedule.AllowAppointmentDrag = false;
            // The display range runs from the first day of the previous month to the last second
            // of the current one. For example, on 15 March it is 1 February 00:00 to 31 March
            // 23:59:59, so only two months can be browsed.
            DateTime dataInizioCal = DateTime.Now.AddMonths(-1);
            schedule.MinDisplayDate = new DateTime(dataInizioCal.Year, dataInizioCal.Month, 1, 0, 0, 0);
            schedule.MaxDisplayDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month), 23, 59, 59);
            // Handlers are removed before being added because OnAppearing runs on every
            // appearance. Without this, each return to the page would attach another copy and each
            // tap would fire the handler several times.
            schedule.CellTapped -= Schedule_CellTapped;
            schedule.CellDoubleTapped -= Schedule_CellDoubleTapped;
            schedule.CellLongPressed -= Schedule_CellLongPressed;
            schedule.OnMonthCellLoadedEvent -= Calendar_OnMonthCellLoaded;
            schedule.CellTapped += Schedule_CellTapped;
            schedule.CellDoubleTapped += Schedule_CellDoubleTapped;
            schedule.CellLongPressed += Schedule_CellLongPressed;
            schedule.OnMonthCellLoadedEvent += Calendar_OnMonthCellLoaded;
            // Binds calendar items to Presenze properties: Entrata and Uscita give the span, Color
            // the fill and PrintOrari the text shown.
            schedule.AppointmentMapping = new ScheduleAppointmentMapping
            {
                StartTimeMapping = "Entrata",
                EndTimeMapping = "Uscita",
                ColorMapping = "Color",
                NotesMapping = "PrintOrari"
            };
            schedule.IsVisible = true;
            // Loaded before the sync so that the reimbursement dates are ready when the month
            // cells are drawn and styled.
            rimborsi_list = await App.Database.GetRecords<Rimborsi>("Select * from Rimborsi where attivato = 1");
            // Several hide calls inside a try close any loading indicator still open from earlier
            // calls before a new one is initialised. Errors from the service are ignored.
            try
            {
                for (var i = 0; i < 5; i++)
                    DependencyService.Get<ILoadingPageService>().HideLoadingPage();
            } catch (Exception e) { }
            DependencyService.Get<ILoadingPageService>()
                .InitLoadingPage(new LoadingIndicatorPage("Loading..."));
            DependencyService.Get<ILoadingPageService>().ShowLoadingPage();
            // With dopoTimbratura false, a failed sync here shows the error but removes no stamp.
            // Sincronizza returns after its continuation has started endSync, which reloads the
            // calendar.
            await Sincronizza(false); 
            try
            {
                // Closes the indicator shown above and any other still open; endSync may already
                // have hidden it on error.
                for (var i = 0; i < 10; i++)
                    DependencyService.Get<ILoadingPageService>().HideLoadingPage();
            } catch (Exception e) { }
        }

        /// <summary>
        /// Called as each month cell is drawn. A cell whose year, month and day match any loaded
        /// reimbursement gets an Azure background, and the loop stops at the first match because
        /// one is enough.
        /// </summary>
        void Calendar_OnMonthCellLoaded(object sender, MonthCellLoadedEventArgs e)
        {
            if (e != null)
            {
                if(rimborsi_list.Count > 0)
                {
                    foreach(Rimborsi r in rimborsi_list)
                    {
                        DateTime data = r.data;
                        if(data.Year == e.date.Year)
                        {
                            if (data.Month == e.date.Month)
                            {
                                if (data.Day == e.date.Day)
                                {
                                    e.cellStyle = new CellStyle();
                                    e.cellStyle.BackgroundColor = Color.Azure;
                                    break;
                                }
                            }
                        }
                    }
                   
                }
            }
        }

        /// <summary>
        /// Long press and double tap do nothing, but OnAppearing still wires them to the calendar.
        /// </summary>
        private void Schedule_CellLongPressed(object sender, CellTappedEventArgs e)
        {
        }
        private void Schedule_CellDoubleTapped(object sender, CellTappedEventArgs e)
        {
        }

        /// <summary>
        /// Used by the popup Disappearing handlers so that OnAppearing resumes normal refreshes
        /// once a popup has closed.
        /// </summary>
        private void setPopupAttivi(bool stato)
        {
            this.popupAttivi = stato;
        }
        /// <summary>
        /// Stamp buttons are offered only on today's cell. The tapped day and month must match the
        /// current date, the page must be ready, and no automatic stamp may be pending. For
        /// example, with today being 15 March, tapping 15 February hides them because the month
        /// differs.
        /// </summary>
        private void Schedule_CellTapped(object sender, CellTappedEventArgs args)
        {
            try
            {
                if (args.Datetime.Day == DateTime.Now.Day)
                {
                    if (args.Datetime.Month == DateTime.Now.Month && ready && autoTimbratura == 0)
                    {
                        btnTimbra.IsVisible = btnTimbraIngresso.IsVisible = true;

                    }
                    else
                    {
                        btnTimbra.IsVisible = btnTimbraIngresso.IsVisible = false;

                    }
                }
                else
                {
                    btnTimbra.IsVisible = btnTimbraIngresso.IsVisible = false;

                }
                // Stored even when the buttons are hidden, so OpenOrarioPopup works for any tapped
                // day.
                selectedDay = args.Datetime;
            }
            catch (Exception exc)
            {
            }
        }

        /// <summary>
        /// Rebuilds the calendar from the local database. It shows or hides a toolbar item based on
        /// the user profile, copies the company id and the activity radius from the first contact
        /// into Settings, turns each Timbrature record into up to four Presenze items and sets them
        /// as the data source. Every sync path ends here. It is async void, so callers continue
        /// before it finishes, and any automatic stamp is started from here.
        /// </summary>
        private async void loadPresenze()
        {
            List<ProfiloUtenze> listaProfilo = await App.Database.GetRecords<ProfiloUtenze>(
               "select * from ProfiloUtenze");
            // The item's command attaches a Disappearing handler that clears popupAttivi, then
            // marks a popup as active and shows the shared access-point popup.
            var toolBarItem = new ToolbarItem
            {
                Text = "Punti di accesso",
                Command = new Command(async () =>
                {
                    _puntiAccessoPopup.Disappearing += (senderP, eP) =>
                    {
                        setPopupAttivi(false);
                    };
                    setPopupAttivi(true);
                    await PopupNavigation.Instance.PushAsync(_puntiAccessoPopup, true);
                }),
                Order = ToolbarItemOrder.Secondary,
                Priority = 1,
            };
            // The item is shown only when the first profile allows saving access points. It is
            // added only when exactly one toolbar item is present, which keeps repeated calls from
            // adding duplicates; removal finds it by its text.
            if (listaProfilo.Count > 0)
            {
                if (listaProfilo[0].AbilitatoSalvataggioPuntiAccesso)
                {
                    if (ToolbarItems.Count == 1)
                        ToolbarItems.Add(toolBarItem);
                }
                else
                {
                    ToolbarItems.Remove(ToolbarItems.FirstOrDefault(t => t.Text == toolBarItem.Text));
                }
            }else if(ToolbarItems.Count > 1)
            {
                ToolbarItems.Remove(ToolbarItems.FirstOrDefault(t => t.Text == toolBarItem.Text));
            }
            List<Contatti> contatti = await App.Database.GetRecords<Contatti>(
               "Select * from Contatti");
            if(contatti.Count > 0)
            {

                // A company id of zero or less leaves the stored Settings value unchanged, while
                // the activity radius is always copied. CheckGps compares activity distances in
                // metres against that radius.
                int idDitta = contatti[0].idDitta;
                if (idDitta > 0)
                {
                    Settings.IdDitta = idDitta;
                }
                Settings.RaggioVarchiAttivita = contatti[0].RaggioVarchiAccessoAttivita;
            }
            List<Presenze> listaPresenze = new List<Presenze>();
            List<Models.Timbrature> ListTimbrature = await App.Database.GetRecords<Models.Timbrature>(
                "SELECT * FROM Timbrature");

            // Each record holds up to four entry/exit pairs. The first pair always yields an item;
            // pairs 2 to 4 yield one only when at least one of their two times is set.
            foreach (Models.Timbrature tim in ListTimbrature)
            {
                Presenze pr = new Presenze();
                pr.DataInserimento = tim.DataInserimento;
                pr.DataModifica = tim.DataModifica;
                // A complete pair gives a green item showing both times. A pair with only one time
                // gives a red item. For example, entry 08:00 with no exit shows "08:00 - " in red.
                if(tim.orarioIngresso1 != default(DateTime) && tim.orarioUscita1 != default(DateTime))
                {
                    pr.PrintOrari = tim.orarioIngresso1.ToString("HH:mm") + " - " + tim.orarioUscita1.ToString("HH:mm");
                    pr.Color = Color.Green;

                }
                else if(tim.orarioIngresso1 != default(DateTime))
                {
                    pr.PrintOrari = tim.orarioIngresso1.ToString("HH:mm") + " - ";
                    pr.Color = Color.Red;
                }
                else
                {
                    pr.PrintOrari = " - " + tim.orarioUscita1.ToString("HH:mm");
                    pr.Color = Color.Red;
                }
                // Entrata falls back to the exit time and Uscita to the entry time. A single stamp
                // therefore becomes a zero-length item at that instant, for example 08:00 to
                // 08:00.
                pr.Entrata = tim.orarioIngresso1 == default(DateTime) ? tim.orarioUscita1 : tim.orarioIngresso1;
                pr.Uscita = tim.orarioUscita1 == default(DateTime) ? tim.orarioIngresso1 : tim.orarioUscita1;
                listaPresenze.Add(pr);
                // Second pair, with the same colour and fallback rules as the first.
                if(tim.orarioIngresso2 != default(DateTime) || tim.orarioUscita2 != default(DateTime))
                {
                    Presenze pr1 = new Presenze();
                    pr1.DataInserimento = tim.DataInserimento;
                    pr1.DataModifica = tim.DataModifica;
                    if (tim.orarioIngresso2 != default(DateTime) && tim.orarioUscita2 != default(DateTime))
                    {
                        pr1.PrintOrari = tim.orarioIngresso2.ToString("HH:mm") + " - " + tim.orarioUscita2.ToString("HH:mm");
                        pr1.Color = Color.Green;

                    }
                    else if (tim.orarioIngresso2 != default(DateTime))
                    {
                        pr1.PrintOrari = tim.orarioIngresso2.ToString("HH:mm") + " - ";
                        pr1.Color = Color.Red;
                    }
                    else
                    {
                        pr1.PrintOrari = " - " + tim.orarioUscita2.ToString("HH:mm");
                        pr1.Color = Color.Red;
                    }
                    pr1.Entrata = tim.orarioIngresso2 == default(DateTime) ? tim.orarioUscita2 : tim.orarioIngresso2;
                    pr1.Uscita = tim.orarioUscita2 == default(DateTime) ? tim.orarioIngresso2 : tim.orarioUscita2;
                    listaPresenze.Add(pr1);
                }
                // Third pair, same rules.
                if (tim.orarioIngresso3 != default(DateTime) || tim.orarioUscita3 != default(DateTime))
                {
                    Presenze pr1 = new Presenze();
                    pr1.DataInserimento = tim.DataInserimento;
                    pr1.DataModifica = tim.DataModifica;
                    if (tim.orarioIngresso3 != default(DateTime) && tim.orarioUscita3 != default(DateTime))
                    {
                        pr1.PrintOrari = tim.orarioIngresso3.ToString("HH:mm") + " - " + tim.orarioUscita3.ToString("HH:mm");
                        pr1.Color = Color.Green;

                    }
                    else if (tim.orarioIngresso3 != default(DateTime))
                    {
                        pr1.PrintOrari = tim.orarioIngresso3.ToString("HH:mm") + " - ";
                        pr1.Color = Color.Red;
                    }
                    else
                    {
                        pr1.PrintOrari = " - " + tim.orarioUscita3.ToString("HH:mm");
                        pr1.Color = Color.Red;
                    }
                    pr1.Entrata = tim.orarioIngresso3 == default(DateTime) ? tim.orarioUscita3 : tim.orarioIngresso3;
                    pr1.Uscita = tim.orarioUscita3 == default(DateTime) ? tim.orarioIngresso3 : tim.orarioUscita3;
                    listaPresenze.Add(pr1);
                }
                // Fourth and last pair. A record has no further slots, which is why TimbraPresenza
                // stops after four.
                if (tim.orarioIngresso4 != default(DateTime) || tim.orarioUscita4 != default(DateTime))
                {
                    Presenze pr1 = new Presenze();
                    pr1.DataInserimento = tim.DataInserimento;
                    pr1.DataModifica = tim.DataModifica;
                    if (tim.orarioIngresso4 != default(DateTime) && tim.orarioUscita4 != default(DateTime))
                    {
                        pr1.PrintOrari = tim.orarioIngresso4.ToString("HH:mm") + " - " + tim.orarioUscita4.ToString("HH:mm");
                        pr1.Color = Color.Green;

                    }
                    else if (tim.orarioIngresso4 != default(DateTime))
                    {
                        pr1.PrintOrari = tim.orarioIngresso4.ToString("HH:mm") + " - ";
                        pr1.Color = Color.Red;
                    }
                    else
                    {
                        pr1.PrintOrari = " - " + tim.orarioUscita4.ToString("HH:mm");
                        pr1.Color = Color.Red;
                    }
                    pr1.Entrata = tim.orarioIngresso4 == default(DateTime) ? tim.orarioUscita4 : tim.orarioIngresso4;
                    pr1.Uscita = tim.orarioUscita4 == default(DateTime) ? tim.orarioIngresso4 : tim.orarioUscita4;
                    listaPresenze.Add(pr1);
                }

            }
            
            // A new collection replaces the old one on each load instead of being edited in place.
            presenze = new ObservableCollection<Presenze>(listaPresenze);
            schedule.DataSource = presenze;
            // While an automatic stamp is pending, the page stays not ready and notification 101
            // is cancelled. Otherwise the buttons become usable.
            if (autoTimbratura != 0)
            {
                ready = false;
                DependencyService.Get<INotificationService>().Cancel(101);
            } else
                ready = true;

            schedule.IsVisible = true;
            // The flag is reset afterwards, so the automatic stamp happens once.
            if (autoTimbratura == 1)
            {
                // Neither stamp call is awaited, so loadPresenze returns while the automatic stamp
                // is still in progress.
                timbraIngresso();
                autoTimbratura = 0;
            }
            else if (autoTimbratura == 2)
            {
                timbraUscita();
                autoTimbratura = 0;
            }

        }

        /// <summary>
        /// tipologia 0 records an entry and 1 an exit. Preconditions are checked in order: enabled,
        /// user id, connection, a reachable server, the Android location setting, and at least one
        /// access point. Each failure ends the attempt with a message. The device position is then
        /// matched, the network time is read, and today's record is updated or a new one inserted.
        /// aggiornato is set only when a row was written.
        /// </summary>
        private async Task TimbraPresenza(int tipologia)
        {
            // Cleared first, so an early return never leaves a stale true that would trigger a
            // sync.
            aggiornato = false;

            // Settings.Abilitato becomes true after a successful sync and false when the server
            // reports the user as not enabled.
            if (!Settings.Abilitato)
            {
                await DisplayAlert("", "Utente o dispositivo non abilitato. Esegui nuovamente l'accesso nella pagina Impostazioni una volta attivato.", "OK");
                return;
            }
            // Any negative user id blocks stamping here.
            if (Settings.UserId < 0)
            {
                await DisplayAlert("", "Impostare User ID nella pagina Impostazioni.", "OK");
                return;
            }
            if (!Funzioni.connectionAvailable())
            {
                await DisplayAlert("", "Connessione internet assente.", "OK");
                return;
            }
            DependencyService.Get<ILoadingPageService>()
                .InitLoadingPage(new LoadingIndicatorPage("Connessione al server..."));
            DependencyService.Get<ILoadingPageService>().ShowLoadingPage();
            // The secondary server is tried only when the primary is down; the loading indicator
            // covers both checks.
            bool serverUp = await Funzioni.isServerUp(Settings.Url);
            bool serverSecondarioUp = false;
            if (!serverUp)
            {
                serverSecondarioUp = await Funzioni.isServerUp(Settings.Url2);
            }
            DependencyService.Get<ILoadingPageService>().HideLoadingPage();
            if (!serverUp && !serverSecondarioUp)
            {
                await DisplayAlert("errore".ToUpper(), "Server non raggiungibili, controlla la connessione o l'indirizzo del server.", "OK");
                return;
            }
            //Controllo geolocalizzazione
            try
            {
                // Applies only when location permission is already granted on Android 8 or later
                // and location services are off. The user is told, and if location is still off,
                // the location settings are opened and the attempt ends. Errors from these plugins
                // are ignored and the check is skipped.
                if ((await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Location) == Plugin.Permissions.Abstractions.PermissionStatus.Granted) &&
                    Device.RuntimePlatform == Device.Android &&
                    Plugin.DeviceInfo.CrossDeviceInfo.Current.VersionNumber.Major >= 8 &&
                    !Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationEnabled)
                {
                    //Chiedere di attivare la geolocalizzazione se disattivata
                    await DisplayAlert("", "A partire da Android 8.0 è necessario attivare la geolocalizzazione per timbrare.", "OK");
                    // Checked again after the alert, because the user may have turned location on
                    // while it was shown.
                    if (!Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationEnabled)
                    {
                        DependencyService.Get<ILocSettings>().OpenSettings();
                        return;
                    }

                }
            }
            catch(Exception e) { }
            //Salvataggio informazioni
            List<VarchiAccesso> listaVarchi = await App.Database.GetRecords<VarchiAccesso>(
               "Select * FROM VarchiAccesso Where IsTombstone = 0 and idVarco > -1");
            if(listaVarchi.Count <= 0)
            {
                await DisplayAlert("Attenzione", 
                    "Nessun punto di accesso associato all'utente.", "OK");
                return;
            }
            // Reset before matching so that values from a previous attempt cannot be saved with
            // this stamp.
            currentAccessPoint = -1;
            currentAttivitaPoint = -1;
            latitudine = 0;
            longitudine = 0;
            // Wi-Fi is checked first. GPS is tried only without a Wi-Fi match, under its own
            // loading indicator.
            bool WIFIConnessione = await this.CheckWifi();
            bool GPS_CONNESSIONE = false;
            if (!WIFIConnessione)
            {
                DependencyService.Get<ILoadingPageService>().InitLoadingPage(new LoadingIndicatorPage("In attesa del segnale gps..."));
                DependencyService.Get<ILoadingPageService>().ShowLoadingPage();
                GPS_CONNESSIONE = await this.CheckGps();
                DependencyService.Get<ILoadingPageService>().HideLoadingPage();
            }
            // With no match, the user may still stamp if CheckGps obtained coordinates; those
            // coordinates are saved while the access point and activity ids stay -1. With no
            // coordinates at all, the stamp is refused.
            if (!WIFIConnessione && !GPS_CONNESSIONE)
            {
                if (latitudine != 0 && longitudine != 0)
                {
                    if(!await DisplayAlert("", "Dispositivo non connesso ad un punto di accesso oppure la precisione del segnale GPS è insufficiente (in tal caso consigliamo di riprovare). Vuoi timbrare comunque? Salveremo le ultime coordinate GPS disponibili.", "Si", "Annulla"))
                    {
                        return;
                    }
                }
                else
                {
                    await DisplayAlert("", "Dispositivo non connesso ad un punto di accesso WI-FI o GPS. Puoi comunque timbrare anche fuori dai punti di accesso attivando il GPS.", "OK");
                    return;
                }
               
            }
            // The stamp time comes from a network time server, not from the device clock.
            DateTime currentTime = Funzioni.GetNetworkTime("it.pool.ntp.org");
            // If the last successful stamp is later than five minutes before now, confirmation is
            // asked. For example, last stamp 09:02 and now 09:05: toCheck is 09:00, 09:02 is
            // later, so the prompt appears.
            DateTime toCheck = currentTime.AddMinutes(-5);
            if(Funzioni.StringToData(Settings.UltimaTimbratura) > toCheck)
            {
                if(!await DisplayAlert("", "Vuoi timbrare nuovamente?", "Si", "Annulla"))
                {
                    return;
                }
            }
            // These are the bounds of today. The query matches a record whose first entry or first
            // exit falls inside them, since AND binds before OR, and LIMIT 1 returns at most one
            // such record.
            DateTime minorData = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, 0, 0, 0, 0);
            DateTime maggiorData = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, 23, 59, 59);

            List<Models.Timbrature> ListTimbrature = await App.Database.GetRecords<Models.Timbrature>(
                "select * from Timbrature where orarioIngresso1 >= " + minorData.Ticks + " and orarioIngresso1 <= " + maggiorData.Ticks + " or orarioUscita1 >= " + minorData.Ticks + " and orarioUscita1 <= " + maggiorData.Ticks + " LIMIT 1");

            Models.Timbrature nuovo = new Models.Timbrature();
            if (ListTimbrature.Count > 0)
            {
                // The loop sees at most one record. Each branch ends either with break after
                // writing, or with return after a refusal or the maximum-reached message.
                foreach (Models.Timbrature record in ListTimbrature)
                {//update del record già presente
                    // Exit: the time goes into the first pair whose exit is empty and whose
                    // following entry is still empty. In pairs 2 to 4, an empty entry in that pair
                    // asks for confirmation first. Example: entry1 08:00, exit1 12:00, entry2
                    // 13:00. Exit1 is taken, exit2 is empty and entry3 is empty, and entry2 is
                    // set, so exit2 gets the time without a prompt.
                    if (tipologia == 1)
                    {
                        // Found records have entry1 or exit1 on today, so an empty exit1 here
                        // means entry1 is set and no confirmation is needed.
                        if(record.orarioUscita1 == default(DateTime))
                        {
                            // Requiring entry2 to be empty keeps times in order: once a later
                            // entry exists, exit1 is no longer the current slot.
                            if(record.orarioIngresso2 == default(DateTime))
                            {
                                record.orarioUscita1 = currentTime;
                                record.idDispositivo = Settings.DeviceId;
                                record.idVarcoUscita1 = currentAccessPoint;
                                record.idAttivitaUscita1 = currentAttivitaPoint;
                                record.gpsUscita1 = Funzioni.GetGPS(latitudine, longitudine);
                                await App.Database.UpdateRecord(record);
                                aggiornato = true;
                                break;
                            }
                        }
                        // Second exit: entry3 must still be empty. A missing entry2 means an exit
                        // with no matching entry, so the user must confirm.
                        if (record.orarioUscita2 == default(DateTime))
                        {
                            if (record.orarioIngresso3 == default(DateTime))
                            {
                                if(record.orarioIngresso2 == default(DateTime))
                                {
                                    if (!await DisplayAlert("", "Mancata timbratura ingresso. Timbrare comunque l'uscita?", "Si", "Annulla"))
                                    {
                                        return;
                                    }
                                }
                                record.orarioUscita2 = currentTime;
                                record.idDispositivo = Settings.DeviceId;
                                record.idVarcoUscita2 = currentAccessPoint;
                                record.idAttivitaUscita2 = currentAttivitaPoint;
                                record.gpsUscita2 = Funzioni.GetGPS(latitudine, longitudine);
                                await App.Database.UpdateRecord(record);
                                aggiornato = true;
                                break;
                            }
                        }
                        // Third exit, with the same rules as the second and entry4 as the
                        // following entry.
                        if (record.orarioUscita3 == default(DateTime))
                        {
                            if (record.orarioIngresso4 == default(DateTime))
                            {
                                if (record.orarioIngresso3 == default(DateTime))
                                {
                                    if (!await DisplayAlert("", "Mancata timbratura ingresso. Timbrare comunque l'uscita?", "Si", "Annulla"))
                                    {
                                        return;
                                    }
                                }
                                record.orarioUscita3 = currentTime;
                                record.idDispositivo = Settings.DeviceId;
                                record.idVarcoUscita3 = currentAccessPoint;
                                record.idAttivitaUscita3 = currentAttivitaPoint;
                                record.gpsUscita3 = Funzioni.GetGPS(latitudine, longitudine);
                                await App.Database.UpdateRecord(record);
                                aggiornato = true;
                                break;
                            }
                        }
                        // The fourth exit has no following entry to check. If it is already set,
                        // every slot is used and the attempt ends.
                        if (record.orarioUscita4 == default(DateTime))
                        {
                            if (record.orarioIngresso4 == default(DateTime))
                            {
                                if (!await DisplayAlert("", "Mancata timbratura ingresso. Timbrare comunque l'uscita?", "Si", "Annulla"))
                                {
                                    return;
                                }
                            }
                            record.orarioUscita4 = currentTime;
                            record.idDispositivo = Settings.DeviceId;
                            record.idVarcoUscita4 = currentAccessPoint;
                            record.idAttivitaUscita4 = currentAttivitaPoint;
                            record.gpsUscita4 = Funzioni.GetGPS(latitudine, longitudine);
                            await App.Database.UpdateRecord(record);
                            aggiornato = true;
                            break;
                        }
                        await DisplayAlert("", "Numero massimo di timbrature raggiunto", "Ok");
                        return;
                    }
                    else if (tipologia == 0)
                    {
                        // Entry: the time goes into the first of pairs 2 to 4 whose entry and exit
                        // are both empty. If the previous exit is empty, the user confirms a
                        // missing exit. Entry1 is never filled here. Example: entry1 08:00 and
                        // exit1 12:00 are set, while entry2 and exit2 are empty, so entry2 gets
                        // the time without a prompt.
                        if (record.orarioIngresso2 == default(DateTime))
                        {
                            if (record.orarioUscita2 == default(DateTime))
                            {
                                if(record.orarioUscita1 == default(DateTime))
                                {
                                    if (!await DisplayAlert("", "Mancata timbratura uscita. Timbrare comunque l'entrata?", "Si", "Annulla"))
                                    {
                                        return;
                                    }
                                }
                                //Salvo i record in memoria, poi li preleva la richiesta al server e li elimina impostando a < 0 la variabile
                                record.orarioIngresso2 = currentTime;
                                record.idDispositivo = Settings.DeviceId;
                                record.idVarcoIngresso2 = currentAccessPoint;
                                record.idAttivitaIngresso2 = currentAttivitaPoint;
                                record.gpsIngresso2 = Funzioni.GetGPS(latitudine, longitudine);
                                await App.Database.UpdateRecord(record);
                                aggiornato = true;
                                break;

                            }
                        }
                        // Third entry, taken when pair 3 is empty; a missing exit2 asks for
                        // confirmation.
                        if (record.orarioIngresso3 == default(DateTime))
                        {
                            if (record.orarioUscita3 == default(DateTime))
                            {
                                if (record.orarioUscita2 == default(DateTime))
                                {
                                    if (!await DisplayAlert("", "Mancata timbratura uscita. Timbrare comunque l'entrata?", "Si", "Annulla"))
                                    {
                                        return;
                                    }
                                }
                                record.orarioIngresso3 = currentTime;
                                record.idDispositivo = Settings.DeviceId;
                                record.idVarcoIngresso3 = currentAccessPoint;
                                record.idAttivitaIngresso3 = currentAttivitaPoint;
                                record.gpsIngresso3 = Funzioni.GetGPS(latitudine, longitudine);
                                await App.Database.UpdateRecord(record);
                                aggiornato = true;
                                break;
                            }
                        }
                        // Fourth entry, with the same rule and exit3 as the previous exit.
                        if (record.orarioIngresso4 == default(DateTime))
                        {
                            if (record.orarioUscita4 == default(DateTime))
                            {
                                if (record.orarioUscita3 == default(DateTime))
                                {
                                    if (!await DisplayAlert("", "Mancata timbratura uscita. Timbrare comunque l'entrata?", "Si", "Annulla"))
                                    {
                                        return;
                                    }
                                }
                                record.orarioIngresso4 = currentTime;
                                record.idDispositivo = Settings.DeviceId;
                                record.idVarcoIngresso4 = currentAccessPoint;
                                record.idAttivitaIngresso4 = currentAttivitaPoint;
                                record.gpsIngresso4 = Funzioni.GetGPS(latitudine, longitudine);
                                await App.Database.UpdateRecord(record);
                                aggiornato = true;
                                break;
                            }
                        }
                        // No pair from 2 to 4 has both times empty, so nothing is written and
                        // aggiornato stays false.
                        await DisplayAlert("", "Numero massimo di timbrature raggiunto", "Ok");
                        return;
                    }
                }
            }
            else
            {//creo un nuovo record del giorno

                // No record exists for today. An exit starts a new record in exit1 after the user
                // confirms the missing entry; an entry fills entry1. Either way the record gets
                // the next index of the table, the user, device and company ids, and an empty
                // note.
                if (tipologia == 1)
                {
                    if (!await DisplayAlert("", "Mancata timbratura ingresso. Timbrare comunque l'uscita?", "Si", "Annulla"))
                    {
                        return;
                    }
                    nuovo.UserID = Settings.UserId;
                    nuovo.idDispositivo = Settings.DeviceId;
                    nuovo.idTimbratura = await nuovo.GetNextIndex(Timbrature.Models.Timbrature.NOME_TABELLA);
                    nuovo.orarioUscita1 = currentTime;
                    nuovo.idVarcoUscita1 = currentAccessPoint;
                    nuovo.idAttivitaUscita1 = currentAttivitaPoint;
                    nuovo.gpsUscita1 = Funzioni.GetGPS(latitudine, longitudine);
                    nuovo.note = "";
                    nuovo.idDitta = Settings.IdDitta;
                    await App.Database.InsertRecord(nuovo);
                    aggiornato = true;
                }
                else if (tipologia == 0)
                {
                    nuovo.UserID = Settings.UserId;
                    nuovo.idDispositivo = Settings.DeviceId;
                    nuovo.idTimbratura = await nuovo.GetNextIndex(Timbrature.Models.Timbrature.NOME_TABELLA);
                    nuovo.orarioIngresso1 = currentTime;
                    nuovo.idVarcoIngresso1 = currentAccessPoint;
                    nuovo.idAttivitaIngresso1 = currentAttivitaPoint;
                    nuovo.gpsIngresso1 = Funzioni.GetGPS(latitudine, longitudine);
                    nuovo.note = "";
                    nuovo.idDitta = Settings.IdDitta;
                    await App.Database.InsertRecord(nuovo);
                    aggiornato = true;
                }
            }
        }

        private void btnTimbraIngresso_Clicked(object sender, EventArgs e)
        {
            timbraIngresso();
        }

        /// <summary>
        /// Entry stamp: it locks, hides both buttons, runs TimbraPresenza(0), then restores the
        /// buttons and flags. If a row was written, it syncs with dopoTimbratura true, so a failed
        /// upload removes this stamp again, and then reschedules the next notification. Errors from
        /// hiding and scheduling are ignored.
        /// </summary>
        private async void timbraIngresso()
        {
            if (locked)
                return;
            locked = true;
            ready = false;
            btnTimbra.IsVisible = btnTimbraIngresso.IsVisible = false;
            await TimbraPresenza(0);
            // The buttons come back even when the attempt was refused, and before any sync starts.
            btnTimbra.IsVisible = btnTimbraIngresso.IsVisible = true;
            locked = false;
            ready = true;
            // A sync follows only a written stamp. A refused or cancelled attempt leaves local
            // data untouched and skips the upload.
            if (aggiornato)
            {
                aggiornato = false;
                DependencyService.Get<ILoadingPageService>()
                .InitLoadingPage(new LoadingIndicatorPage("Loading..."));
                DependencyService.Get<ILoadingPageService>().ShowLoadingPage();
                await Sincronizza(true); 
                try
                {
                    DependencyService.Get<ILoadingPageService>().HideLoadingPage();
                } catch(Exception e) { }
                try
                {
                    Notifiche.programNextNotification();
                } catch (Exception e) { }
            }
            
        }

        private void btnTimbra_Clicked(object sender, EventArgs e)
        {
            timbraUscita();
        }

        /// <summary>
        /// Exit counterpart of timbraIngresso. It calls TimbraPresenza(1) with the same locking and
        /// the same follow-up sync and rescheduling.
        /// </summary>
        private async void timbraUscita()
        {
            if (locked)
                return;
            locked = true;
            ready = false;
            btnTimbra.IsVisible = btnTimbraIngresso.IsVisible = false;
            await TimbraPresenza(1);
            btnTimbra.IsVisible = btnTimbraIngresso.IsVisible = true;
            locked = false;
            ready = true;
            if (aggiornato)
            {
                aggiornato = false;
                DependencyService.Get<ILoadingPageService>()
                .InitLoadingPage(new LoadingIndicatorPage("Loading..."));
                DependencyService.Get<ILoadingPageService>().ShowLoadingPage();
                await Sincronizza(true);
                try
                {
                    DependencyService.Get<ILoadingPageService>().HideLoadingPage();
                } catch (Exception e) { } 
                try
                {
                    Notifiche.programNextNotification();
                } catch (Exception e) { }
            }
            
        }

        /// <summary>
        /// Matches only when the device has internet access over a Wi-Fi profile. The current SSID
        /// and MAC must both equal those of a live type 'W' access point, whose id then becomes
        /// currentAccessPoint. The first match wins; any other case returns false and sets nothing.
        /// </summary>
        private async Task<bool> CheckWifi()
        {
            if (Connectivity.NetworkAccess == NetworkAccess.Internet && 
            Connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi))
            {
                string ssid = Funzioni.getCurrentSSID();
                string MAC = Funzioni.getCurrentMAC();
                List<VarchiAccesso> listaVarchi = await App.Database.GetRecords<VarchiAccesso>(
                    "Select * FROM VarchiAccesso Where IsTombstone = 0 and Tipo = 'W' and idVarco > -1");
                if (listaVarchi.Count > 0)
                {
                    foreach (VarchiAccesso va in listaVarchi)
                    {
                        // SSID and MAC must both match the same record; an SSID alone is not
                        // enough.
                        if (va.codice == ssid && va.MACaddress == MAC)
                        {
                            currentAccessPoint = va.idVarco;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets a position and matches it first against live type 'G' access points, then against
        /// activities. Permission is requested if not yet granted, and a mock-provider position is
        /// rejected. Coordinates are stored in latitudine and longitudine before matching, so
        /// TimbraPresenza can still save a fix that matches nothing. showErrors defaults to false
        /// and the call in TimbraPresenza passes no argument, so the alerts below stay silent
        /// there.
        /// </summary>
        private async Task<bool> CheckGps(bool showErrors = false) {
            try
            {
                var status = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Location);
                if (status != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                {
                    var results = await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(Plugin.Permissions.Abstractions.Permission.Location);
                    // If the request result lacks a Location entry, the earlier status is kept and
                    // the method ends with false.
                    if (results.ContainsKey(Plugin.Permissions.Abstractions.Permission.Location))
                        status = results[Plugin.Permissions.Abstractions.Permission.Location];
                }

                if (status == Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                {
                    try
                    {
                        Location location = null;
                        // Medium accuracy with an 8-second timeout bounds the wait behind the GPS
                        // loading indicator.
                        var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(8));
                        if (Plugin.Geolocator.CrossGeolocator.IsSupported)
                        {
                            if (Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationEnabled)
                            {
                                if (Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationAvailable)
                                {
                                    if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
                                        location = await Geolocation.GetLocationAsync(request);
                                    else if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
                                    {
                                        // On Android a platform service must also report location
                                        // as enabled; otherwise location stays null and the method
                                        // returns false.
                                        if (Xamarin.Forms.DependencyService.Get<IGeolocator>().isGeolocationEnabled())
                                            location = await Geolocation.GetLocationAsync(request);
                                    }

                                }
                            }
                        }
                        if (location != null)
                        {
                            // Mock positions are refused before the coordinates are stored, so
                            // latitudine and longitudine stay at zero.
                            if (location.IsFromMockProvider)
                                return false;
                            latitudine = location.Latitude;
                            longitudine = location.Longitude;
                            Location myPosition = new Location(latitudine, longitudine);
                            List<VarchiAccesso> listaVarchi = await App.Database.GetRecords<VarchiAccesso>(
                            "Select * FROM VarchiAccesso Where IsTombstone = 0 and Tipo = 'G' and idVarco > -1");
                            // The first access point within its radius wins, in the order returned
                            // by the query.
                            foreach (VarchiAccesso va in listaVarchi)
                            {
                                Location center = new Location(Funzioni.GetLatitude(va.GPS), Funzioni.GetLongitude(va.GPS));
                                // The distance in kilometres times 1000 gives metres, which are
                                // compared with raggio. For example, 0.12 km becomes 120, which is
                                // inside a raggio of 150, so this point matches.
                                double distance = center.CalculateDistance(myPosition, DistanceUnits.Kilometers) * 1000.0;
                                if (distance <= va.raggio)
                                {
                                    currentAccessPoint = va.idVarco;
                                    return true;
                                }
                            }

                            // Activities are tried only when no access point matched. A match sets
                            // currentAttivitaPoint and leaves currentAccessPoint at -1.
                            List<Attivita> listaAttivita = await App.Database.GetRecords<Attivita>(
                                "Select * FROM Attivita");
                            if (listaAttivita.Count <= 0)
                                return false;
                            foreach (Attivita a in listaAttivita)
                            {
                                // The centre comes, in order, from the activity's coordinates,
                                // then the operating site's, then geocoding of the address.
                                // Geocoding errors are swallowed and leave the centre unset.
                                Location center = new Location();
                                if(a.GPS_Attivita != null && a.GPS_Attivita.Length > 0)
                                {
                                    center.Latitude = Funzioni.GetLatitude(a.GPS_Attivita);
                                    center.Longitude = Funzioni.GetLongitude(a.GPS_Attivita);
                                }
                                else if(a.GPS_SedeOperativa != null && a.GPS_SedeOperativa.Length > 0)
                                {
                                    center.Latitude = Funzioni.GetLatitude(a.GPS_SedeOperativa);
                                    center.Longitude = Funzioni.GetLongitude(a.GPS_SedeOperativa);
                                }else
                                {
                                    try
                                    {
                                        List<String> indirizzo = new List<string>();
                                        indirizzo.Add(a.Indirizzo);
                                        indirizzo.Add(a.Localita);
                                        indirizzo.Add(a.Provincia);
                                        indirizzo.Add(a.Cap);
                                        // Indirizzo, Localita, Provincia and Cap are joined with
                                        // ", " in that order, and only the first geocoding result
                                        // is used.
                                        Location locationCenter = (await Geocoding.GetLocationsAsync(string.Join(", ", indirizzo.ToArray())))?.FirstOrDefault();
                                        if(locationCenter != null)
                                        {
                                            center.Latitude = locationCenter.Latitude;
                                            center.Longitude = locationCenter.Longitude;
                                        }
                                    }
                                    catch (FeatureNotSupportedException fnsEx)
                                    {
                                        
                                    }
                                    catch (Exception ex)
                                    {
                                        
                                    }
                                }
                                if(center != new Location())
                                {
                                    double distance = center.CalculateDistance(myPosition, DistanceUnits.Kilometers) * 1000.0;
                                    // The activity radius comes from Settings, filled from the
                                    // first contact in loadPresenze.
                                    if (distance <= Settings.RaggioVarchiAttivita)
                                    {
                                        currentAttivitaPoint = a.idAttivita;
                                        return true;
                                    }
                                }
                            }
                        }
                        return false;
                    }
                    catch (Xamarin.Essentials.FeatureNotSupportedException fnsEx)
                    {
                        if (showErrors)
                            await DisplayAlert("", "Impossibile recuperare la posizione. Assicurati di essere connesso ad un punto di accesso o attiva il gps vicino ad una posizione registrata.", "Ok");
                        return false;
                    }
                    catch (PermissionException pEx)
                    {
                        if (showErrors)
                            await DisplayAlert("", "Impossibile recuperare la posizione. Abilita i permessi di geolocalizzazione per l'applicazione.", "Ok");
                        return false;
                    }
                    catch (Exception ex)
                    {
                        if (showErrors)
                            await DisplayAlert("", "Impossibile recuperare la posizione. Assicurati di essere connesso ad un punto di accesso o attiva il gps vicino ad una posizione registrata.", "Ok");
                        return false;
                    }
                }else if(status == Plugin.Permissions.Abstractions.PermissionStatus.Unknown)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Pushes the settings page onto the navigation stack.
        /// </summary>
        private async void Settings_Activated(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ImpostazioniPage());
        }

        /// <summary>
        /// Shows the shared access-point popup without setting popupAttivi, unlike the toolbar
        /// command.
        /// </summary>
        private async void NewAccessPoint_Activated(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PushAsync(_puntiAccessoPopup, true);
        }

        /// <summary>
        /// Opens DistribuzioneOre for the record of selectedDay, found with the same
        /// first-entry-or-first-exit query as TimbraPresenza. Nothing opens when the day has no
        /// record, and errors are swallowed. popupAttivi stays set while the popup is shown, so
        /// OnAppearing leaves the page alone.
        /// </summary>
        public async void OpenOrarioPopup(object sender, EventArgs e)
        {
            try
            {
                DateTime dataCliccata = selectedDay;
                DateTime minorData = new DateTime(dataCliccata.Year, dataCliccata.Month, dataCliccata.Day, 0, 0, 0, 0);
                DateTime maggiorData = new DateTime(dataCliccata.Year, dataCliccata.Month, dataCliccata.Day, 23, 59, 59);

                List<Models.Timbrature> ListTimbrature = await App.Database.GetRecords<Models.Timbrature>(
                    "select * from Timbrature where orarioIngresso1 >= " + minorData.Ticks + " and orarioIngresso1 <= " + maggiorData.Ticks + " or orarioUscita1 >= " + minorData.Ticks + " and orarioUscita1 <= " + maggiorData.Ticks + " LIMIT 1");

                
                if (ListTimbrature.Count > 0)
                {
                    _orarioPopup = new DistribuzioneOre(ListTimbrature[0]);
                    _orarioPopup.Disappearing += (senderP, eP) =>
                    {
                        setPopupAttivi(false);
                    };
                    setPopupAttivi(true);
                    await PopupNavigation.Instance.PushAsync(_orarioPopup, true);
                }
            }
            catch(Exception ex)
            {
            }
        }

        /// <summary>
        /// Uploads local changes and applies the server response. Three early paths only reload
        /// from local data: a UserId below -1 prompts for login, and a missing connection or
        /// unreachable server also removes the newest stamp and reports it when dopoTimbratura is
        /// true. Otherwise the work runs on a background thread, and endSync handles the result on
        /// the UI context.
        /// </summary>
        private async Task Sincronizza(bool dopoTimbratura)
        {
            if (Settings.UserId < -1)
            {
                //Chiedere di effettuare il login
                await DisplayAlert("", "Effettua il login", "OK");
                loadPresenze();
                return;
            }
            if (!Funzioni.connectionAvailable())
            {
                if (dopoTimbratura)
                {
                    // The stamp saved locally just before this call is removed, since it could not
                    // be uploaded.
                    await deleteLastTimbratura();
                    await DisplayAlert("errore".ToUpper(), "Connessione internet assente. Impossibile timbrare.", "OK");
                }
                loadPresenze();
                return;
            }
            bool serverUp = await Funzioni.isServerUp(Settings.Url);
            bool serverSecondarioUp = false;
            if (!serverUp)
            {
                serverSecondarioUp = await Funzioni.isServerUp(Settings.Url2);
            }
            if (!serverUp && !serverSecondarioUp)
            {
                if (dopoTimbratura)
                {
                    await deleteLastTimbratura();
                    await DisplayAlert("errore".ToUpper(), "Server non raggiungibile. Impossibile timbrare.", "OK");
                }
                loadPresenze();
                return;
            }

            // This runs off the UI thread, so blocking on .Result here does not freeze the page.
            // Under each table name, the payload holds what FunzioniSync returns for that table.
            await Task<WsData>.Run(() =>
            {
                WsData sendData = new WsData();
                sendData.AddOrUpdate("VarchiAccesso", FunzioniSync.getRecordsDaSincronizzare(VarchiAccesso.NOME_TABELLA).Result);
                sendData.AddOrUpdate("Timbrature", FunzioniSync.getRecordsDaSincronizzare(Models.Timbrature.NOME_TABELLA).Result);
                sendData.AddOrUpdate("IntegrazioneTimbrature", FunzioniSync.getRecordsDaSincronizzare(IntegrazioneTimbrature.NOME_TABELLA).Result);
                sendData.AddOrUpdate("Rimborsi", FunzioniSync.getRecordsDaSincronizzare(Rimborsi.NOME_TABELLA).Result);
                WsData result;
                // The server found to be up above is reused: the primary is preferred, and the
                // secondary is used only when the primary was down.
                if (serverUp)
                {
                    result = Funzioni.CallWebService("", sendData, Settings.Url);
                }else
                {
                    result = Funzioni.CallWebService("", sendData, Settings.Url2);
                }
                // A server-reported error returns before the local database is touched; endSync
                // shows it.
                if (result.Errore != null && result.Errore != "")
                {
                    return result;
                }
                var con = App.Database.GetConnection();
                // All tables from the response are merged in one transaction. A failure inside a
                // single table rolls them all back.
                con.BeginTransaction();
                try
                {
                    // Only list-valued keys of the response are treated as tables; scalar entries
                    // are skipped.
                    Dictionary<string, List<WsData>> tables = new Dictionary<string, List<WsData>>();
                    foreach (string key in result.Keys)
                    {
                        if (result.IsList(key))
                        {
                            tables.Add(key, result.GetList(key));
                        }
                    }
                    foreach (string key in tables.Keys)
                    {
                        try
                        {
                            // Each table is applied on the shared connection. Rethrowing sends any
                            // failure to the outer catch, which rolls back.
                            FunzioniSync.SincronizzaTabella(key, con, result.GetList(key), null);
                        }catch(Exception ex)
                        {
                            throw;

                        }
                    }
                    // LastSync and the enabled flag are stored only after the commit, so a
                    // rolled-back sync leaves both unchanged.
                    con.Commit();
                    Settings.LastSync = result.LastSync;
                    Settings.Abilitato = true;
                }
                catch (Exception ex)
                {
                    // A local failure becomes an error whose text is the stack trace. endSync
                    // treats it like a server error and may undo the stamp.
                    con.Rollback();
                    result.Errore = ex.StackTrace;
                }
                finally
                {
                    // The connection is closed on success and on failure alike.
                    con.Close();
                }
                return result;

            }).ContinueWith((t) =>
            {
                // Runs on the context captured when Sincronizza was called, so endSync can show
                // alerts and update the calendar. endSync is async void, so the awaited task
                // completes once endSync reaches its first await.
                endSync(t.Result, dopoTimbratura);
            }, System.Threading.CancellationToken.None,
            System.Threading.Tasks.TaskContinuationOptions.None,
            System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());

        }

        /// <summary>
        /// On error, it closes the loading indicators, shows the message, marks the user as
        /// disabled when the message equals the not-enabled text exactly, and removes the newest
        /// stamp if one was just made. On success after a stamp, the network time is saved as the
        /// last stamp time read by TimbraPresenza's five-minute check. Every path ends by reloading
        /// the calendar.
        /// </summary>
        private async void endSync(WsData result, bool dopoTimbratura)
        {
            if (result.Errore != null && result.Errore != "")
            {
                try {
                    for (var i = 0; i < 5; i++)
                        DependencyService.Get<ILoadingPageService>().HideLoadingPage();
                } catch (Exception e) { }
                await DisplayAlert("", result.Errore, "OK");
                if(result.Errore == "Utente o dispositivo non abilitato")
                    Settings.Abilitato = false;
                if (dopoTimbratura)
                    await deleteLastTimbratura();
            }
            else
            {
                if (dopoTimbratura)
                    Settings.UltimaTimbratura = Funzioni.DataToString(Funzioni.GetNetworkTime("it.pool.ntp.org"));
            }
            loadPresenze();

        }

        /// <summary>
        /// Undoes one stamp in the first record marked dirty. It scans slots from exit4 back to
        /// entry1, clears the last filled one to the default value and writes the record with
        /// SilentUpdateRecord. When no later slot is filled, entry1 is cleared. For example, entry1
        /// 08:00, exit1 12:00, entry2 13:00 loses entry2.
        /// </summary>
        private async Task deleteLastTimbratura()
        {
            List<Models.Timbrature> timbArray = await App.Database.GetRecords<Models.Timbrature>(
              "Select * from " + Timbrature.Models.Timbrature.NOME_TABELLA + " where IsDirty=1 LIMIT 1");
            // LIMIT 1 means at most one record is touched, and each branch breaks after clearing
            // one field.
            foreach (Models.Timbrature record in timbArray)
            {
                if (record.orarioUscita4 != default(DateTime))
                {
                    record.orarioUscita4 = new DateTime();
                    await App.Database.SilentUpdateRecord(record);
                    break;
                }
                else if (record.orarioIngresso4 != default(DateTime))
                {
                    record.orarioIngresso4 = new DateTime();
                    await App.Database.SilentUpdateRecord(record);
                    break;
                }
                else if (record.orarioUscita3 != default(DateTime))
                {
                    record.orarioUscita3 = new DateTime();
                    await App.Database.SilentUpdateRecord(record);
                    break;
                }
                else if (record.orarioIngresso3 != default(DateTime))
                {
                    record.orarioIngresso3 = new DateTime();
                    await App.Database.SilentUpdateRecord(record);
                    break;
                }
                else if (record.orarioUscita2 != default(DateTime))
                {
                    record.orarioUscita2 = new DateTime();
                    await App.Database.SilentUpdateRecord(record);
                    break;
                }
                else if (record.orarioIngresso2 != default(DateTime))
                {
                    record.orarioIngresso2 = new DateTime();
                    await App.Database.SilentUpdateRecord(record);
                    break;
                }
                else if (record.orarioUscita1 != default(DateTime))
                {
                    record.orarioUscita1 = new DateTime();
                    await App.Database.SilentUpdateRecord(record);
                    break;
                }
                else
                {
                    record.orarioIngresso1 = new DateTime();
                    await App.Database.SilentUpdateRecord(record);
                    break;
                }
            }
        }
    }
}
