// Stand-in: the phone's hardware state, set by stubs/Phone, read by the plugin and Android stand-ins.
using System;
using System.Collections.Generic;

namespace Plugins
{
    public static class PhoneState
    {
        public static string DataDir = "";                 // the app's private storage folder
        public static bool NetworkOn = true;               // mobile data / any network
        public static string WifiSsid, WifiBssid;          // joined access point; null when not on Wi-Fi
        public static bool LocationOn;                     // location switch
        public static double Latitude, Longitude;          // the fix while LocationOn
        public static readonly HashSet<string> Denied = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // permission names denied (Location, Storage, Camera ...)
        public static string CameraPicture;                // file the camera takes next; null = none
        public static string AndroidVersion = "10";        // CrossDeviceInfo.VersionNumber
        public static int SdkInt = 29;                     // Build.VERSION.SdkInt
    }
}
