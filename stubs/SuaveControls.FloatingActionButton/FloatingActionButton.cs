// Stand-in for SuaveControls.FloatingActionButton (not served here): a Button whose ButtonColor fills it and
// whose Image is its icon.
using Xamarin.Forms;

namespace SuaveControls.Views
{
    public class FloatingActionButton : Button
    {
        public static readonly BindableProperty ButtonColorProperty = BindableProperty.Create(nameof(ButtonColor), typeof(Color), typeof(FloatingActionButton), Color.Default,
            propertyChanged: (b, o, n) => ((Button)b).BackgroundColor = (Color)n);

        public static new readonly BindableProperty ImageProperty = BindableProperty.Create(nameof(Image), typeof(FileImageSource), typeof(FloatingActionButton), null,
            propertyChanged: (b, o, n) => ((Button)b).ImageSource = (ImageSource)n);

        public Color ButtonColor
        {
            get => (Color)GetValue(ButtonColorProperty);
            set => SetValue(ButtonColorProperty, value);
        }

        [TypeConverter(typeof(FileImageSourceConverter))]
        public new FileImageSource Image
        {
            get => (FileImageSource)GetValue(ImageProperty);
            set => SetValue(ImageProperty, value);
        }
    }
}
