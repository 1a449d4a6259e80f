/*
 * On device boot, reads a saved reminder time and text from the default shared preferences and, if
 * that time is still ahead, schedules the reminder again through AndroidImplementation.Show with
 * fixed id 101. If either preference is missing or empty, it does nothing.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Support.V4.App;

namespace Timbrature.Droid
{
  [BroadcastReceiver(Enabled = true)]
  [IntentFilter(new[] { "android.intent.action.BOOT_COMPLETED" })]
  public class BootUpReceiver : BroadcastReceiver
  {
    public override void OnReceive(Context context, Intent intent)
    {
      if (intent.Action == Android.Content.Intent.ActionBootCompleted)
      {

        // get prefs from shared prefs
        var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Application.Context);
        var data_notifica = prefs.GetString("data_notifica", string.Empty);
        var testo_notifica = prefs.GetString("testo_notifica", string.Empty);

        if( data_notifica.Length == 0 || testo_notifica.Length == 0) { return; }

        // The stored string is parsed as a date with offset, then turned into local time so it can
        // be compared with DateTime.Now.
        DateTimeOffset dt_notifica = DateTimeOffset.Parse(data_notifica);
        var notifytime = dt_notifica.LocalDateTime;

        // A reminder whose time passed while the device was off is dropped.
        if(notifytime > DateTime.Now)
        {
          AndroidImplementation an_impl = new AndroidImplementation();
          an_impl.Show("RICORDA DI TIMBRARE!", testo_notifica, 101, notifytime);
        }  



      }
    }
  }
}
