/*
 * Handles alarm broadcasts in two ways. If the "action" extra is "timbra", it opens MainActivity
 * with an "auto_timbratura" extra: "1" when "tipo" is "ingresso", "2" for any other type.
 * Otherwise the intent carries an XML-serialized TalvoTroNotification, which is deserialized and
 * shown through AndroidImplementation.Show.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Android.App;
using Android.Content;

namespace Timbrature.Droid
{
  [BroadcastReceiver(Enabled = true, Label = "TalvoTro Notifications Broadcast Receiver")]
  public class TalvoTroAlarmHandler : BroadcastReceiver
  {
    public const string LocalNotificationKey = "TalvoTroNotification";

    private string _packageName
    {
      get { return global::Android.App.Application.Context.PackageName; }
    }

    private NotificationManager _manager
    {
      get { return (NotificationManager)global::Android.App.Application.Context.GetSystemService(Context.NotificationService); }
    }

    public override void OnReceive(Context context, Intent intent)
    {
      string action = intent.GetStringExtra("action");

      if(action.Equals("timbra") == true)
      {
        Intent newIntent = new Intent(context, typeof(MainActivity));
        // Starting an activity from a receiver's context, which is not an activity, requires the
        // NewTask flag.
        newIntent.AddFlags(ActivityFlags.NewTask);

        var tipo = intent.GetStringExtra("tipo");
        if(tipo.Equals("ingresso") == true)
        {
          newIntent.PutExtra("auto_timbratura", "1");
        }else
        {
          newIntent.PutExtra("auto_timbratura", "2");
        }

        context.StartActivity(newIntent);
        return;
      }

      string notificationString = intent.GetStringExtra(LocalNotificationKey);
      TalvoTroNotification notification = DeserializeNotification(notificationString);

      // Only Title, Body and Id are passed on; IconId and NotifyTime are not used here.
      AndroidImplementation an_impl = new AndroidImplementation();
      an_impl.Show(notification.Title, notification.Body, notification.Id);
    }


    private TalvoTroNotification DeserializeNotification(string notificationString)
    {
      XmlSerializer xmlSerializer = new XmlSerializer(typeof(TalvoTroNotification));
      // With DTD processing prohibited and no resolver, the reader rejects DOCTYPE declarations
      // and fetches no external resources.
      var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
      using (StringReader stringReader = new StringReader(notificationString))
      using (XmlReader xmlReader = XmlReader.Create(stringReader, settings))
      {
        return (TalvoTroNotification)xmlSerializer.Deserialize(xmlReader);
      }
    }

    public static Intent GetLauncherActivity()
    {
      string packageName = Application.Context.PackageName;
      return Application.Context.PackageManager.GetLaunchIntentForPackage(packageName);
    }
  }

  /// <summary>
  /// XmlSerializer needs this public parameterless constructor and the public settable properties.
  /// </summary>
  public class TalvoTroNotification
  {
    public TalvoTroNotification()
    {
    }

    public string Title { get; set; }
    public string Body { get; set; }
    public int Id { get; set; }
    public int IconId { get; set; }
    public DateTime NotifyTime { get; set; }
  }
}
