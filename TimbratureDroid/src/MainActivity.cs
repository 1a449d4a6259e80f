/*
 * Hosts the Xamarin.Forms app as the launcher activity, initializing maps, popups, Forms, the
 * current-activity plugin, Essentials and user dialogs before loading App. A new intent replaces
 * the stored Intent. After each resume, an "auto_timbratura" extra is consumed once to reset
 * navigation to a MainPage built from that number. Permission results and back presses are routed
 * through the plugins, and touch dispatch is wrapped in a catch.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Xamarin.Forms.Platform.Android;

using Rg.Plugins.Popup.Services;
using System;
using System.Net.Sockets;

using Android.Views;
using Xamarin.Forms;

namespace Timbrature.Droid
{
    /// <summary>
    /// Handles size and orientation changes itself, so rotating does not recreate the activity and
    /// rebuild the Forms app.
    /// </summary>
    [Activity(Label = "TalvoTro", Icon = "@mipmap/ic_launcher", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Replacing Intent lets OnPostResume read extras from an intent delivered while the
        /// activity already exists.
        /// </summary>
        protected override void OnNewIntent(Android.Content.Intent intent)
        {
            base.OnNewIntent(intent);
            // Store the intent.
            this.Intent = intent;
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Layout resources must be set before base.OnCreate, which inflates the tab bar and
            // toolbar.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(savedInstanceState);

            Xamarin.FormsMaps.Init(this, savedInstanceState);

            Rg.Plugins.Popup.Popup.Init(this, savedInstanceState);
			Forms.Init(this, savedInstanceState);
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Init(this, savedInstanceState);
			Xamarin.Essentials.Platform.Init(this, savedInstanceState);

			Plugin.CurrentActivity.CrossCurrentActivity.Current.Init(this, savedInstanceState);

			//Localnotifications.plugin
			Acr.UserDialogs.UserDialogs.Init(this);
			// Small icon used by the local notifications plugin.
			Plugin.LocalNotifications.LocalNotificationsImplementation.NotificationIconId = Resource.Drawable.logo_gol;

			LoadApplication(new App());
		}

		/// <summary>
		/// Forwards each permission result to both libraries before the base handling.
		/// </summary>
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
		{
			Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}

		protected override void OnPostResume()
		{
			base.OnPostResume();
			if (this.Intent.Extras != null)
			{
				string auto_timbratura = Intent.Extras.GetString("auto_timbratura", null);
				// Removed right after reading, so a later resume with the same Intent does not
				// repeat the navigation.
				Intent.RemoveExtra("auto_timbratura");
				if (!String.IsNullOrEmpty(auto_timbratura))
				{
					var currentPage = Xamarin.Forms.Application.Current.MainPage;
					var stack = currentPage.Navigation.NavigationStack;
					if (stack.Count > 0)
					{
						currentPage.Navigation.PopToRootAsync();
					}
					// The extra must be an integer string, e.g. "1" gives MainPage(1); Parse
					// throws on anything else.
					Xamarin.Forms.Application.Current.MainPage = new NavigationPage(new MainPage(Int32.Parse(auto_timbratura)));
				}
			}
		}

		public override void OnBackPressed()
		{
			// The popup plugin handles back first; the activity's own back handling runs only
			// through this callback.
			Rg.Plugins.Popup.Popup.SendBackPressed(() => { base.OnBackPressed(); });
		}

		public override bool DispatchTouchEvent(MotionEvent ev)
		{
			try
			{
				return base.DispatchTouchEvent(ev);
			}
			catch
			{
				// Any exception during touch dispatch is swallowed and reported as handled.
				return true;
			}
		}
	}
}
