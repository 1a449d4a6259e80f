/*
 * Platform hook that opens the device's settings screen.
 */
namespace Timbrature
{
    public interface ILocSettings
    {
        void OpenSettings();
    }
}
