// Stand-in for the Android-side parts of the plugins 002 initialises: Xamarin.FormsMaps.Init, Xamarin.Essentials.Platform,
// Rg.Plugins.Popup.Popup (Init registers the platform that shows popups; SendBackPressed), Plugin.CurrentActivity,
// Acr.UserDialogs.UserDialogs.Init, Plugin.LocalNotifications' icon id and Plugin.Permissions' result hook.
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Application = Android.App.Application;

namespace Xamarin
{
    public static class FormsMaps
    {
        internal static bool IsInitialized;

        // The phone's screen printer draws the maps; there is no map SDK to start.
        public static void Init(Activity activity, Bundle bundle) => IsInitialized = true;
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        internal static Activity Activity;

        public static void Init(Activity activity, Bundle bundle) => Activity = activity;

        // The Forms-side stand-ins answer permission requests from the phone's state; no request waits here.
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        public static void Init(Context context, Bundle bundle) => DependencyService.Register<IPopupPlatform, PopupPlatform>();

        // Back closes the top popup (unless it handles back itself); with none open the handler runs.
        public static bool SendBackPressed(Action backPressedHandler = null)
        {
            var stack = PopupNavigation.Instance.PopupStack;
            if (stack.Count > 0)
            {
                if (!stack[stack.Count - 1].SendBackButtonPressed())
                    PopupNavigation.Instance.PopAsync();
                return true;
            }
            backPressedHandler?.Invoke();
            return false;
        }
    }

    sealed class PopupPlatform : IPopupPlatform
    {
        public Task AddAsync(PopupPage page)
        {
            Xamarin.Forms.Platform.Android.Platform.AddPopup(page);
            return Task.CompletedTask;
        }

        public Task RemoveAsync(PopupPage page)
        {
            Xamarin.Forms.Platform.Android.Platform.RemovePopup(page);
            return Task.CompletedTask;
        }
    }
}

namespace Plugin.CurrentActivity
{
    public sealed class CrossCurrentActivity
    {
        bool tracking;

        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();

        public Activity Activity { get; set; }

        public Context AppContext => Application.Context;

        // Like the plugin, follows the activities through the application's lifecycle callbacks.
        public void Init(Activity activity, Bundle bundle)
        {
            Activity = activity;
            if (!tracking)
                ((Application)Application.Context).RegisterActivityLifecycleCallbacks(new Tracker(this));
            tracking = true;
        }

        sealed class Tracker : Application.IActivityLifecycleCallbacks
        {
            readonly CrossCurrentActivity owner;

            internal Tracker(CrossCurrentActivity owner)
            {
                this.owner = owner;
            }

            public void OnActivityCreated(Activity activity, Bundle savedInstanceState) => owner.Activity = activity;

            public void OnActivityDestroyed(Activity activity)
            {
                if (owner.Activity == activity)
                    owner.Activity = null;
            }

            public void OnActivityPaused(Activity activity)
            {
            }

            public void OnActivityResumed(Activity activity) => owner.Activity = activity;

            public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
            {
            }

            public void OnActivityStarted(Activity activity) => owner.Activity = activity;

            public void OnActivityStopped(Activity activity)
            {
            }
        }
    }
}

namespace Acr.UserDialogs
{
    public static class UserDialogs
    {
        internal static Func<Activity> TopActivity;

        public static void Init(Activity activity) => TopActivity = () => activity;
    }
}

namespace Plugin.LocalNotifications
{
    public class LocalNotificationsImplementation
    {
        public static int NotificationIconId { get; set; }
    }
}

namespace Plugin.Permissions
{
    public class PermissionsImplementation
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        // As Xamarin.Essentials.Platform: requests are answered from the phone's state, none waits for a result.
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}
