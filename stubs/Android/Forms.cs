// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android.dll): Forms.Init with the platform
// services Forms needs (main thread, timers, named sizes, assemblies), the activity that hosts the app, renderers as far
// as 002 calls them, alerts shown until answered, and pages made platform-enabled and sent Appearing/Disappearing
// as the renderers do when the MainPage changes, on navigation and for popups.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Internals;
using AContext = Android.Content.Context;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static AContext Context { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            // Sets only the context, platform services, device info, the phone idiom and the
            // system resources provider, and ignores the bundle. The real Init also registers
            // renderers, but here Enable creates a plain Renderer for each element.
            Context = activity;
            Device.PlatformServices = new Platform.Android.PlatformServices();
            Device.Info = new Platform.Android.PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.ResourcesProvider>();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer
    {
        global::Android.Views.View View { get; }
    }

    sealed class Renderer : IVisualElementRenderer
    {
        internal Renderer(VisualElement element, AContext context)
        {
            View = new global::Android.Views.View(context, element);
        }

        public global::Android.Views.View View { get; }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            static uint B(double v) => (uint)Math.Round(Math.Clamp(v, 0, 1) * 255);
            return new global::Android.Graphics.Color((int)(B(self.A) << 24 | B(self.R) << 16 | B(self.G) << 8 | B(self.B)));
        }
    }

    public class FormsAppCompatActivity : Activity
    {
        Application application;

        /// <summary>
        /// These are only stored; unlike the real activity, nothing here inflates these layouts for
        /// tabs or the toolbar.
        /// </summary>
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        public void LoadApplication(Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Platform.Open(this, application);
        }

        // Back goes to the Forms pages first (a NavigationPage pops); unhandled, the activity finishes.
        public override void OnBackPressed()
        {
            if (application?.MainPage?.SendBackButtonPressed() == true)
                return;
            base.OnBackPressed();
        }

        internal override void WindowShown() => Platform.Show(this);

        internal override void PerformDestroy()
        {
            base.PerformDestroy();
            Platform.Close(this);
        }
    }

    public static class Platform
    {
        /// <summary>
        /// No dialog is drawn. An alert, action sheet or prompt stays in Alerts and in the log
        /// until Answer or CancelAlert closes it, and then its Answer callback completes the page's
        /// task.
        /// </summary>
        internal sealed class Alert
        {
            internal string Title, Message, Input;
            internal string[] Buttons;
            internal Action<string> Answer;
        }

        static readonly BindableProperty RendererProperty = BindableProperty.CreateAttached("Renderer", typeof(IVisualElementRenderer), typeof(Platform), null);
        /// <summary>
        /// Pages and popups are laid out once at this fixed 360 by 640 size, which is PhoneInfo's
        /// scaled screen. The real renderers lay out to the view's measured size and again whenever
        /// that size changes.
        /// </summary>
        static readonly Rectangle Screen = new Rectangle(0, 0, 360, 640);
        internal static FormsAppCompatActivity Host;
        internal static Application App;
        internal static Page Root, Shown;                  // the MainPage on the window, and the page it shows
        internal static bool Visible;
        internal static readonly List<PopupPage> Popups = new List<PopupPage>();
        internal static readonly List<Alert> Alerts = new List<Alert>();

        public static IVisualElementRenderer GetRenderer(VisualElement bindable) => (IVisualElementRenderer)bindable.GetValue(RendererProperty);

        public static void SetRenderer(VisualElement bindable, IVisualElementRenderer value) => bindable.SetValue(RendererProperty, value);

        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, AContext context)
        {
            Enable(element, context);
            return new Renderer(element, context);
        }

        // Renderers for the element and everything below it: each becomes platform-enabled.
        internal static void Enable(Element root, AContext context)
        {
            foreach (var e in Enumerable.Prepend(((IElementController)root).Descendants(), root))
            {
                if (e is VisualElement v)
                {
                    if (GetRenderer(v) == null && v != root)
                        SetRenderer(v, new Renderer(v, context));
                    v.IsPlatformEnabled = true;
                }
            }
        }

        internal static void OnDescendantAdded(object sender, ElementEventArgs e) => Enable(e.Element, Host);

        internal static void Open(FormsAppCompatActivity activity, Application app)
        {
            if (Host != null)
                Close(Host);
            Host = activity;
            App = app;
            MessagingCenter.Subscribe<Page, AlertArguments>(activity, Page.AlertSignalName, (p, a) =>
                ShowAlert(new Alert { Title = a.Title, Message = a.Message, Buttons = new[] { a.Accept, a.Cancel }, Answer = t => a.SetResult(t == a.Accept && t != null) }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(activity, Page.ActionSheetSignalName, (p, a) =>
                ShowAlert(new Alert { Title = a.Title, Buttons = a.Buttons.Append(a.Destruction).Append(a.Cancel).ToArray(), Answer = a.SetResult }));
            MessagingCenter.Subscribe<Page, PromptArguments>(activity, Page.PromptSignalName, (p, a) =>
            {
                var alert = new Alert { Title = a.Title, Message = a.Message, Input = a.InitialValue, Buttons = new[] { a.Accept, a.Cancel } };
                alert.Answer = t => a.SetResult(t == a.Cancel ? null : alert.Input);
                ShowAlert(alert);
            });
            app.PropertyChanged += OnAppPropertyChanged;
            app.DescendantAdded += OnDescendantAdded;
        }

        internal static void Show(FormsAppCompatActivity activity)
        {
            if (Host != activity)
                return;
            Visible = true;
            Attach(App.MainPage);
        }

        internal static void Close(FormsAppCompatActivity activity)
        {
            if (Host != activity)
                return;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(activity, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(activity, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(activity, Page.PromptSignalName);
            App.PropertyChanged -= OnAppPropertyChanged;
            App.DescendantAdded -= OnDescendantAdded;
            Attach(null);
            Alerts.Clear();
            Popups.Clear();
            Host = null;
            App = null;
            Visible = false;
        }

        static void OnAppPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage) && Visible && sender == App)
                Attach(App.MainPage);
        }

        // The window shows a new MainPage: the old one disappears, the new one is laid out and appears.
        static void Attach(Page page)
        {
            if (page == Root)
                return;
            var old = Root;
            Root = page;
            if (old is NavigationPage oldNav)
            {
                oldNav.PushRequested -= OnPush;
                oldNav.PopRequested -= OnPop;
                oldNav.PopToRootRequested -= OnPopToRoot;
            }
            old?.SendDisappearing();
            if (page == null)
            {
                Shown = null;
                return;
            }
            if (page is NavigationPage nav)
            {
                nav.PushRequested += OnPush;
                nav.PopRequested += OnPop;
                nav.PopToRootRequested += OnPopToRoot;
            }
            Enable(page, Host);
            page.Layout(Screen);
            page.SendAppearing();
            var shown = page;
            while (shown is IPageContainer<Page> c && c.CurrentPage != null)
                shown = c.CurrentPage;
            SetShown(shown);
        }

        static void SetShown(Page page)
        {
            Shown = page;
            SystemServer.Log("page: " + Title(page));
        }

        static void OnPush(object sender, NavigationRequestedEventArgs e)
        {
            Shown?.SendDisappearing();
            Enable(e.Page, Host);
            e.Page.Layout(Screen);
            e.Page.SendAppearing();
            SetShown(e.Page);
        }

        static void OnPop(object sender, NavigationRequestedEventArgs e)
        {
            var stack = ((NavigationPage)sender).Navigation.NavigationStack;
            e.Page.SendDisappearing();
            var below = stack[stack.Count - 2];
            below.SendAppearing();
            SetShown(below);
        }

        static void OnPopToRoot(object sender, NavigationRequestedEventArgs e)
        {
            Shown?.SendDisappearing();
            e.Page.SendAppearing();
            SetShown(e.Page);
        }

        internal static void AddPopup(PopupPage page)
        {
            page.Parent = App?.MainPage;
            Popups.Add(page);
            Enable(page, Host);
            page.DescendantAdded -= OnDescendantAdded;
            page.DescendantAdded += OnDescendantAdded;
            page.Layout(Screen);
            page.SendAppearing();
            SystemServer.Log("popup: " + Title(page));
        }

        internal static void RemovePopup(PopupPage page)
        {
            Popups.Remove(page);
            page.SendDisappearing();
            SystemServer.Log("popup closed: " + Title(page));
        }

        static void ShowAlert(Alert alert)
        {
            alert.Buttons = alert.Buttons.Where(b => b != null).ToArray();
            Alerts.Add(alert);
            SystemServer.Log("alert: " + Describe(alert));
        }

        internal static string Describe(Alert a) =>
            "\"" + a.Title + "\" \"" + a.Message + "\"" + (a.Input != null ? " input \"" + a.Input + "\"" : "") + string.Concat(a.Buttons.Select(b => " [" + b + "]"));

        // Presses a button of the open alert; for a prompt, any other text is what the user types before OK.
        internal static string Answer(string text)
        {
            if (Alerts.Count == 0)
                return "no alert is open";
            var a = Alerts[Alerts.Count - 1];
            var button = a.Buttons.FirstOrDefault(b => b == text) ?? a.Buttons.FirstOrDefault(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase));
            if (button == null && a.Input != null)
            {
                a.Input = text;
                button = a.Buttons[0];
            }
            if (button == null)
                return "the alert has no button " + text;
            Alerts.Remove(a);
            SystemServer.Log("alert closed: [" + button + "]");
            a.Answer(button);
            return null;
        }

        // Back cancels an open alert, as Android's dialogs are cancelable.
        internal static bool CancelAlert()
        {
            if (Alerts.Count == 0)
                return false;
            var a = Alerts[Alerts.Count - 1];
            Alerts.Remove(a);
            SystemServer.Log("alert cancelled");
            a.Answer(null);
            return true;
        }

        internal static string Title(Page p) => p == null ? "none" : string.IsNullOrEmpty(p.Title) ? p.GetType().Name : p.Title + " (" + p.GetType().Name + ")";

        // The texts an element shows, for the event log.
        internal static string Text(Element e) => e == null ? "" : string.Join(" ", Enumerable.Prepend(((IElementController)e).Descendants(), e)
            .Select(x => x is Label l ? l.Text : x is Button b ? b.Text : null).Where(t => !string.IsNullOrEmpty(t)));
    }

    sealed class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Looper.Main.IsMainThread;

        /// <summary>
        /// Always Light here; on Android the theme follows the system's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Looper.Main.Post(action);

        public Ticker CreateTicker() => new MainTicker();

        // The assemblies of this app's process, where DependencyService looks for [assembly: Dependency].
        public Assembly[] GetAssemblies() => AssemblyLoadContext.GetLoadContext(typeof(Forms).Assembly).Assemblies.ToArray();

        public string GetHash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public string GetMD5Hash(string input) => GetHash(input);

        // Android's text sizes in sp.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 18,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Caption => 12,
            NamedSize.Header => 96,
            NamedSize.Title => 24,
            NamedSize.Subtitle => 16,
            _ => 14
        };

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using var client = new HttpClient();
            return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
        }

        /// <summary>
        /// Throws, where the real PlatformServices gives the app's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage on this phone");

        /// <summary>
        /// Only logs the URI; Android would start an activity to view it.
        /// </summary>
        public void OpenUriAction(Uri uri) => SystemServer.Log("system screen: browser " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            void Tick()
            {
                if (callback())
                    Looper.Main.PostDelayed(Tick, interval);
            }
            Looper.Main.PostDelayed(Tick, interval);
        }

        public void QuitApplication() => SystemServer.Finish(SystemServer.Activity);

        // What a native view measures: about 8 dp a character, one line.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var text = view switch { Label l => l.Text, Button b => b.Text, InputView i => i.Text, _ => null };
            double width = Math.Min(double.IsInfinity(widthConstraint) ? 360 : widthConstraint, 8 * (text?.Length ?? 0) + 24);
            return new SizeRequest(new Size(width, view is Label ? 20 : 44));
        }
    }

    sealed class MainTicker : Ticker
    {
        bool on;

        protected override void EnableTimer()
        {
            on = true;
            Looper.Main.PostDelayed(Tick, TimeSpan.FromMilliseconds(16));
        }

        protected override void DisableTimer() => on = false;

        void Tick()
        {
            if (!on)
                return;
            SendSignals();
            if (on)
                Looper.Main.PostDelayed(Tick, TimeSpan.FromMilliseconds(16));
        }
    }

    sealed class ResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            static Style S(double size) => new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
            return new ResourceDictionary
            {
                [Device.Styles.TitleStyleKey] = S(22),
                [Device.Styles.SubtitleStyleKey] = S(18),
                [Device.Styles.BodyStyleKey] = S(14),
                [Device.Styles.CaptionStyleKey] = S(12),
                [Device.Styles.ListItemTextStyleKey] = S(18),
                [Device.Styles.ListItemDetailTextStyleKey] = S(14)
            };
        }
    }

    /// <summary>
    /// Sizes and scale are fixed here, while the real DeviceInfo reads them from the display, and
    /// width and height swap on rotation.
    /// </summary>
    sealed class PhoneInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }
}
