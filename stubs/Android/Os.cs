// Stand-in for the small parts of Mono.Android 002 calls: Android.OS (Bundle, Build, PowerManager, and the main
// thread's Looper as a SynchronizationContext), Android.Net(.Wifi), Android.Locations, Android.Media, Android.Preferences,
// Android.Provider, Android.Runtime, Android.Views, Android.Graphics(.Drawables) and Android.Widget.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.App;
using Android.Content;
using Plugins;

namespace Android.OS
{
    public class Bundle
    {
        readonly Dictionary<string, object> values;

        internal Bundle(Dictionary<string, object> values)
        {
            this.values = new Dictionary<string, object>(values);
        }

        public string GetString(string key, string defaultValue) => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)PhoneState.SdkInt;
        }
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23,
        O = 26
    }

    [Flags]
    public enum WakeLockFlags
    {
        ScreenDim = 0x6,
        AcquireCausesWakeup = 0x10000000
    }

    public class PowerManager
    {
        // The phone's screen is on while it runs commands.
        public bool IsInteractive => true;

        /// <summary>
        /// levelAndFlags is ignored. Android uses it to choose the lock's level and whether
        /// acquiring the lock wakes the screen.
        /// </summary>
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock(tag);

        public class WakeLock
        {
            internal readonly string Tag;
            internal DateTime Until;

            internal WakeLock(string tag)
            {
                Tag = tag;
            }

            /// <summary>
            /// Only records the expiry in Until. Nothing here turns the screen on, and unlike
            /// Android's WakeLock there is no Release.
            /// </summary>
            public void Acquire(long timeout) => Until = DateTime.Now.AddMilliseconds(timeout);
        }
    }

    // The main thread: one thread running a message queue, Forms' main thread and the app's SynchronizationContext.
    // It counts async operations (async void methods) so the phone can tell when the app is idle.
    sealed class Looper : SynchronizationContext
    {
        readonly object gate = new object();
        readonly Queue<(Action Run, bool Counted)> queue = new Queue<(Action, bool)>();
        readonly List<(DateTime Due, Action Run)> delayed = new List<(DateTime, Action)>();
        readonly Thread thread;
        int ops, busy;
        bool quit;

        internal static Looper Main { get; private set; }

        internal Action<Exception> Crashed;

        Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        internal static void Prepare() => Main = new Looper();

        internal bool IsMainThread => Thread.CurrentThread == thread;

        // No queued work, nothing running and no async operation pending (timers don't count).
        internal bool Quiet
        {
            get
            {
                lock (gate)
                    return quit || (busy == 0 && queue.Count == 0);
            }
        }

        internal int Operations => Volatile.Read(ref ops);

        internal bool Stopped => quit;

        internal void Post(Action run) => Enqueue(run, true);

        void Enqueue(Action run, bool counted)
        {
            lock (gate)
            {
                if (quit)
                    return;
                queue.Enqueue((run, counted));
                Monitor.PulseAll(gate);
            }
        }

        internal void PostDelayed(Action run, TimeSpan delay)
        {
            lock (gate)
            {
                delayed.Add((DateTime.UtcNow + delay, run));
                Monitor.PulseAll(gate);
            }
        }

        // Runs the action on the main thread and waits until it has run (or the looper stopped).
        internal void Run(Action action)
        {
            if (IsMainThread)
            {
                action();
                return;
            }
            using var done = new ManualResetEventSlim();
            Post(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    done.Set();
                }
            });
            while (!done.Wait(50) && !quit)
            {
            }
        }

        internal void Quit()
        {
            lock (gate)
            {
                quit = true;
                queue.Clear();
                delayed.Clear();
                Monitor.PulseAll(gate);
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));

        public override SynchronizationContext CreateCopy() => this;

        public override void OperationStarted() => Interlocked.Increment(ref ops);

        public override void OperationCompleted() => Interlocked.Decrement(ref ops);

        void Loop()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                (Action Run, bool Counted) next;
                lock (gate)
                {
                    while (true)
                    {
                        if (quit)
                            return;
                        var now = DateTime.UtcNow;
                        var wait = Timeout.InfiniteTimeSpan;
                        for (int i = 0; i < delayed.Count; i++)
                        {
                            if (delayed[i].Due <= now)
                            {
                                queue.Enqueue((delayed[i].Run, false));
                                delayed.RemoveAt(i--);
                            }
                            else if (wait == Timeout.InfiniteTimeSpan || delayed[i].Due - now < wait)
                                wait = delayed[i].Due - now;
                        }
                        if (queue.Count > 0)
                        {
                            next = queue.Dequeue();
                            if (next.Counted)
                                busy++;
                            break;
                        }
                        Monitor.Wait(gate, wait);
                    }
                }
                try
                {
                    next.Run();
                }
                catch (Exception e)
                {
                    // An exception that reaches the main thread's loop ends the process, as on Android.
                    Crashed?.Invoke(e);
                }
                finally
                {
                    if (next.Counted)
                        lock (gate)
                            busy--;
                }
            }
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        internal static Uri Parse(string text) => new Uri(text);

        public override string ToString() => text;
    }
}

namespace Android.Net.Wifi
{
    public enum SupplicantState
    {
        Disconnected,
        Completed
    }

    public class WifiInfo
    {
        internal WifiInfo()
        {
        }

        public SupplicantState SupplicantState { get; } = PhoneState.WifiSsid != null ? SupplicantState.Completed : SupplicantState.Disconnected;
        public string SSID { get; } = PhoneState.WifiSsid ?? "<unknown ssid>";
        public string BSSID { get; } = PhoneState.WifiSsid != null ? PhoneState.WifiBssid : null;
    }

    public class WifiManager
    {
        public WifiInfo ConnectionInfo => new WifiInfo();
    }
}

namespace Android.Locations
{
    public class LocationManager
    {
        public const string GpsProvider = "gps";

        // The phone has one location switch for every provider.
        public bool IsProviderEnabled(string provider) => PhoneState.LocationOn;
    }
}

namespace Android.Media
{
    public enum RingtoneType
    {
        Notification = 2
    }

    public static class RingtoneManager
    {
        /// <summary>
        /// Every type other than Notification maps to the ringtone setting here, whereas Android
        /// gives the alarm sound URI for the alarm type.
        /// </summary>
        public static Android.Net.Uri GetDefaultUri(RingtoneType type) =>
            Android.Net.Uri.Parse(type == RingtoneType.Notification ? "content://settings/system/notification_sound" : "content://settings/system/ringtone");
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        static ISharedPreferences prefs;

        public static ISharedPreferences GetDefaultSharedPreferences(Context context) =>
            prefs ??= new SharedPreferences(Path.Combine(PhoneState.DataDir, "shared_prefs", context.PackageName + "_preferences.xml"));
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public enum JniHandleOwnership
    {
        DoNotTransfer = 0
    }
}

namespace Android.Views
{
    // A native view: here the Forms element a renderer shows.
    public class View
    {
        internal readonly Context Context;
        internal readonly Xamarin.Forms.VisualElement Element;

        internal View(Context context, Xamarin.Forms.VisualElement element)
        {
            Context = context;
            Element = element;
        }
    }

    public class ViewGroup : View
    {
        ViewGroup() : base(null, null)
        {
        }

        public class LayoutParams
        {
            public const int MatchParent = -1;
        }
    }

    /// <summary>
    /// Only records the size, flags and background; no window is drawn from them.
    /// </summary>
    public class Window
    {
        internal int Width, Height;
        internal WindowManagerFlags Flags = WindowManagerFlags.DimBehind;
        internal Android.Graphics.Drawables.Drawable Background;

        public void SetLayout(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;

        public void SetBackgroundDrawable(Android.Graphics.Drawables.Drawable drawable) => Background = drawable;
    }

    public enum WindowFeatures
    {
        NoTitle = 1
    }

    [Flags]
    public enum WindowManagerFlags
    {
        DimBehind = 0x2
    }

    // A touch the phone delivers to the activity; Click is what the touched view does with it.
    public class MotionEvent
    {
        internal readonly Action Click;

        internal MotionEvent(Action click)
        {
            Click = click;
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public static Color Transparent => new Color(0);

        public static implicit operator int(Color c) => c.argb;
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable
    {
    }

    public class ColorDrawable : Drawable
    {
        internal readonly Color Color;

        public ColorDrawable(Color color)
        {
            Color = color;
        }
    }
}

namespace Android.Widget
{
    // 002 imports Android.Widget but uses nothing from it.
    internal static class Unused
    {
    }
}
