using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Timbrature
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingIndicatorPage1 : ContentPage
    {
        /// <summary>
        /// The message passed in replaces the default label text on the overlay.
        /// </summary>
        public LoadingIndicatorPage1(string messaggio = "Loading...")
        {
            InitializeComponent();
            loading.Text = messaggio;

        }
    }
}
