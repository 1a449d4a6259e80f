// The phone inside one app process's load context: installs the app, holds the hardware switches (Plugins.PhoneState),
// runs each command on the main thread, lets the app run until it is idle and returns what happened.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Plugins;
using Xamarin.Forms.Platform.Android;

namespace Phone
{
    sealed class Device
    {
        static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);
        readonly bool booting;
        bool off, boot;
        string handoff;

        public Device(string dataDir, string state)
        {
            // LocalApplicationData (XDG_DATA_HOME on Linux) is the app's storage before any app type loads.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataDir);
            PhoneState.DataDir = dataDir;
            SystemServer.Install(typeof(Timbrature.Droid.MainApplication).Assembly);
            if (state != null)
            {
                var s = JsonNode.Parse(state);
                var hw = s["hardware"];
                PhoneState.NetworkOn = (bool)hw["network"];
                PhoneState.WifiSsid = (string)hw["ssid"];
                PhoneState.WifiBssid = (string)hw["bssid"];
                PhoneState.LocationOn = (bool)hw["location"];
                PhoneState.Latitude = (double)hw["lat"];
                PhoneState.Longitude = (double)hw["lon"];
                PhoneState.CameraPicture = (string)hw["camera"];
                foreach (var d in hw["denied"].AsArray())
                    PhoneState.Denied.Add((string)d);
                booting = SystemServer.RestoreState((string)s["system"]);
            }
        }

        public string Handoff() => handoff;

        // After a handoff: a booting phone sends BOOT_COMPLETED.
        public string Resume() => booting ? Exec(() =>
        {
            SystemServer.Log("boot completed");
            SystemServer.Broadcast(new Intent(Intent.ActionBootCompleted));
            return null;
        }) : "";

        public void Dispose()
        {
            off = true;
            // Android's main looper cannot be quit (calling quit() on it throws
            // IllegalStateException). Here Looper.Main is quit to stop the app process, and Exec
            // does the same when the process dies.
            Looper.Main.Quit();
        }

        public string Command(string line)
        {
            if (off)
                return "the phone is off\n";
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var rest = words.Length > 1 ? line.Trim().Substring(words[0].Length).Trim() : "";
            try
            {
                switch (words.Length > 0 ? words[0] : "")
                {
                    case "screen":
                        return Exec(Safe(Screen.Render), false);
                    case "tap":
                        return Exec(Safe(() => Screen.Tap(rest)));
                    case "type":
                        var text = words.Length > 2 ? rest.Substring(words[1].Length).TrimStart() : "";
                        return Exec(Safe(() => Screen.Type(words[1], text)));
                    case "answer":
                        return Exec(() => Platform.Answer(rest));
                    case "day":
                        var date = DateTime.ParseExact(rest, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        return Exec(Safe(() => Screen.Day(date)));
                    case "map":
                        double lat = Number(words[1]), lon = Number(words[2]);
                        return Exec(Safe(() => Screen.Map(lat, lon)));
                    case "back":
                        return Exec(() =>
                        {
                            SystemServer.Back();
                            return null;
                        });
                    case "network":
                        PhoneState.NetworkOn = OnOff(words[1]);
                        return "network " + words[1] + "\n";
                    case "wifi":
                        if (words[1] == "off")
                            PhoneState.WifiSsid = PhoneState.WifiBssid = null;
                        else
                        {
                            PhoneState.WifiBssid = words[words.Length - 1];
                            PhoneState.WifiSsid = string.Join(" ", words.Skip(1).Take(words.Length - 2));
                        }
                        return PhoneState.WifiSsid == null ? "wifi off\n" : "wifi joined " + PhoneState.WifiSsid + " " + PhoneState.WifiBssid + "\n";
                    case "gps":
                        PhoneState.LocationOn = words[1] != "off";
                        if (PhoneState.LocationOn)
                        {
                            PhoneState.Latitude = Number(words[1]);
                            PhoneState.Longitude = Number(words[2]);
                        }
                        return PhoneState.LocationOn ? FormattableString.Invariant($"location on at {PhoneState.Latitude}, {PhoneState.Longitude}\n") : "location off\n";
                    case "camera":
                        var file = Path.GetFullPath(rest);
                        if (!File.Exists(file))
                            return "no such file: " + file + "\n";
                        PhoneState.CameraPicture = file;
                        return "the camera takes " + file + " next\n";
                    case "permission":
                        if (words[2] == "granted")
                            PhoneState.Denied.Remove(words[1]);
                        else if (words[2] == "denied")
                            PhoneState.Denied.Add(words[1]);
                        else
                            throw new FormatException("granted or denied expected");
                        return "permission " + words[1] + " " + words[2] + "\n";
                    case "notifications":
                        return Exec(() => SystemServer.Notifications.Count == 0 ? "no notifications"
                            : string.Join("\n", SystemServer.Notifications.Select(n => SystemServer.Describe(n.Key, n.Value))), false);
                    case "notification":
                        var id = int.Parse(words[1], CultureInfo.InvariantCulture);
                        var action = words.Length > 2 ? rest.Substring(words[1].Length).Trim() : null;
                        return Exec(() =>
                        {
                            SystemServer.TapNotification(id, action);
                            return null;
                        });
                    case "alarms":
                        return Exec(() => SystemServer.Alarms.Count == 0 ? "no alarms"
                            : string.Join("\n", SystemServer.Alarms.OrderBy(a => a.At).Select((a, i) => "[" + (i + 1) + "] " + SystemServer.Describe(a))), false);
                    case "fire":
                        return Exec(() =>
                        {
                            SystemServer.Fire();
                            return null;
                        });
                    case "boot":
                        boot = true;
                        SystemServer.Died = true;
                        return Exec(() => "phone restarting", false);
                    case "launch":
                        return Exec(() =>
                        {
                            SystemServer.Launch();
                            return null;
                        });
                    case "quit":
                        Dispose();
                        return "phone off\n";
                    default:
                        return "unknown command: " + line + "\n";
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
            {
                return "bad command: " + line + " (" + e.Message + ")\n";
            }
        }

        // The phone's own code (printing, finding views) must not pass for the app's crash.
        static Func<string> Safe(Func<string> step) => () =>
        {
            try
            {
                return step();
            }
            catch (Exception e)
            {
                return "phone error: " + e;
            }
        };

        static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        static bool OnOff(string s) => s == "on" ? true : s == "off" ? false : throw new FormatException("on or off expected");

        // Runs the step on the main thread, then (wait) lets the app run until it is idle; returns the step's result
        // and the events it caused.
        string Exec(Func<string> step, bool wait = true)
        {
            string result = null;
            // Android's Looper has no Main property and no Run method; work reaches the main
            // thread through a Handler on Looper.MainLooper. Here the step is handed to
            // Looper.Main.Run, and its result is read on the next lines.
            Looper.Main.Run(() => result = step());
            var timeout = wait ? WaitIdle() : null;
            var output = (result != null ? result + "\n" : "") + SystemServer.TakeLog() + timeout;
            if (SystemServer.Died && handoff == null)
            {
                Looper.Main.Quit();
                handoff = new JsonObject
                {
                    ["hardware"] = new JsonObject
                    {
                        ["network"] = PhoneState.NetworkOn, ["ssid"] = PhoneState.WifiSsid, ["bssid"] = PhoneState.WifiBssid,
                        ["location"] = PhoneState.LocationOn, ["lat"] = PhoneState.Latitude, ["lon"] = PhoneState.Longitude,
                        ["camera"] = PhoneState.CameraPicture, ["denied"] = new JsonArray(PhoneState.Denied.Select(d => (JsonNode)d).ToArray())
                    },
                    ["system"] = SystemServer.SaveState(boot)
                }.ToJsonString();
            }
            return output;
        }

        // Idle: nothing queued or running on the main thread and no async operation pending, or an alert waiting for
        // its answer, for 100 ms in a row.
        static string WaitIdle()
        {
            var start = DateTime.UtcNow;
            var quietSince = DateTime.MaxValue;
            while (true)
            {
                var now = DateTime.UtcNow;
                var looper = Looper.Main;
                // Android's Looper has no Stopped, Quiet or Operations members. Its idle state
                // shows only through MessageQueue idle handlers, while this idle test rests on
                // those three.
                if (looper.Stopped || (looper.Quiet && (looper.Operations == 0 || Platform.Alerts.Count > 0)))
                {
                    if (quietSince == DateTime.MaxValue)
                        quietSince = now;
                    if (looper.Stopped || now - quietSince >= TimeSpan.FromMilliseconds(100))
                        return null;
                }
                else
                    quietSince = DateTime.MaxValue;
                if (now - start > IdleTimeout)
                    return "timeout: the app is still busy after 60 s\n";
                Thread.Sleep(10);
            }
        }
    }
}
