// Stand-in for Plugin.DeviceInfo (not served here): the device id is made once and kept in the app's storage
// (device_id.txt); the version is the phone's Android version.
using System;
using System.IO;
using Plugins;

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static DeviceInfoImplementation Current { get; } = new DeviceInfoImplementation();
    }

    public class DeviceInfoImplementation
    {
        static readonly object gate = new object();

        public string Id
        {
            get
            {
                lock (gate)
                {
                    string file = Path.Combine(PhoneState.DataDir, "device_id.txt");
                    if (!File.Exists(file))
                        File.WriteAllText(file, Guid.NewGuid().ToString("N").Substring(0, 16));
                    return File.ReadAllText(file).Trim();
                }
            }
        }

        public Version VersionNumber
        {
            get
            {
                string v = PhoneState.AndroidVersion ?? "0";
                return Version.TryParse(v.Contains(".") ? v : v + ".0", out var version) ? version : new Version(0, 0);
            }
        }
    }
}
