// Stand-in for Xamarin.Essentials' Connectivity, Geolocation, Geocoding and Location (the served package throws
// for these on netstandard and needs a real phone on Android): answers from the phone's state (Plugins.PhoneState).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugins;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The library's NetworkAccess also has Unknown, Local and ConstrainedInternet; this stub only
    /// ever gives None or Internet.
    /// </summary>
    public enum NetworkAccess { None, Internet }

    public enum ConnectionProfile { Cellular, WiFi }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => PhoneState.NetworkOn ? NetworkAccess.Internet : NetworkAccess.None;

        public static IEnumerable<ConnectionProfile> ConnectionProfiles
        {
            get
            {
                var list = new List<ConnectionProfile>();
                if (PhoneState.WifiSsid != null)
                    list.Add(ConnectionProfile.WiFi);
                if (PhoneState.NetworkOn)
                    list.Add(ConnectionProfile.Cellular);
                return list;
            }
        }
    }

    public enum GeolocationAccuracy { Medium }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy;
            Timeout = timeout;
        }

        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public static class Geolocation
    {
        // The phone's fix while its location is on; null when it is off.
        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            if (PhoneState.Denied.Contains("Location"))
                throw new PermissionException("Location permission was not granted.");
            // The request's accuracy and timeout are ignored, and IsFromMockProvider is never set.
            // Xamarin.Essentials uses the request to pick a provider and to bound the wait.
            return Task.FromResult(PhoneState.LocationOn ? new Location(PhoneState.Latitude, PhoneState.Longitude) : null);
        }
    }

    public static class Geocoding
    {
        // This phone has no geocoder.
        public static Task<IEnumerable<Location>> GetLocationsAsync(string address)
        {
            // This always faults. Xamarin.Essentials asks the platform geocoder and returns its
            // matches.
            return Task.FromException<IEnumerable<Location>>(new FeatureNotSupportedException("No geocoder on this device."));
        }
    }

    public enum DistanceUnits { Kilometers, Miles }

    public class Location
    {
        public Location() { }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool IsFromMockProvider { get; set; }

        // Great-circle (haversine) distance on a sphere of the Earth's mean radius.
        public double CalculateDistance(Location other, DistanceUnits units)
        {
            double r = units == DistanceUnits.Kilometers ? 6371.0 : 3958.756;
            double la1 = Rad(Latitude), la2 = Rad(other.Latitude);
            double sLa = Math.Sin((la2 - la1) / 2), sLo = Math.Sin(Rad(other.Longitude - Longitude) / 2);
            double h = sLa * sLa + Math.Cos(la1) * Math.Cos(la2) * sLo * sLo;
            return 2 * r * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        static double Rad(double deg) => deg * Math.PI / 180.0;

        // Equal when both coordinates are, so an unset Location equals a new one.
        public override bool Equals(object obj) => obj is Location l && l.Latitude == Latitude && l.Longitude == Longitude;
        public override int GetHashCode() => Latitude.GetHashCode() ^ (Longitude.GetHashCode() * 397);
        public static bool operator ==(Location a, Location b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Location a, Location b) => !(a == b);
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }
}
