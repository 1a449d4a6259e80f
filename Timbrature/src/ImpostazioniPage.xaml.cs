/*
 * A settings page loads the stored user ID, two server URLs and the notification flag into its
 * controls. On save it checks the ID, stores the URLs, checks for a connection and finds a server
 * that answers. It then sends pending records from four tables to that server as one WsData
 * payload. Each list in the reply is applied to the local database in one transaction, and then
 * the app returns to the home page. Settings is the shared state, read in the constructor and
 * written during save.
 */
using Plugin.Settings;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Timbrature.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Timbrature
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImpostazioniPage : ContentPage
    {
        int tapCount = 0;
        bool isTimerSet = false;
        bool checkNotifiche;

        public ImpostazioniPage()
        {
            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, "Indietro");
            Title = "Impostazioni";

            // Tapping the label flips the checkbox, so the label works as part of the checkbox's
            // tap area.
            label_checkbox.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => UpdateCheckBox())
            });

            int UserId = Settings.UserId;

            // A negative stored ID, such as -1, leaves the field empty so that the placeholder
            // shows instead.
            if (UserId < 0)
            {
                this.UserId.Text = "";
            }
            else
            {
                this.UserId.Text = UserId.ToString();
            }
            this.salva.Text = "salva".ToUpper();
            this.UserId.Placeholder = "User ID";

            this.editUrl.Text = Settings.Url;
            this.serverUrl.Text = "Server Url";

            this.editUrl2.Text = Settings.Url2;
            this.serverUrl2.Text = "Server Url alternativo";

            VersionID.Text = "TalvoTro - " + Funzioni.getVersion();

            this.checkbox.IsChecked = Settings.Notifiche;

        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await Funzioni.CheckPermission(false);

        }

        private void UpdateCheckBox()
        {
            checkbox.IsChecked = !checkbox.IsChecked;
        }

        private async void Salva_ClickedAsync(object sender, EventArgs e)
        {
            // The notification choice is stored before any check, so it is kept even when the save
            // stops on an error below.
            Settings.Notifiche = checkbox.IsChecked;

            string newUrl = editUrl.Text;
            string newUrl2 = editUrl2.Text;
            string newUserId = this.UserId.Text;
            int UserId = -1;
            // A failed parse or a negative value stops the save before the URLs are stored. For
            // example, "abc" or "-3" shows the alert and changes nothing except Notifiche.
            if (!int.TryParse(newUserId, out UserId) || UserId < 0)
            {
                await DisplayAlert("errore".ToUpper(), "Inserire ID utente valido", "OK");
                return;
            }

            // The URLs are stored before the connection and server checks, so they stay saved even
            // if those checks fail.
            Settings.Url = newUrl;
            Settings.Url2 = newUrl2;

            if (!Funzioni.connectionAvailable())
            {
                await DisplayAlert("errore".ToUpper(), "Connessione internet assente", "OK");
                return;
            }


            DependencyService.Get<ILoadingPageService>().InitLoadingPage(new LoadingIndicatorPage("Loading..."));
            DependencyService.Get<ILoadingPageService>().ShowLoadingPage();


            // The second URL is probed only when the first is down. serverUp later decides which
            // stored URL the web service call uses.
            var serverUp = await Funzioni.isServerUp(newUrl);
            var server2Up = false;
            if (!serverUp)
            {
                //check se server up url2
                server2Up = await Funzioni.isServerUp(newUrl2);
            }

            // The loading page was shown above, so this early return has to hide it.
            if (!serverUp && !server2Up)
            {
                DependencyService.Get<ILoadingPageService>().HideLoadingPage();
                await DisplayAlert("errore".ToUpper(), "Server non raggiungibili", "OK");
                return;
            }

            Settings.UserId = UserId;

            // A device ID is fetched only when none is stored yet.
            if (Settings.DeviceId.Length <= 0)
                Settings.DeviceId = await DependencyService.Get<INativeFunctions>().getDeviceId();


            // Sync runs on a background thread and blocks on .Result for each pending-record
            // query. The WsData it returns is not used by the awaiting code.
            await Task.Run(() =>
            {
                var wsdata = new WsData();
                wsdata.AddOrUpdate("Timbrature", FunzioniSync.getRecordsDaSincronizzare(
                                                              Models.Timbrature.NOME_TABELLA).Result);
                wsdata.AddOrUpdate("VarchiAccesso", FunzioniSync.getRecordsDaSincronizzare(VarchiAccesso.NOME_TABELLA).Result);
                wsdata.AddOrUpdate("IntegrazioneTimbrature", FunzioniSync.getRecordsDaSincronizzare(IntegrazioneTimbrature.NOME_TABELLA).Result);
                wsdata.AddOrUpdate("Rimborsi", FunzioniSync.getRecordsDaSincronizzare(Rimborsi.NOME_TABELLA).Result);
                
                WsData ret = null;
                if (serverUp)
                    ret = Funzioni.CallWebService("", wsdata, Settings.Url);
                else
                    ret = Funzioni.CallWebService("", wsdata, Settings.Url2);

                // A non-empty Errore from the server disables the app and skips the local database
                // update.
                if (ret.Errore != null && ret.Errore != "")
                {
                    Settings.Abilitato = false;
                    return ret;
                }

                var ConnectionDB = App.Database.GetConnection();
                // All table updates share one transaction, so an exception in any table rolls back
                // every table.
                ConnectionDB.BeginTransaction();

                try
                {
                    var tabelle = new Dictionary<string, List<WsData>>();


                    // ricerco tutti gli ID e salvo con nome tabelle
                    foreach (string id in ret.Keys)
                    {
                        // Only keys whose values are lists are treated as tables. Scalar values in
                        // the reply are not synced.
                        if (ret.IsList(id))
                        {
                            tabelle.Add(id, ret.GetList(id));
                        }
                    }
                    
                    // sincronizzo ogni tabella salvata
                    foreach (string key in tabelle.Keys)
                    {
                        FunzioniSync.SincronizzaTabella(key, ConnectionDB, ret.GetList(key));
                    }
                                        
                    ConnectionDB.Commit();

                    Settings.LastSync = ret.LastSync;

                }
                catch (Exception ex)
                {
                    ConnectionDB.Rollback();
                    // On failure the stack trace is placed in Errore instead of being rethrown.
                    ret.Errore = ex.StackTrace;
                }
                finally
                {
                    // Abilitato becomes true after any sync attempt that got past the server error
                    // check, whether it was committed or rolled back.
                    Settings.Abilitato = true;
                    ConnectionDB.Close();
                }

                return ret;
            });



            // The page navigates home whatever the sync outcome was.
            DependencyService.Get<ILoadingPageService>().HideLoadingPage();

            ((App)Xamarin.Forms.Application.Current).setMainPage();//ritorna a home

            return;

        }

        private void CheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            checkNotifiche = !checkNotifiche;
        }
    }
}
