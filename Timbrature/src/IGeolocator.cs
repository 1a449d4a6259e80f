/*
 * Platform hook that reports whether geolocation is enabled on the device.
 */
namespace Timbrature
{
    public interface IGeolocator
    {
        bool isGeolocationEnabled();

    }
}
