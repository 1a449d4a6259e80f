// Stand-in for the Android support library (Xamarin.Android.Support.Compat): NotificationCompat.Builder,
// NotificationManagerCompat, TaskStackBuilder and ContextCompat.GetColor (read from the app's Resources/values/colors.xml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;

namespace Android.Support.V4.App
{
    public static class NotificationCompat
    {
        public const int VisibilityPublic = 1;
        public const int PriorityMax = 2;

        public class Builder
        {
            readonly Notification n = new Notification();
            internal int Visibility, Priority, SmallIcon, Color;
            internal bool Ongoing;
            internal Android.Net.Uri Sound;
            internal long[] Vibrate;
            internal (int Argb, int On, int Off) Lights;

            public Builder(Context context)
            {
            }

            public Builder SetContentTitle(string title)
            {
                n.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                n.Text = text;
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                n.AutoCancel = autoCancel;
                return this;
            }

            /// <summary>
            /// The icon argument is dropped and only the title and pending intent are kept, unlike
            /// the support library, whose action also carries its icon.
            /// </summary>
            public Builder AddAction(int icon, string title, PendingIntent intent)
            {
                n.Actions.Add((title, intent));
                return this;
            }

            public Builder SetVisibility(int visibility)
            {
                Visibility = visibility;
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                Ongoing = ongoing;
                return this;
            }

            public Builder SetSound(Android.Net.Uri sound)
            {
                Sound = sound;
                return this;
            }

            public Builder SetVibrate(long[] pattern)
            {
                Vibrate = pattern;
                return this;
            }

            public Builder SetLights(int argb, int onMs, int offMs)
            {
                Lights = (argb, onMs, offMs);
                return this;
            }

            public Builder SetPriority(int priority)
            {
                Priority = priority;
                return this;
            }

            public Builder SetColor(int argb)
            {
                Color = argb;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                SmallIcon = icon;
                return this;
            }

            public Builder SetChannelId(string channelId)
            {
                n.ChannelId = channelId;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                n.ContentIntent = intent;
                return this;
            }

            /// <summary>
            /// Build hands back the same Notification object on each call. Visibility, priority,
            /// sound, vibration, lights, colour, small icon and ongoing stay on the builder and are
            /// not copied into it, unlike the support library, which builds a new Notification
            /// carrying them.
            /// </summary>
            public Notification Build() => n;
        }
    }

    public class NotificationManagerCompat
    {
        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();

        public void Cancel(int id) => SystemServer.CancelNotification(id);

        public void CancelAll()
        {
            foreach (var id in SystemServer.Notifications.Keys.ToList())
                SystemServer.CancelNotification(id);
        }
    }

    public class TaskStackBuilder
    {
        readonly List<Intent> intents = new List<Intent>();

        public static TaskStackBuilder Create(Context context) => new TaskStackBuilder();

        public TaskStackBuilder AddNextIntent(Intent intent)
        {
            intents.Add(intent);
            return this;
        }

        // The task's top activity is what the pending intent starts.
        public PendingIntent GetPendingIntent(int requestCode, int flags) =>
            SystemServer.GetPendingIntent("activity", requestCode, intents[intents.Count - 1], (PendingIntentFlags)flags);
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        // The id's name comes from the app's Resource.Color class, its value from Resources/values/colors.xml.
        public static int GetColor(Context context, int id)
        {
            var names = SystemServer.AppAssembly.GetTypes().Where(t => t.Name == "Color" && t.DeclaringType?.Name == "Resource")
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .Where(f => f.IsLiteral && (int)f.GetRawConstantValue() == id).Select(f => f.Name);
            var file = Path.Combine(SystemServer.AppDir, "Resources", "values", "colors.xml");
            // A missing colour throws InvalidOperationException carrying the not-found message,
            // unlike Android, which throws Resources.NotFoundException.
            var value = names.Select(n => XDocument.Load(file).Root.Elements("color").FirstOrDefault(e => (string)e.Attribute("name") == n)?.Value).FirstOrDefault(v => v != null)
                ?? throw new InvalidOperationException("Resources$NotFoundException: Resource ID #0x" + id.ToString("x"));
            var hex = value.Trim().TrimStart('#');
            uint argb = uint.Parse(hex, NumberStyles.HexNumber);
            return (int)(hex.Length <= 6 ? argb | 0xFF000000 : argb);
        }
    }
}
