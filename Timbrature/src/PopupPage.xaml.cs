/*
 * Popup that lists the saved access points not marked as deleted and adds new Wi-Fi or GPS ones.
 * Each time caricaVarchi runs, it rebuilds the list, with a delete button per point, and the map
 * pins of the GPS points. aggiornaNuovoPunto then draws the preview pin and circle of the point
 * being added, from posizione, posizioneScelta and the radius field. Map taps and radius edits
 * only redraw the preview. The save buttons check their input, insert a row and call azzera, which
 * clears the form and reloads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Timbrature.Models;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace Timbrature
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// The position tapped on the map for a new GPS point; posizioneScelta is false until the
        /// map is tapped.
        /// </summary>
        private Position posizione;
        private bool posizioneScelta;
        /// <summary>
        /// The preview pin now on the map, kept so the next redraw can remove it before adding
        /// another.
        /// </summary>
        private CustomPin nuovoPin;

        public PopupPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// MainPage keeps one instance and pushes it again each time, so every opening starts
        /// from an empty new point and a fresh list.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            azzera();
        }

        private void azzera()
        {
            // Cleared before the radius text, whose change event redraws the preview, so any
            // redraw that change triggers finds no position and removes the preview.
            posizioneScelta = false;
            nome.Text = "";
            raggio.Text = "";
            caricaVarchi();
        }

        private async void caricaVarchi()
        {
            List<VarchiAccesso> varchi = await App.Database.GetRecords<VarchiAccesso>(
                "Select * FROM VarchiAccesso Where IsTombstone = 0");
            // Everything is cleared first, so each reload replaces the list and pins instead of
            // adding to them; this also drops the preview pin, which is redrawn at the end.
            listaVarchi.Children.Clear();
            mappa.Pins.Clear();
            mappa.CustomPins = new List<CustomPin>();
            foreach (VarchiAccesso v in varchi)
            {
                v.imgName = v.tipo == "G" ? "gps.png" : "wifi.png";
                // Only GPS points show a radius, e.g. raggio 50 gives "50 m"; Wi-Fi points get an
                // empty label.
                v.raggioList = v.tipo == "G" ? v.raggio + " m" : "";
                Button elimina = new Button { Text = "ELIMINA", StyleId = "elimina_" + v.idVarco };
                elimina.Clicked += async (s, e) =>
                {
                    // A tombstone: the row stays until the next sync sends the deletion.
                    await App.Database.DeleteRecord(v);
                    // The reload rebuilds the list from the query, which leaves the deleted point
                    // out.
                    caricaVarchi();
                };
                listaVarchi.Children.Add(new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        new Image { Source = v.imgName, WidthRequest = 24, HeightRequest = 24 },
                        new Label { Text = v.nome, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.StartAndExpand },
                        new Label { Text = v.raggioList, VerticalOptions = LayoutOptions.Center },
                        elimina
                    }
                });
                if (v.tipo == "G")
                {
                    // A GPS text that cannot be read gives 0 for that coordinate, so such a point
                    // is pinned at latitude or longitude 0. The same pin goes into CustomPins,
                    // which carries Raggio, and into Pins.
                    CustomPin pin = new CustomPin
                    {
                        Label = v.nome,
                        Position = new Position(Funzioni.GetLatitude(v.GPS), Funzioni.GetLongitude(v.GPS)),
                        Raggio = v.raggio
                    };
                    mappa.CustomPins.Add(pin);
                    mappa.Pins.Add(pin);
                }
            }
            aggiornaNuovoPunto();
        }

        private void Mappa_Tapped(object sender, MapTapEventArgs e)
        {
            posizione = e.Position;
            posizioneScelta = true;
            aggiornaNuovoPunto();
        }

        private void Raggio_TextChanged(object sender, TextChangedEventArgs e)
        {
            aggiornaNuovoPunto();
        }

        /// <summary>
        /// Puts the new point's pin and circle at the tapped position with the typed radius, or
        /// removes them while no position is tapped.
        /// </summary>
        private void aggiornaNuovoPunto()
        {
            if (nuovoPin != null)
                mappa.Pins.Remove(nuovoPin);
            nuovoPin = null;
            mappa.Circle = null;
            if (!posizioneScelta)
                return;
            int r;
            // Text that is not a number leaves r at 0, so the preview still shows, with a zero
            // radius.
            int.TryParse(raggio.Text, out r);
            nuovoPin = new CustomPin { Label = "Nuovo punto", Position = posizione, Raggio = r };
            mappa.Pins.Add(nuovoPin);
            mappa.Circle = new CustomCircle { Position = posizione, Radius = r };
        }

        private async void SalvaWifi_Clicked(object sender, EventArgs e)
        {
            string ssid = Funzioni.getCurrentSSID();
            if (string.IsNullOrEmpty(ssid))
            {
                await DisplayAlert("", "Dispositivo non connesso ad una rete Wi-Fi.", "OK");
                return;
            }
            // A Wi-Fi point stores the SSID in codice along with the MAC address, with an empty
            // GPS text and raggio left unset.
            await salvaVarco(new VarchiAccesso { tipo = "W", codice = ssid, MACaddress = Funzioni.getCurrentMAC(), GPS = "" });
        }

        private async void SalvaGps_Clicked(object sender, EventArgs e)
        {
            int r;
            // Refuses a missing tap, a radius that is not a whole number, or one of zero or less,
            // e.g. "0" or "-5"; nothing is saved then.
            if (!posizioneScelta || !int.TryParse(raggio.Text, out r) || r <= 0)
            {
                await DisplayAlert("", "Tocca la mappa nel punto di accesso e inserisci il raggio in metri.", "OK");
                return;
            }
            await salvaVarco(new VarchiAccesso
            {
                tipo = "G",
                codice = "",
                MACaddress = "",
                GPS = Funzioni.GetGPS(posizione.Latitude, posizione.Longitude),
                raggio = r
            });
        }

        /// <summary>
        /// Writes the new point as a dirty row with a local id, so the next sync sends it.
        /// </summary>
        private async Task salvaVarco(VarchiAccesso varco)
        {
            // The name is not checked and may be empty.
            varco.nome = nome.Text;
            // The id is taken just before the insert.
            varco.idVarco = await varco.GetNextIndex(VarchiAccesso.NOME_TABELLA);
            await App.Database.InsertRecord(varco);
            azzera();
        }

        private async void Chiudi_Clicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
