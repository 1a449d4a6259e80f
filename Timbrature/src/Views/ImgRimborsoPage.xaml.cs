using System;
using System.IO;
using Rg.Plugins.Popup.Services;
using Timbrature.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Timbrature.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImgRimborsoPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        public ImgRimborsoPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The BindingContext is the Rimborsi; its foto is the receipt in base64.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            Rimborsi rimborso = BindingContext as Rimborsi;
            if (rimborso != null && !string.IsNullOrEmpty(rimborso.foto))
            {
                byte[] bytes = Convert.FromBase64String(rimborso.foto);
                immagine.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
            }
        }

        private async void Elimina_Clicked(object sender, EventArgs e)
        {
            // Only the record in memory changes; the day popup writes it on save.
            ((Rimborsi)BindingContext).foto = null;
            await PopupNavigation.Instance.PopAsync();
        }

        private async void Chiudi_Clicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
