/*
 * Platform-specific operations: a web service call that takes WsData parameters, the current SSID
 * and MAC address, the app version and the device id.
 */
using System.Threading.Tasks;
using Timbrature.Models;

namespace Timbrature
{
    public interface INativeFunctions
    {
        string CallWebService(string metodo, WsData parametri, string url = "");
        string CurrentSSID();

        string CurrentMACaddress();

        string getVersion();

        Task<string> getDeviceId();
    }
}
