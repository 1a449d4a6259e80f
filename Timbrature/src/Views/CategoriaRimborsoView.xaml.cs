/*
 * Edits the single expense refund record (Rimborsi) held by the refund category bound to this
 * view. When the binding context changes, the amount, note, photo icon and checkbox are filled
 * from the category's rimborso, or from its default amount if it has none. The amount, photo and
 * note handlers write into current.rimborso and create a new record through a creaRimborso helper
 * the first time a value is set. The checkbox creates one only when the category has a positive
 * default amount. A new record takes its id from GetNextIndex and its user and company from
 * Settings, and photos are stored as Base64 text after a storage permission check.
 */
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Rg.Plugins.Popup.Services;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Timbrature.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Timbrature.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CategoriaRimborsoView : ContentView
    {
        /// <summary>
        /// Replaced by the bound category in OnBindingContextChanged; the empty starting instance
        /// lets handlers read current.rimborso before any binding arrives.
        /// </summary>
        private CategorieRimborso current = new CategorieRimborso();
        public CategoriaRimborsoView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets the camera icon from whether foto is non-empty and leaves it untouched when there
        /// is no record. It runs when the photo popup disappears, because that page is bound to the
        /// same record.
        /// </summary>
        private void updateIconaFoto()
        {
            if (current != null && current.rimborso != null)
            {
                if (current.rimborso.foto != null && current.rimborso.foto.Length > 0)
                    btnPicture.Source = "camera_set.png";
                else
                    btnPicture.Source = "camera_unset.png";
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // A context of any other type leaves current and the controls unchanged.
            if (BindingContext != null && BindingContext is CategorieRimborso)
            {
                current = (CategorieRimborso)BindingContext;
                if (current.rimborso != null)
                {
                    // An amount of 0 or more is shown with two decimals in the current culture, so
                    // 12.5 becomes "12,50" on an Italian phone. A negative amount falls back to a
                    // positive importoDefault, which is shown unformatted.
                    if (current.rimborso.importo >= 0)
                        importo.Text = current.rimborso.importo.ToString("F2");
                    else if (current.importoDefault > 0)
                        importo.Text = current.importoDefault.ToString();
                    if (current.rimborso.note != null && current.rimborso.note.Length > 0)
                    {
                        notaRimborso.Text = current.rimborso.note;
                    }
                    // Only the set icon is resized to 28 here; the unset icon keeps its size from
                    // the layout.
                    if (current.rimborso.foto != null && current.rimborso.foto.Length > 0)
                    {
                        btnPicture.Source = "camera_set.png";
                        btnPicture.HeightRequest = 28;
                        btnPicture.MinimumHeightRequest = 28;
                        btnPicture.WidthRequest = 28;
                        btnPicture.MinimumWidthRequest = 28;
                    }
                    // When this changes IsChecked, CheckedChanged runs and applies the enabled and
                    // visible state of the other controls.
                    this.checkEnabled.IsChecked = current.rimborso.attivato;
                }
                else if (current.importoDefault > 0)
                    importo.Text = current.importoDefault.ToString();
            }
        }

        private void saveImporto(object sender, EventArgs e)
        {
            try
            {
                // Text that cannot be parsed, such as an empty box, is swallowed by the catch
                // below, so the record keeps its previous amount and none is created. A comma, as
                // the box shows it on an Italian phone, is the decimal separator.
                double importoF = Convert.ToDouble(importo.Text.Replace(',', '.'), CultureInfo.InvariantCulture);
                // With no record yet, the parsed amount starts a new one.
                if (current.rimborso != null)
                    current.rimborso.importo = importoF;
                else
                    creaRimborso(importoF);
            }
            catch (Exception) { }
        }

        private async void BtnPicture_Clicked(object sender, EventArgs e)
        {
            var storageStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
            if (storageStatus != PermissionStatus.Granted)
            {
                // Explains the need for storage access before asking, when the platform reports
                // that the explanation should be shown.
                if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage))
                {
                    await App.Current.MainPage.DisplayAlert("Accesso alla memoria richiesto", "L'app richiede l'accesso all'archiviazione per salvare le foto dei rimborsi spesa.", "OK");
                }

                var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Storage });
                if (results.ContainsKey(Permission.Storage))
                    storageStatus = results[Permission.Storage];
            }
            // Covers both a denied request and a result that does not contain the storage entry.
            if (storageStatus != PermissionStatus.Granted)
            {
                await App.Current.MainPage.DisplayAlert("Accesso alla memoria richiesto", "Abilitare il permesso di accesso all'archiviazione per procedere.", "OK");
                return;
            }
            // Any existing photo, even an empty string, opens the viewer popup instead of the
            // camera.
            if (current.rimborso != null && current.rimborso.foto!=null)
            {
                ImgRimborsoPage imgRimborsoPage = new ImgRimborsoPage();
                imgRimborsoPage.BindingContext = current.rimborso;
                imgRimborsoPage.Disappearing += (object senderP, EventArgs eP) => { updateIconaFoto(); };
                await PopupNavigation.Instance.PushAsync(imgRimborsoPage, true);
                if (current.rimborso.foto == null || current.rimborso.foto.Length<=0)
                    btnPicture.Source = "camera_unset.png";
                return;
            }

            // The media plugin must be initialized before its camera availability flags are read.
            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await App.Current.MainPage.DisplayAlert("No Camera", "No camera available.", "OK");
                return;
            }
            // Null means no photo came back, for example because the user cancelled, so nothing is
            // changed.
            MediaFile fileMedia = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions { Directory = "Scontrini", PhotoSize = PhotoSize.Medium, CompressionQuality = 80 });
            if (fileMedia == null)
                return;
            // Reads the whole photo file into memory in one Read of its full length.
            FileStream fs = new FileStream(fileMedia.Path, FileMode.Open, FileAccess.Read);
            byte[] bytes = new byte[fs.Length];
            fs.Read(bytes, 0, Convert.ToInt32(fs.Length));
            fs.Close();

            String b64 = System.Convert.ToBase64String(bytes);
            // Awaits the Task overload so the record exists with its id before the icon switches
            // to set.
            if (current.rimborso == null)
                await creaRimborso(b64);
            else
            {
                current.rimborso.foto = b64;
            }
            btnPicture.Source = "camera_set.png";
        }

        /// <summary>
        /// Unchecking disables the amount and camera and hides the note, but keeps their values.
        /// </summary>
        private void CheckEnabled_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            var isEnabled = checkEnabled.IsChecked;
            importo.IsEnabled = isEnabled;
            btnPicture.IsEnabled = isEnabled;
            notaRimborso.IsVisible = isEnabled;
            // With no record and no positive default amount, nothing is created and the choice
            // lives only in the controls.
            if (current.rimborso != null)
                current.rimborso.attivato = isEnabled;
            else if (current.importoDefault > 0)
            {
                creaRimborso(current.importoDefault);
                current.rimborso.attivato = isEnabled;
            }
        }

        /// <summary>
        /// The new record is assigned to current.rimborso before the first await, so callers see it
        /// at once. The fields after GetNextIndex are filled only when that call completes, because
        /// the method is async void and cannot be awaited.
        /// </summary>
        private async void creaRimborso(Double price)
        {
            current.rimborso = new Rimborsi();
            current.rimborso.idRimborso = await current.rimborso.GetNextIndex(Rimborsi.NOME_TABELLA);
            current.rimborso.importo = price;
            current.rimborso.idCategorieRimborso = current.idCategorieRimborso;
            current.rimborso.attivato = true;
            current.rimborso.idContatto = Settings.UserId;
            current.rimborso.idDitta = Settings.IdDitta;
            current.rimborso.data = DateTime.Today;
        }
        /// <summary>
        /// Returns a Task so the photo handler can wait until the record is complete.
        /// </summary>
        private async Task creaRimborso(String fotoBase64)
        {
            current.rimborso = new Rimborsi();
            current.rimborso.idRimborso = await current.rimborso.GetNextIndex(Rimborsi.NOME_TABELLA);
            current.rimborso.foto = fotoBase64;
            current.rimborso.idCategorieRimborso = current.idCategorieRimborso;
            current.rimborso.attivato = true;
            current.rimborso.idContatto = Settings.UserId;
            current.rimborso.idDitta = Settings.IdDitta;
            current.rimborso.data = DateTime.Today;
        }
        /// <summary>
        /// Same steps as the other creators, starting the record from note text.
        /// </summary>
        private async void creaRimborsoDaNota(String testoNota)
        {
            current.rimborso = new Rimborsi();
            current.rimborso.idRimborso = await current.rimborso.GetNextIndex(Rimborsi.NOME_TABELLA);
            current.rimborso.note = testoNota;
            current.rimborso.idCategorieRimborso = current.idCategorieRimborso;
            current.rimborso.attivato = true;
            current.rimborso.idContatto = Settings.UserId;
            current.rimborso.idDitta = Settings.IdDitta;
            current.rimborso.data = DateTime.Today;
        }

        /// <summary>
        /// Saves the note when the field loses focus; empty or null text still creates a record
        /// when none exists.
        /// </summary>
        private void NotaRimborso_Unfocused(object sender, FocusEventArgs e)
        {
            string testoNota = notaRimborso.Text;
            if (current.rimborso != null)
                current.rimborso.note = testoNota;
            else
                creaRimborsoDaNota(testoNota);
        }
    }
}
