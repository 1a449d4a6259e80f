// Stand-in for Plugin.Geolocator (not served here): the phone has a GPS; its location switch is PhoneState.LocationOn.
using Plugins;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static bool IsSupported => true;
        public static GeolocatorImplementation Current { get; } = new GeolocatorImplementation();
    }

    public class GeolocatorImplementation
    {
        public bool IsGeolocationAvailable => true;
        public bool IsGeolocationEnabled => PhoneState.LocationOn;
    }
}
