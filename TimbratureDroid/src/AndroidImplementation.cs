/*
 * Provides the Android side of the shared app's platform services, registered with the
 * Xamarin.Forms dependency service. These cover web service calls, Wi-Fi identity, app version and
 * device id, a full-screen loading dialog, GPS status and local notifications. The loading dialog
 * keeps its native view and dialog in fields, so InitLoadingPage must run before HideLoadingPage;
 * ShowLoadingPage runs it lazily. The three-argument Show posts a notification at once with a
 * broadcast action button. The DateTime overload serializes the notification to XML and sets an
 * alarm. CreateIntent builds that alarm's broadcast intent, and Cancel matches it again through
 * the same per-id action string.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net.Wifi;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;

using System;
using Plugin.DeviceInfo;
using Android.Media;
using System.IO;
using System.Xml.Serialization;
using Android.Locations;
using System.Threading.Tasks;
using Timbrature.Models;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.Dependency(typeof(Timbrature.Droid.AndroidImplementation))]
namespace Timbrature.Droid
{
	/// <summary>
	/// One object implements five service interfaces; only the loading-dialog members keep state
	/// between calls.
	/// </summary>
	public class AndroidImplementation : INativeFunctions, ILoadingPageService, ILocSettings, INotificationService, IGeolocator
	{
		/// <summary>
		/// Native view rendered from the Forms loading page, kept so the dialog content is built
		/// once and reused on each show.
		/// </summary>
		private Android.Views.View _nativeView;
		private Android.App.Dialog _dialog;
		/// <summary>
		/// Set only after InitLoadingPage received a non-null page; ShowLoadingPage checks it to
		/// build a default page on first use.
		/// </summary>
		private bool _isInitialized;
		private string _packageName => Application.Context.PackageName;
		/// <summary>
		/// Looked up again from the system service on every access.
		/// </summary>
		private NotificationManager _manager => (NotificationManager)Application.Context.GetSystemService(Context.NotificationService);

		/// <summary>
		/// Calls the GetData operation with the method name and the JSON-serialized parameters, and
		/// returns the server's string. An empty url means the stored Settings.Url base is used;
		/// either way the service path is appended to it.
		/// </summary>
		public string CallWebService(string metodo, WsData parametri, string url = "")
		{
			PresenzeService.PresenzeService ws = new PresenzeService.PresenzeService();
			if (url != "")
			{
				ws.Url = url + "/PresenzeService.asmx";
			}
			else
			{
				ws.Url = Settings.Url + "/PresenzeService.asmx";
			}
			// Timeout in milliseconds: 20 seconds before the call fails into the catch below.
			ws.Timeout = 20000;
			string esito = "";
			try
			{
				esito = ws.GetData(metodo, Newtonsoft.Json.JsonConvert.SerializeObject(parametri));
			}
			catch (Exception e)
			{
				// Failures are not thrown: the caller gets a string starting with "ERR:" plus the
				// exception message, and must check that prefix to tell errors from data.
				esito = "ERR:Si è verificato un problema nella comunicazione con il server. Dettaglio: " + e.Message;
			}
			return esito;
		}

		public string CurrentSSID()
		{
			var manager = (WifiManager)Application.Context.GetSystemService(Context.WifiService);
			// Only a completed supplicant state counts as connected; while associating or
			// disconnected the method returns an empty string.
			if (manager.ConnectionInfo.SupplicantState == SupplicantState.Completed)
			{
				return manager.ConnectionInfo.SSID;
			}
			return "";
		}

		public string CurrentMACaddress()
		{
			var manager = (WifiManager)Application.Context.GetSystemService(Context.WifiService);
			if (manager.ConnectionInfo.SupplicantState == SupplicantState.Completed)
			{
				// BSSID identifies the access point the device is connected to, not this device's
				// own adapter.
				return manager.ConnectionInfo.BSSID;
			}
			return "";
		}

		/// <summary>
		/// Hosts a Forms page in a non-cancelable, untitled dialog that fills the window. The page
		/// is parented to the current MainPage and laid out to its size before the renderer is
		/// created, so it measures against the screen. A null page leaves the service
		/// uninitialized.
		/// </summary>
		public void InitLoadingPage(Xamarin.Forms.ContentPage loadingIndicatorPage)
		{
			if (loadingIndicatorPage != null)
			{
				loadingIndicatorPage.Parent = Xamarin.Forms.Application.Current.MainPage;
				loadingIndicatorPage.Layout(new Xamarin.Forms.Rectangle(
					0, 0,
					Xamarin.Forms.Application.Current.MainPage.Width,
					Xamarin.Forms.Application.Current.MainPage.Height));

				var nativeElement = loadingIndicatorPage.GetOrCreateRenderer();
				_nativeView = nativeElement.View;

				_dialog = new Android.App.Dialog(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity);

				_dialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
				_dialog.SetCancelable(false);
				_dialog.SetContentView(_nativeView);

				var window = _dialog.Window;
				window.SetLayout(Android.Views.ViewGroup.LayoutParams.MatchParent,
					Android.Views.ViewGroup.LayoutParams.MatchParent);
				// No dimming and a transparent background, so only the page's own content covers
				// the app underneath.
				window.ClearFlags(WindowManagerFlags.DimBehind);
				window.SetBackgroundDrawable(new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.Transparent));

				_isInitialized = true;
			}
		}

		public void ShowLoadingPage()
		{
			if (!_isInitialized)
			{
				this.InitLoadingPage(new LoadingIndicatorPage("Loading..."));
			}
			// Throws if initialization was skipped, which happens when InitLoadingPage was called
			// earlier with null.
			_dialog.Show();
		}

		/// <summary>
		/// Rotates the sender page's content a full turn from its current angle, linearly, in 16 ms
		/// steps over 800 ms; the finished callback returns true, so the rotation repeats.
		/// </summary>
		private void XamFormsPage_Appearing(object sender, EventArgs e)
		{
			Xamarin.Forms.Animation animation = new Xamarin.Forms.Animation(
			 // 'callback' is the method that is called for each animation step
			 (d) =>
			 {
				 ((Xamarin.Forms.ContentPage)sender).Content.Rotation = d;
				 return;
			 },
			 // 'start' is the angle at which the animation begins
			 ((Xamarin.Forms.ContentPage)sender).Content.Rotation,
			 // 'end' is the angle at which the animation ends
			 ((Xamarin.Forms.ContentPage)sender).Content.Rotation + 360,
			 Xamarin.Forms.Easing.Linear, null);

			// 'name' is the name of the animation
			// 'length' is the duration in ms (Take care to set a proper animation lenght for the FPS you want to achieve)
			animation.Commit(((Xamarin.Forms.ContentPage)sender).Content, "RotationLoopAnimation", 16, 800, null, null, () => true);
		}

		/// <summary>
		/// Hides without disposing, so the same dialog and view serve the next ShowLoadingPage;
		/// requires a prior initialization because _dialog is set only there.
		/// </summary>
		public void HideLoadingPage()
		{
			_dialog.Hide();
		}

		/// <summary>
		/// Returns the package version name, or an empty string if the lookup throws.
		/// </summary>
		public string getVersion()
		{
			try
			{
				PackageInfo packageInfo = Xamarin.Forms.Forms.Context.PackageManager.GetPackageInfo(Xamarin.Forms.Forms.Context.PackageName, 0);
				return packageInfo.VersionName;
			}
			catch (Exception)
			{
			}
			return "";
		}

		/// <summary>
		/// Reads the plugin's device id on a thread-pool thread.
		/// </summary>
		public async Task<string> getDeviceId()
		{
			return await Task.Run(() => CrossDeviceInfo.Current.Id);
		}

		public void OpenSettings()
		{
			Xamarin.Forms.Forms.Context.StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings));
		}

		//TalvoTro
		public static Intent GetLauncherActivity()
		{
			// Launch intent of this app's own package, used as the base for the notification's tap
			// target.
			var packageName = Application.Context.PackageName;
			return Application.Context.PackageManager.GetLaunchIntentForPackage(packageName);
		}

		/// <summary>
		/// Posts a notification immediately with one "TIMBRA" action. The action broadcasts to the
		/// alarm handler with action "timbra" and a "tipo" extra. The extra is "ingresso" when the
		/// body contains that word and "uscita" for any other text. Tapping the body relaunches the
		/// app in a cleared task; if the screen is off it is woken briefly.
		/// </summary>
		public void Show(string title, string body, int id = 0)
		{
			var intentAction = CreateIntent(id);
			intentAction.PutExtra("action", "timbra");
			if (body.Contains("ingresso"))
			{
				intentAction.PutExtra("tipo", "ingresso");
			}
			else
			{
				intentAction.PutExtra("tipo", "uscita");
			}

			var intentActionActivity = GetLauncherActivity();
			intentActionActivity.SetAction("com.dorvaro.TalvoTro.ACTION_SNOOZE");
			intentActionActivity.PutExtra("extra:notification_id", 0);


			// Request code 0 with UpdateCurrent: the intent's action carries the id, so each id
			// gets its own pending intent, and posting again for that id replaces its extras.
			var pendingTimbraturaIntent = PendingIntent.GetBroadcast(Application.Context, 0, intentAction,
					PendingIntentFlags.UpdateCurrent);

			var builder = new NotificationCompat.Builder(Application.Context);

			builder.SetContentTitle(title);
			builder.SetContentText(body);
			builder.SetAutoCancel(true);

			builder.AddAction(Resource.Drawable.logo_gol, "TIMBRA", pendingTimbraturaIntent);

			builder.SetVisibility(NotificationCompat.VisibilityPublic);
			builder.SetOngoing(false);
			var alarmSound = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
			builder.SetSound(alarmSound);
			// Waits 1000 ms, then vibrates for 1000 ms.
			builder.SetVibrate(new long[] { 1000, 1000 });
			builder.SetLights(Xamarin.Forms.Color.Red.ToAndroid(), 1, 1);
			// The maximum priority applies where channels don't exist.
			builder.SetPriority(NotificationCompat.PriorityMax);
			// Night mode picks a fixed pink accent; day and undefined modes use the app's primary
			// color resource.
			switch (Plugin.CurrentActivity.CrossCurrentActivity.Current.AppContext.Resources.Configuration.UiMode &
					UiMode.NightMask)
			{
				case UiMode.NightYes:
					builder.SetColor(Xamarin.Forms.Color.FromHex("FF4081").ToAndroid());
					break;
				case UiMode.NightNo:
					builder.SetColor(Android.Support.V4.Content.ContextCompat.GetColor(Application.Context, Resource.Color.primary));
					break;
				default:
					builder.SetColor(Android.Support.V4.Content.ContextCompat.GetColor(Application.Context, Resource.Color.primary));
					break;
			}

			builder.SetSmallIcon(Resource.Drawable.logo_gol);

			//Oreo notification channel
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
			{
				// Channel id derived from the package, e.g. "pkg.general". If a channel with this
				// id already exists, Android keeps its importance and other settings rather than
				// applying the ones set here.
				var channelId = $"{_packageName}.general";
				var channel = new NotificationChannel(channelId, "General", NotificationImportance.Max);
				channel.EnableLights(true);
				channel.LightColor = Xamarin.Forms.Color.Red.ToAndroid();
				channel.LockscreenVisibility = NotificationVisibility.Public;
				channel.EnableVibration(true);
				channel.EnableLights(true);

				_manager.CreateNotificationChannel(channel);
				builder.SetChannelId(channelId);
			}

			Intent resultIntent = GetLauncherActivity();
			// NewTask with ClearTask starts the launcher activity in a fresh task instead of
			// stacking it on an existing one.
			resultIntent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
			var stackBuilder = Android.Support.V4.App.TaskStackBuilder.Create(Application.Context);
			stackBuilder.AddNextIntent(resultIntent);
			var resultPendingIntent =
					stackBuilder.GetPendingIntent(0, (int)PendingIntentFlags.UpdateCurrent);
			builder.SetContentIntent(resultPendingIntent);

			// Notifying with an id already shown replaces that notification; id defaults to 0.
			_manager.Notify(id, builder.Build());

			PowerManager powerManager = (PowerManager)Application.Context.GetSystemService(Context.PowerService);
			bool isScreenOn = powerManager.IsInteractive; // check if screen is on
			if (!isScreenOn)
			{
				PowerManager.WakeLock wl = powerManager.NewWakeLock(WakeLockFlags.ScreenDim | WakeLockFlags.AcquireCausesWakeup, "myApp:notificationLock");
				// A wake lock acquired with a timeout releases itself after 3000 ms, so no
				// explicit Release is needed.
				wl.Acquire(3000);
			}
		}

		/// <summary>
		/// Schedules the notification as an alarm. TalvoTroAlarmHandler receives the XML-serialized
		/// notification and posts it later.
		/// </summary>
		public void Show(string title, string body, int id, DateTime notifyTime)
		{
			// Same per-id intent that Cancel builds, so Cancel(id) finds this alarm.
			var intent = CreateIntent(id);

			//Aggiunto per gestione notifiche
			TalvoTroNotification talvoTroNotification = new TalvoTroNotification();
			talvoTroNotification.Title = title;
			talvoTroNotification.Body = body;
			talvoTroNotification.Id = id;
			talvoTroNotification.NotifyTime = notifyTime;
			talvoTroNotification.IconId = Resource.Drawable.logo_gol;

			var serializedNotification = SerializeNotification(talvoTroNotification);

			intent.PutExtra("TalvoTroNotification", serializedNotification);
			intent.AddFlags(ActivityFlags.NewTask);


			intent.PutExtra("action", "fireNotification");
			// CancelCurrent drops any pending intent already set for this id, so rescheduling the
			// same id keeps only the newest payload.
			var sender = PendingIntent.GetBroadcast(Android.App.Application.Context, 0, intent, PendingIntentFlags.CancelCurrent);

			// The time goes through its string form and is parsed back as a DateTimeOffset at the
			// local offset, then turned into epoch milliseconds, the unit the alarm expects.
			var parsedNotifyTime = DateTimeOffset.Parse(notifyTime.ToString());
			long millisec = parsedNotifyTime.ToUnixTimeMilliseconds();

			AlarmManager alarmManager = GetAlarmManager();

			// API 23+ lets the alarm fire during Doze idle; API 21–22 use an exact alarm; older
			// versions use a plain Set.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
			{
				alarmManager.SetAndAllowWhileIdle(AlarmType.RtcWakeup, millisec, sender);
			}
			else if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
			{
				alarmManager.SetExact(AlarmType.RtcWakeup, millisec, sender);
			}
			else
			{
				alarmManager.Set(AlarmType.RtcWakeup, millisec, sender);
			}

			// Records the latest scheduled time and text in default shared preferences; each call
			// overwrites the previous values.
			ISharedPreferences sharedPreferences = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
			ISharedPreferencesEditor editor = sharedPreferences.Edit();
			editor.PutString("data_notifica", notifyTime.ToString());
			editor.PutString("testo_notifica", body);
			editor.Apply();
		}

		/// <summary>
		/// Removes both the pending alarm for this id and any posted notification with that id.
		/// </summary>
		public void Cancel(int id)
		{
			var intent = CreateIntent(id);
			var sender = PendingIntent.GetBroadcast(Android.App.Application.Context, 0, intent, PendingIntentFlags.CancelCurrent);

			AlarmManager alarmManager = GetAlarmManager();
			alarmManager.Cancel(sender);

			var manager = NotificationManagerCompat.From(Android.App.Application.Context);
			manager.Cancel(id);
		}

		/// <summary>
		/// Clears posted notifications only; alarms already set are left in place.
		/// </summary>
		public void CancelAll()
		{
			var manager = NotificationManagerCompat.From(Android.App.Application.Context);
			manager.CancelAll();
		}

		/// <summary>
		/// The action is "LocalNotifierIntent" plus the id, e.g. id 5 gives "LocalNotifierIntent5".
		/// Request codes here are always 0, so the action is what keeps pending intents for
		/// different ids apart.
		/// </summary>
		private Intent CreateIntent(int id)
		{
			return new Intent(Android.App.Application.Context, typeof(TalvoTroAlarmHandler))
						.SetAction("LocalNotifierIntent" + id);
		}

		private AlarmManager GetAlarmManager()
		{
			return Android.App.Application.Context.GetSystemService(Context.AlarmService) as AlarmManager;
		}

		private string SerializeNotification(TalvoTroNotification notification)
		{
			// Serializes using the runtime type of the object passed in.
			var xmlSerializer = new XmlSerializer(notification.GetType());

			using (var sw = new StringWriter())
			{
				xmlSerializer.Serialize(sw, notification);
				return sw.ToString();
			}
		}

		/// <summary>
		/// Converts local time to UTC, then subtracts the Unix epoch, expressed as seconds since
		/// DateTime.MinValue, and divides ticks down to milliseconds.
		/// </summary>
		private long NotifyTimeInMilliseconds(DateTime notifyTime)
		{
			DateTime origin = TimeZoneInfo.ConvertTimeToUtc(notifyTime);
			double unixTime = ((new DateTime(1970, 1, 1)) - DateTime.MinValue).TotalSeconds;
			long utcAlarmTimeInMillis = origin.AddSeconds(-unixTime).Ticks / TimeSpan.TicksPerMillisecond;
			return utcAlarmTimeInMillis;
		}

		/// <summary>
		/// Checks only the GPS provider; with only network location on, it returns false.
		/// </summary>
		public bool isGeolocationEnabled()
		{
			Android.Locations.LocationManager service = (LocationManager)Xamarin.Forms.Forms.Context.GetSystemService(Context.LocationService);
			if (service.IsProviderEnabled(LocationManager.GpsProvider))
			{
				return true;
			}
			return false;
		}
	}
}
