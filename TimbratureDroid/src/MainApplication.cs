/*
 * Keeps the current-activity plugin pointed at the latest activity. It registers itself for
 * lifecycle callbacks at creation and updates the plugin whenever an activity is created, started
 * or resumed; the other callbacks do nothing.
 */
using Android.App;
using Android.OS;
using Android.Runtime;

namespace Timbrature.Droid
{
    //You can specify additional application information in this attribute
    [Application(Debuggable =false)]
    public class MainApplication : Application, Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// Xamarin.Android needs this JNI handle constructor to create the managed peer of an
        /// Application subclass.
        /// </summary>
        public MainApplication(System.IntPtr handle, JniHandleOwnership transer)
          :base(handle, transer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();

			RegisterActivityLifecycleCallbacks(this);
        }

        /// <summary>
        /// Android does not call OnTerminate on production devices, so this unregistration runs
        /// only in emulated environments.
        /// </summary>
        public override void OnTerminate()
        {
            base.OnTerminate();
            UnregisterActivityLifecycleCallbacks(this);
        }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        /// <summary>
        /// Resuming sets the activity again, so the plugin follows whichever activity came to the
        /// foreground last.
        /// </summary>
        public void OnActivityResumed(Activity activity)
		{
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityStopped(Activity activity)
        {
        }
    }
}
