// Ids of the Android resources the code names (aapt's R, kept in the source as Xamarin projects do).
namespace Timbrature.Droid
{
    public partial class Resource
    {
        public partial class Color
        {
            public const int primary = 2131034112;
        }

        public partial class Drawable
        {
            public const int logo_gol = 2131165535;
        }

        public partial class Layout
        {
            public const int Tabbar = 2131427328;
            public const int Toolbar = 2131427329;
        }
    }
}
