/*
 * A plain page whose label shows the given message, by default "Loading...", used as the loading
 * overlay.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Timbrature
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingIndicatorPage : ContentPage
    {
        public LoadingIndicatorPage(string messaggio = "Loading...")
        {
            InitializeComponent();
            loading.Text = messaggio;

        }
    }
}
