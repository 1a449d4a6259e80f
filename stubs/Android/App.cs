// Stand-in for Android.App (Mono.Android): the attributes the Xamarin build turns into the manifest, Application,
// Activity, Dialog, notifications, PendingIntent and AlarmManager, as 002 calls them. The system's side of them
// (process, activities, alarms, notifications) is SystemServer.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public bool Debuggable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public string Label { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }

    public class Application : Context
    {
        static Application current;
        readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        // Android creates the class through this constructor when the process starts.
        public Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
            current = this;
        }

        public static Context Context => current;

        public virtual void OnCreate()
        {
        }

        public virtual void OnTerminate()
        {
        }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Add(callback);

        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Remove(callback);

        internal void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            foreach (var c in callbacks.ToArray())
                call(c);
        }

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }
    }

    public class Activity : Context
    {
        internal bool Resumed, Finished;

        public Intent Intent { get; set; }

        internal Application App => (Application)Application.Context;

        // The base methods report to the callbacks registered with the application, as Android's do.
        protected internal virtual void OnCreate(Bundle savedInstanceState) => App.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));

        protected internal virtual void OnNewIntent(Intent intent)
        {
        }

        protected internal virtual void OnPostResume()
        {
        }

        internal void PerformStart() => App.Dispatch(c => c.OnActivityStarted(this));

        internal virtual void PerformResume()
        {
            Resumed = true;
            App.Dispatch(c => c.OnActivityResumed(this));
        }

        internal void PerformPause()
        {
            Resumed = false;
            App.Dispatch(c => c.OnActivityPaused(this));
        }

        internal virtual void PerformDestroy()
        {
            if (Resumed)
                PerformPause();
            App.Dispatch(c => c.OnActivityStopped(this));
            Finished = true;
            App.Dispatch(c => c.OnActivityDestroyed(this));
        }

        // Called after OnPostResume, when the window is on screen.
        internal virtual void WindowShown()
        {
        }

        public virtual void OnBackPressed() => SystemServer.Finish(this);

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        // The touch reaches the window; the click it makes is posted to the main thread, as View.performClick is.
        public virtual bool DispatchTouchEvent(MotionEvent ev)
        {
            // Always returns true and turns the touch straight into its click; Android's
            // dispatchTouchEvent passes the event through the window's views and returns whether
            // one of them or onTouchEvent consumed it.
            Looper.Main.Post(ev.Click);
            return true;
        }
    }

    public class Dialog
    {
        readonly Context context;
        internal View Content;
        internal bool Cancelable = true;
        internal int Features;

        public Dialog(Context context)
        {
            this.context = context;
        }

        public Window Window { get; } = new Window();

        public bool RequestWindowFeature(int featureId)
        {
            // Always succeeds, even after SetContentView; Android's requestWindowFeature reports
            // whether the feature is supported and throws once content has been added.
            Features |= 1 << featureId;
            return true;
        }

        public void SetCancelable(bool flag) => Cancelable = flag;

        public void SetContentView(View view) => Content = view;

        public void Show()
        {
            // Throws InvalidOperationException for a finished activity, where Android throws
            // WindowManager.BadTokenException.
            if (context is Activity a && a.Finished)
                throw new InvalidOperationException("WindowManager$BadTokenException: Unable to add window -- token is not valid; is your activity running?");
            SystemServer.ShowDialog(this, context as Activity);
        }

        public void Hide() => SystemServer.HideDialog(this);
    }

    public class Notification
    {
        internal string Title, Text, ChannelId;
        internal bool AutoCancel;
        internal PendingIntent ContentIntent;
        internal readonly List<(string Title, PendingIntent Intent)> Actions = new List<(string, PendingIntent)>();
    }

    public class NotificationManager
    {
        public void Notify(int id, Notification notification) => SystemServer.Notify(id, notification);

        public void CreateNotificationChannel(NotificationChannel channel) => SystemServer.Channels.Add(channel.Id);
    }

    public class NotificationChannel
    {
        internal readonly string Id, Name;
        internal readonly NotificationImportance Importance;
        internal bool Lights, Vibration;

        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public int LightColor { get; set; }
        public NotificationVisibility LockscreenVisibility { get; set; }

        public void EnableLights(bool lights) => Lights = lights;

        public void EnableVibration(bool vibration) => Vibration = vibration;
    }

    public enum NotificationImportance
    {
        Max = 5
    }

    public enum NotificationVisibility
    {
        Public = 1
    }

    // A token the system keeps: equal when kind, request code and the intent's action and target class are.
    public sealed class PendingIntent
    {
        internal int Id;
        internal string Kind;
        internal int Code;
        internal Intent Intent;
        internal bool Canceled;

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            SystemServer.GetPendingIntent("broadcast", requestCode, intent, flags);

        internal bool SameAs(PendingIntent o) => Kind == o.Kind && Code == o.Code && Intent.FilterEquals(o.Intent);
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x8000000,
        CancelCurrent = 0x10000000
    }

    public class AlarmManager
    {
        /// <summary>
        /// All three setters schedule alike here; on Android, Set is inexact and may be deferred or
        /// batched, SetExact fires at the given time, and SetAndAllowWhileIdle may also fire in
        /// Doze, still inexactly.
        /// </summary>
        public void SetAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) => SystemServer.SetAlarm(type, triggerAtMillis, operation);

        public void SetExact(AlarmType type, long triggerAtMillis, PendingIntent operation) => SystemServer.SetAlarm(type, triggerAtMillis, operation);

        public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation) => SystemServer.SetAlarm(type, triggerAtMillis, operation);

        public void Cancel(PendingIntent operation) => SystemServer.Alarms.RemoveAll(a => a.Operation.SameAs(operation));
    }

    public enum AlarmType
    {
        RtcWakeup = 0
    }
}
