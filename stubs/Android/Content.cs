// Stand-in for Android.Content, Android.Content.PM and Android.Content.Res (Mono.Android): Context, Intent,
// BroadcastReceiver, shared preferences (an XML file in the app's storage, as Android keeps them), the package manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Locations;
using Android.Net.Wifi;
using Android.OS;

namespace Android.Content
{
    public abstract class Context
    {
        public const string NotificationService = "notification";
        public const string AlarmService = "alarm";
        public const string PowerService = "power";
        public const string WifiService = "wifi";
        public const string LocationService = "location";

        public string PackageName => SystemServer.PackageName;

        public PackageManager PackageManager { get; } = new PackageManager();

        public Resources Resources { get; } = new Resources();

        public object GetSystemService(string name) => name switch
        {
            NotificationService => new NotificationManager(),
            AlarmService => new AlarmManager(),
            PowerService => new PowerManager(),
            WifiService => new WifiManager(),
            LocationService => new LocationManager(),
            _ => null
        };

        public void StartActivity(Intent intent)
        {
            if (!(this is Activity) && (intent.Flags & ActivityFlags.NewTask) == 0)
                throw new InvalidOperationException("AndroidRuntimeException: Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag.");
            SystemServer.StartActivity(intent);
        }
    }

    public class Intent
    {
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
        internal const string ActionMain = "android.intent.action.MAIN";

        internal Type Component;
        internal ActivityFlags Flags;
        internal Dictionary<string, object> Values = new Dictionary<string, object>();

        /// <summary>
        /// packageContext is ignored here; Android takes the component's package name from it,
        /// while this stub keeps only the type.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public Intent(string action)
        {
            Action = action;
        }

        internal Intent(Intent o)
        {
            Action = o.Action;
            Component = o.Component;
            Flags = o.Flags;
            Values = new Dictionary<string, object>(o.Values);
        }

        public string Action { get; set; }

        // Android hands out a copy of the extras, or null when there are none.
        public Bundle Extras => Values.Count == 0 ? null : new Bundle(Values);

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            Values[name] = value;
            return this;
        }

        public Intent PutExtra(string name, int value)
        {
            Values[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => Values.TryGetValue(name, out var v) ? v as string : null;

        public void RemoveExtra(string name) => Values.Remove(name);

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        /// <summary>
        /// Compares only the action and the component, whereas Android's filterEquals also compares
        /// data, type, package and categories.
        /// </summary>
        internal bool FilterEquals(Intent o) => Action == o.Action && Component == o.Component;

        public override string ToString() => string.Join(" ", new[] { Action, Component?.Name }.Where(t => t != null)
            .Concat(Values.Select(v => v.Key + "=" + (v.Value?.ToString().Length > 40 ? "..." : v.Value))));
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTask = 0x8000,
        NewTask = 0x10000000
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        void Apply();
    }

    // <map><string name="k">v</string></map> in DATA/shared_prefs/PACKAGE_preferences.xml, as Android stores them.
    sealed class SharedPreferences : ISharedPreferences
    {
        readonly string file;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal SharedPreferences(string file)
        {
            this.file = file;
            // Only <string> entries are read here. Values that Android stores as int, boolean,
            // long, float or string sets are dropped, and they are gone from the file after the
            // next Apply, which rewrites the whole map.
            if (File.Exists(file))
                foreach (var e in XDocument.Load(file).Root.Elements("string"))
                    values[(string)e.Attribute("name")] = e.Value;
        }

        public string GetString(string key, string defValue)
        {
            lock (values)
                return values.TryGetValue(key, out var v) ? v : defValue;
        }

        public ISharedPreferencesEditor Edit() => new Editor(this);

        sealed class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, string> changes = new Dictionary<string, string>();

            internal Editor(SharedPreferences prefs)
            {
                this.prefs = prefs;
            }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                changes[key] = value;
                return this;
            }

            public void Apply()
            {
                // Android's apply updates memory at once and writes the file in the background.
                // This stub writes the file synchronously before returning.
                lock (prefs.values)
                {
                    foreach (var c in changes)
                        prefs.values[c.Key] = c.Value;
                    Directory.CreateDirectory(Path.GetDirectoryName(prefs.file));
                    new XElement("map", prefs.values.Select(v => new XElement("string", new XAttribute("name", v.Key), v.Value))).Save(prefs.file);
                }
            }
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public class PackageInfo
    {
        public string VersionName { get; internal set; }
    }

    public class PackageManager
    {
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            // A missing package throws InvalidOperationException here instead of
            // PackageManager.NameNotFoundException, and flags is ignored.
            if (packageName != SystemServer.PackageName)
                throw new InvalidOperationException("NameNotFoundException: " + packageName);
            return new PackageInfo { VersionName = SystemServer.VersionName };
        }

        public Intent GetLaunchIntentForPackage(string packageName) => packageName == SystemServer.PackageName ? SystemServer.LaunchIntent() : null;
    }
}

namespace Android.Content.Res
{
    [Flags]
    public enum UiMode
    {
        TypeNormal = 0x1,
        NightNo = 0x10,
        NightYes = 0x20,
        NightMask = 0x30
    }

    public class Configuration
    {
        // The phone runs in day mode.
        public UiMode UiMode { get; } = UiMode.TypeNormal | UiMode.NightNo;
    }

    public class Resources
    {
        public Configuration Configuration { get; } = new Configuration();
    }
}
