// Stand-in for Xamarin.Forms.Maps (not served here): a Map view holding its pins and region; the phone prints
// the pins and reports taps through the app's CustomMap.OnTap, as a map renderer would.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        /// <summary>
        /// Values are stored as given. Xamarin.Forms.Maps clamps latitude to ±90 and longitude to
        /// ±180.
        /// </summary>
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public struct Distance
    {
        Distance(double meters) { Meters = meters; }

        public double Meters { get; }
        public double Kilometers => Meters / 1000.0;
        public static Distance FromMeters(double meters) => new Distance(meters);
        public static Distance FromKilometers(double kilometers) => new Distance(kilometers * 1000.0);
    }

    public class MapSpan
    {
        const double EarthCircumferenceKm = 40075.017;

        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = Math.Min(Math.Max(latitudeDegrees, 0), 90);
            LongitudeDegrees = Math.Min(Math.Max(longitudeDegrees, 0), 180);
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        // A span whose half-height and half-width are the radius.
        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            double lat = radius.Kilometers / EarthCircumferenceKm * 360;
            double lon = lat / Math.Cos(center.Latitude * Math.PI / 180.0);
            return new MapSpan(center, 2 * lat, 2 * lon);
        }
    }

    public enum PinType { Generic, Place }

    public class Pin
    {
        public string Label { get; set; }
        public Position Position { get; set; }
        public PinType Type { get; set; }
    }

    public class Map : View
    {
        public Map() { }

        public Map(MapSpan region)
        {
            VisibleRegion = region;
        }

        public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();
        public MapSpan VisibleRegion { get; private set; }

        /// <summary>
        /// This sets VisibleRegion at once and accepts null. The library throws on null and updates
        /// VisibleRegion only when the renderer reports the move.
        /// </summary>
        public void MoveToRegion(MapSpan mapSpan)
        {
            VisibleRegion = mapSpan;
            OnPropertyChanged(nameof(VisibleRegion));
        }
    }
}
