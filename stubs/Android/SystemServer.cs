// Stand-in for Android's system side (no app-facing API; the phone in stubs/Phone drives it): the installed package read
// from its manifest and class attributes, the app's process and activity lifecycle, intents and pending intents,
// broadcasts, the alarm and notification services, dialogs on screen and the event log the phone prints.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Plugins;

namespace Android.App
{
    static class SystemServer
    {
        internal sealed class Alarm
        {
            internal AlarmType Type;
            internal long At;
            internal PendingIntent Operation;
        }

        static readonly List<string> log = new List<string>();
        static int lastIntentId;
        internal static Assembly AppAssembly;
        internal static string AppDir, PackageName, VersionName;
        internal static List<string> Permissions;
        internal static Type ApplicationType, LauncherType;
        internal static List<Type> Receivers;
        internal static Application Process;               // the app's process (its Application) while it runs
        internal static Activity Activity;                 // the app's activity, resumed or behind a system screen
        internal static string SystemScreen;               // a system screen the app opened, shown until back
        internal static bool Died;                          // the process ended (crash or boot): the phone starts a new one
        internal static readonly List<(Dialog Dialog, Activity Owner)> Dialogs = new List<(Dialog, Activity)>();
        internal static readonly List<Alarm> Alarms = new List<Alarm>();
        internal static readonly SortedDictionary<int, Notification> Notifications = new SortedDictionary<int, Notification>();
        internal static readonly HashSet<string> Channels = new HashSet<string>();
        internal static readonly List<PendingIntent> Intents = new List<PendingIntent>();

        internal static void Log(string line)
        {
            lock (log)
                log.Add(line);
        }

        internal static string TakeLog()
        {
            lock (log)
            {
                var text = string.Concat(log.Select(l => l + "\n"));
                log.Clear();
                return text;
            }
        }

        internal static void Install(Assembly app)
        {
            AppAssembly = app;
            AppDir = Path.GetDirectoryName(app.Location);
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var manifest = XDocument.Load(Path.Combine(AppDir, "Properties", "AndroidManifest.xml")).Root;
            PackageName = (string)manifest.Attribute("package");
            VersionName = (string)manifest.Attribute(android + "versionName");
            Permissions = manifest.Elements("uses-permission").Select(e => (string)e.Attribute(android + "name")).ToList();
            var types = app.GetTypes();
            ApplicationType = types.FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null) ?? typeof(Application);
            LauncherType = types.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Receivers = types.Where(t => t.GetCustomAttribute<BroadcastReceiverAttribute>() != null).ToList();
            Looper.Prepare();
            Looper.Main.Crashed = e =>
            {
                Log("FATAL EXCEPTION: main\nProcess: " + PackageName + "\n" + e + "\n" + PackageName + " has stopped");
                Died = true;
                Looper.Main.Quit();
            };
        }

        internal static void StartProcess()
        {
            if (Process != null)
                return;
            Log("process started: " + PackageName);
            Process = (Application)Activator.CreateInstance(ApplicationType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            Process.OnCreate();
        }

        internal static Intent LaunchIntent() =>
            new Intent(Intent.ActionMain) { Component = LauncherType }.AddFlags(ActivityFlags.NewTask);

        // The app's icon: brings its activity back, or starts it.
        internal static void Launch()
        {
            if (Activity != null && SystemScreen == null && Activity.Resumed)
            {
                Log("app already on screen");
                return;
            }
            if (Activity != null)
            {
                CloseSystemScreen();
                return;
            }
            StartActivity(LaunchIntent());
        }

        internal static void StartActivity(Intent intent)
        {
            // Only the location settings action opens a system screen. Any other intent must name
            // an Activity class of the app in Component, or it throws. Android, by contrast, also
            // resolves intents without a component through other apps' intent filters.
            if (intent.Action == Android.Provider.Settings.ActionLocationSourceSettings)
            {
                if (Activity?.Resumed == true)
                    Activity.PerformPause();
                SystemScreen = "Location settings";
                Log("system screen: " + SystemScreen);
                return;
            }
            var type = intent.Component;
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
                throw new InvalidOperationException("ActivityNotFoundException: No Activity found to handle Intent { " + intent + " }");
            StartProcess();
            if (SystemScreen != null)
            {
                SystemScreen = null;
                Log("system screen closed");
            }
            if (Activity != null && (intent.Flags & ActivityFlags.ClearTask) != 0)
                Destroy(Activity);
            // The app holds a single activity and no back stack. A start of the same class reuses
            // it through OnNewIntent whatever its launch mode, and a start of another class
            // destroys the current one first. Android instead keeps earlier activities on a back
            // stack, so finishing one there returns to the one below rather than to the home
            // screen.
            if (Activity != null && Activity.GetType() == type)
            {
                if (Activity.Resumed)
                    Activity.PerformPause();
                Log("new intent: " + intent);
                Activity.OnNewIntent(intent);
                Resume(Activity);
                return;
            }
            if (Activity != null)
                Destroy(Activity);
            var a = (Activity)Activator.CreateInstance(type);
            a.Intent = intent;
            Activity = a;
            Log("activity created: " + intent);
            a.OnCreate(null);
            a.PerformStart();
            Resume(a);
        }

        static void Resume(Activity a)
        {
            a.PerformResume();
            a.OnPostResume();
            a.WindowShown();
        }

        static void CloseSystemScreen()
        {
            if (SystemScreen != null)
            {
                SystemScreen = null;
                Log("system screen closed");
            }
            if (Activity != null && !Activity.Resumed)
                Resume(Activity);
        }

        internal static void Finish(Activity a)
        {
            Destroy(a);
            Log("activity finished: home screen");
        }

        static void Destroy(Activity a)
        {
            a.PerformDestroy();
            Dialogs.RemoveAll(d => d.Owner == a);
            if (Activity == a)
                Activity = null;
        }

        // Android's back key: the system screen, then a cancelable dialog or alert, then the activity.
        internal static void Back()
        {
            if (SystemScreen != null)
            {
                CloseSystemScreen();
                return;
            }
            if (Activity == null)
            {
                Log("home screen: nothing to go back from");
                return;
            }
            if (Dialogs.Count > 0)
            {
                var d = Dialogs[Dialogs.Count - 1].Dialog;
                if (d.Cancelable)
                    HideDialog(d);
                return;
            }
            if (Xamarin.Forms.Platform.Android.Platform.CancelAlert())
                return;
            Activity.OnBackPressed();
        }

        internal static void ShowDialog(Dialog d, Activity owner)
        {
            if (Dialogs.Any(x => x.Dialog == d))
                return;
            Dialogs.Add((d, owner));
            Log("dialog shown: " + Xamarin.Forms.Platform.Android.Platform.Text(d.Content?.Element));
        }

        internal static void HideDialog(Dialog d)
        {
            if (Dialogs.RemoveAll(x => x.Dialog == d) > 0)
                Log("dialog hidden");
        }

        internal static void Broadcast(Intent intent)
        {
            var targets = intent.Component != null ? new List<Type> { intent.Component }
                : Receivers.Where(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action))).ToList();
            if (intent.Action == Intent.ActionBootCompleted && !Permissions.Contains("android.permission.RECEIVE_BOOT_COMPLETED"))
                targets.Clear();
            foreach (var t in targets)
            {
                StartProcess();
                Log("broadcast " + intent + (intent.Component == null ? " to " + t.Name : ""));
                ((BroadcastReceiver)Activator.CreateInstance(t)).OnReceive(Process, new Intent(intent));
            }
        }

        internal static PendingIntent GetPendingIntent(string kind, int code, Intent intent, PendingIntentFlags flags)
        {
            var probe = new PendingIntent { Kind = kind, Code = code, Intent = new Intent(intent) };
            var existing = Intents.FirstOrDefault(p => p.SameAs(probe));
            if (existing != null)
            {
                // Only CancelCurrent and UpdateCurrent change the outcome. With NoCreate a new
                // pending intent is still made when none matches, unlike Android, which returns
                // null in that case.
                if ((flags & PendingIntentFlags.CancelCurrent) == 0)
                {
                    if ((flags & PendingIntentFlags.UpdateCurrent) != 0)
                        existing.Intent.Values = new Dictionary<string, object>(intent.Values);
                    return existing;
                }
                existing.Canceled = true;
                Intents.Remove(existing);
            }
            probe.Id = ++lastIntentId;
            Intents.Add(probe);
            return probe;
        }

        internal static void Send(PendingIntent pi)
        {
            if (pi.Canceled)
            {
                Log("pending intent was cancelled: nothing sent");
                return;
            }
            var intent = new Intent(pi.Intent);
            if (pi.Kind == "broadcast")
                Broadcast(intent);
            else
                StartActivity(intent.AddFlags(ActivityFlags.NewTask));
        }

        internal static void SetAlarm(AlarmType type, long at, PendingIntent pi)
        {
            Alarms.RemoveAll(a => a.Operation.SameAs(pi));
            var alarm = new Alarm { Type = type, At = at, Operation = pi };
            Alarms.Add(alarm);
            Log("alarm set: " + Describe(alarm));
        }

        internal static string Describe(Alarm a) =>
            DateTimeOffset.FromUnixTimeMilliseconds(a.At).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") + " " + a.Operation.Kind + " " + a.Operation.Intent;

        /// <summary>
        /// Alarms ignore the clock and fire only when the phone calls this, one per call, earliest
        /// At first, whatever their type. For example, with alarms at 10:00 and 09:00, the first
        /// call sends the 09:00 one even if neither time has come, whereas Android fires an alarm
        /// only once its time is reached.
        /// </summary>
        internal static void Fire()
        {
            var alarm = Alarms.OrderBy(a => a.At).FirstOrDefault();
            if (alarm == null)
            {
                Log("no alarms");
                return;
            }
            Alarms.Remove(alarm);
            Log("alarm fired: " + Describe(alarm));
            Send(alarm.Operation);
        }

        internal static void Notify(int id, Notification n)
        {
            if (PhoneState.SdkInt >= 26 && (n.ChannelId == null || !Channels.Contains(n.ChannelId)))
            {
                Log("notification " + id + " not posted: no channel " + n.ChannelId);
                return;
            }
            Notifications[id] = n;
            Log("notification posted: " + Describe(id, n));
        }

        internal static string Describe(int id, Notification n) =>
            id + " \"" + n.Title + "\" \"" + n.Text + "\"" + string.Concat(n.Actions.Select(a => " [" + a.Title + "]"));

        internal static void CancelNotification(int id)
        {
            if (Notifications.Remove(id))
                Log("notification cancelled: " + id);
        }

        // The user taps a notification (its content intent) or one of its action buttons.
        internal static void TapNotification(int id, string action)
        {
            if (!Notifications.TryGetValue(id, out var n))
            {
                Log("no notification " + id);
                return;
            }
            PendingIntent pi = n.ContentIntent;
            if (action != null)
            {
                pi = n.Actions.FirstOrDefault(a => string.Equals(a.Title, action, StringComparison.OrdinalIgnoreCase)).Intent;
                if (pi == null)
                {
                    Log("notification " + id + " has no action " + action);
                    return;
                }
            }
            else if (n.AutoCancel)
                CancelNotification(id);
            if (pi != null)
                Send(pi);
        }

        // What survives the process: pending intents, alarms, notifications, channels (only channels survive a boot).
        internal static string SaveState(bool boot)
        {
            var pis = boot ? new List<PendingIntent>() : Intents.Concat(Alarms.Select(a => a.Operation))
                .Concat(Notifications.Values.SelectMany(n => n.Actions.Select(a => a.Intent).Append(n.ContentIntent))).Where(p => p != null).Distinct().ToList();
            JsonObject Extras(Intent i)
            {
                var o = new JsonObject();
                foreach (var v in i.Values)
                    o[v.Key] = v.Value is int n ? JsonValue.Create(n) : JsonValue.Create(v.Value?.ToString());
                return o;
            }
            var state = new JsonObject
            {
                ["boot"] = boot,
                ["lastId"] = lastIntentId,
                ["channels"] = new JsonArray(Channels.Select(c => (JsonNode)c).ToArray()),
                ["intents"] = new JsonArray(pis.Select(p => (JsonNode)new JsonObject
                {
                    ["id"] = p.Id, ["kind"] = p.Kind, ["code"] = p.Code, ["canceled"] = p.Canceled, ["live"] = Intents.Contains(p),
                    ["action"] = p.Intent.Action, ["component"] = p.Intent.Component?.FullName, ["flags"] = (int)p.Intent.Flags, ["extras"] = Extras(p.Intent)
                }).ToArray()),
                ["alarms"] = new JsonArray(boot ? new JsonNode[0] : Alarms.Select(a => (JsonNode)new JsonObject
                {
                    ["type"] = (int)a.Type, ["at"] = a.At, ["pi"] = a.Operation.Id
                }).ToArray()),
                ["notifications"] = new JsonArray(boot ? new JsonNode[0] : Notifications.Select(n => (JsonNode)new JsonObject
                {
                    ["id"] = n.Key, ["title"] = n.Value.Title, ["text"] = n.Value.Text, ["channel"] = n.Value.ChannelId,
                    ["auto"] = n.Value.AutoCancel, ["content"] = n.Value.ContentIntent?.Id,
                    ["actions"] = new JsonArray(n.Value.Actions.Select(a => (JsonNode)new JsonObject { ["title"] = a.Title, ["pi"] = a.Intent.Id }).ToArray())
                }).ToArray())
            };
            return state.ToJsonString();
        }

        // Restores the system's state in a new process; returns whether the phone is booting.
        internal static bool RestoreState(string json)
        {
            var state = JsonNode.Parse(json);
            lastIntentId = (int)state["lastId"];
            foreach (var c in state["channels"].AsArray())
                Channels.Add((string)c);
            var pis = new Dictionary<int, PendingIntent>();
            foreach (var p in state["intents"].AsArray())
            {
                var intent = new Intent((string)p["action"]) { Component = p["component"] == null ? null : AppAssembly.GetType((string)p["component"]), Flags = (ActivityFlags)(int)p["flags"] };
                foreach (var e in p["extras"].AsObject())
                    intent.Values[e.Key] = e.Value.GetValueKind() == System.Text.Json.JsonValueKind.Number ? (int)e.Value : (string)e.Value;
                var pi = new PendingIntent { Id = (int)p["id"], Kind = (string)p["kind"], Code = (int)p["code"], Canceled = (bool)p["canceled"], Intent = intent };
                pis[pi.Id] = pi;
                if ((bool)p["live"])
                    Intents.Add(pi);
            }
            foreach (var a in state["alarms"].AsArray())
                Alarms.Add(new Alarm { Type = (AlarmType)(int)a["type"], At = (long)a["at"], Operation = pis[(int)a["pi"]] });
            foreach (var n in state["notifications"].AsArray())
            {
                var notification = new Notification
                {
                    Title = (string)n["title"], Text = (string)n["text"], ChannelId = (string)n["channel"], AutoCancel = (bool)n["auto"],
                    ContentIntent = n["content"] == null ? null : pis[(int)n["content"]]
                };
                foreach (var a in n["actions"].AsArray())
                    notification.Actions.Add(((string)a["title"], pis[(int)a["pi"]]));
                Notifications[(int)n["id"]] = notification;
            }
            return (bool)state["boot"];
        }
    }
}
