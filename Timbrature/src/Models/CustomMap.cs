/*
 * Map subclass that carries a CustomCircle and a list of CustomPin and raises Tapped for a tapped
 * Position. Callers pass a coordinate to the public OnTap. That wraps it in MapTapEventArgs and
 * goes through the protected virtual overload, which subclasses can override.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace Timbrature.Models
{
    public class CustomCircle
    {
        public Position Position { get; set; }
        public Double Radius { get; set; }
    }

    public class CustomMap : Xamarin.Forms.Maps.Map
    {
        public event EventHandler<MapTapEventArgs> Tapped;

        public CustomCircle Circle { get; set; }
        public List<CustomPin> CustomPins { get; set; }

        public CustomMap() { }
        public CustomMap(MapSpan region)
            : base(region) { }

        /// <summary>
        /// Entry point for code that detects a tap: builds the event args so the Tapped event
        /// carries only the coordinate.
        /// </summary>
        public void OnTap(Position coordinate)
        {
            OnTap(new MapTapEventArgs { Position = coordinate});
        }

        protected virtual void OnTap(MapTapEventArgs e)
        {
            this.Tapped?.Invoke(this, e);
        }
    }

    public class MapTapEventArgs : EventArgs
    {
        public Position Position { get; set; }
    }
}
