/*
 * Starts the app by registering the Syncfusion license, adding app-wide implicit styles for
 * navigation bars and floating action buttons, and then choosing the first page from the stored
 * user id. A static PresenzeDataBase at PATH is created on first use and shared through Database,
 * so every caller gets the same instance.
 */
using Syncfusion.Licensing;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Timbrature
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// Backing field for Database; it stays null until Database is first read.
        /// </summary>
        private static PresenzeDataBase database;
        /// <summary>
        /// The database file sits in the local application data folder, joined with the platform's
        /// path separator.
        /// </summary>
        public static string PATH = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Presenze_SQLite.db3");

        const string SYNCFUSION_LICENSE_KEY = "YOUR-SYNCFUSION-LICENSE-KEY";


        public App()
        {
            // The license is registered first, before any XAML or page is built.
            SyncfusionLicenseProvider.RegisterLicense(SYNCFUSION_LICENSE_KEY);
            InitializeComponent();

            // Styles are added to Resources before setMainPage creates the first page.
            InizializzaStili();
            setMainPage();

        }

        void InizializzaStili()
        {
       
            //STILE TAB NAVIGATION
            Style stileTabNavigation = new Style(typeof(NavigationPage));
            stileTabNavigation.Setters.Add(new Setter() { Property = NavigationPage.BarBackgroundColorProperty, Value = Const.mainColor });
            stileTabNavigation.Setters.Add(new Setter() { Property = NavigationPage.BarTextColorProperty, Value = Color.White });
            // The style is added without a key, so it is an implicit style for every
            // NavigationPage in the app.
            Resources.Add(stileTabNavigation);
            

            //STILE FAB
            Style stileFab = new Style(typeof(SuaveControls.Views.FloatingActionButton));
            // Android gets an 80 by 90 button and iOS a 50 by 50 one inset 8 from the right and
            // bottom edges. On any other platform the style has no setters but is still added.
            if (Device.RuntimePlatform == Device.Android)
            {
                stileFab.Setters.Add(new Setter() { Property = SuaveControls.Views.FloatingActionButton.HeightRequestProperty, Value = 90 });
                stileFab.Setters.Add(new Setter() { Property = SuaveControls.Views.FloatingActionButton.WidthRequestProperty, Value = 80 });
                stileFab.Setters.Add(new Setter() { Property = SuaveControls.Views.FloatingActionButton.ButtonColorProperty, Value = Const.mainColor });
            }
            else if (Device.RuntimePlatform == Device.iOS)
            {
                stileFab.Setters.Add(new Setter() { Property = SuaveControls.Views.FloatingActionButton.MarginProperty, Value = new Thickness(0, 0, 8, 8) });
                stileFab.Setters.Add(new Setter() { Property = SuaveControls.Views.FloatingActionButton.HeightRequestProperty, Value = 50 });
                stileFab.Setters.Add(new Setter() { Property = SuaveControls.Views.FloatingActionButton.WidthRequestProperty, Value = 50 });
                stileFab.Setters.Add(new Setter() { Property = SuaveControls.Views.FloatingActionButton.ButtonColorProperty, Value = Const.mainColor });
            }
            Resources.Add(stileFab);
        }

        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }

        public static PresenzeDataBase Database
        {
            // The first read opens the database at PATH, and each later read returns that same
            // instance.
            get
            {
                if (database == null)
                {
                    database = new PresenzeDataBase(PATH);
                }
                return database;
            }
        }

        internal void setMainPage()
        {
            // A UserId of 0 or more opens MainPage with argument 0, and a negative one opens
            // ImpostazioniPage. Each page is wrapped in a NavigationPage, so the navigation bar
            // style applies.
            if (Settings.UserId >= 0)
            {
                MainPage = new NavigationPage(new MainPage(0));
            } else
            {
                MainPage = new NavigationPage(new ImpostazioniPage());
            }
        }
    }
}
