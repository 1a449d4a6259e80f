using Newtonsoft.Json;
using Plugin.Connectivity;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Timbrature.Models;
using Xamarin.Forms;

namespace Timbrature
{
    /// <summary>
    /// Helpers shared by the pages: time, device and network checks, the web service call and the
    /// text forms of dates and GPS positions.
    /// </summary>
    public static class Funzioni
    {
        /// <summary>
        /// Culture-independent form used for Settings.UltimaTimbratura.
        /// </summary>
        const string FORMATO_DATA = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Asks the NTP server for the time (its transmit timestamp, as local time). When the server
        /// cannot be reached or answers nothing usable, the device clock is used.
        /// </summary>
        public static DateTime GetNetworkTime(string ntpServer)
        {
            try
            {
                var ntpData = new byte[48];
                // LI = 0, version 3, mode 3 (client)
                ntpData[0] = 0x1B;
                var ipEndPoint = new IPEndPoint(Dns.GetHostAddresses(ntpServer)[0], 123);
                using (var socket = new Socket(ipEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.ReceiveTimeout = 3000;
                    socket.Connect(ipEndPoint);
                    socket.Send(ntpData);
                    if (socket.Receive(ntpData) < 48)
                        return DateTime.Now;
                }
                // The transmit timestamp starts at byte 40: seconds and fraction since 1900, big-endian.
                ulong intPart = (ulong)ntpData[40] << 24 | (ulong)ntpData[41] << 16 | (ulong)ntpData[42] << 8 | ntpData[43];
                ulong fractPart = (ulong)ntpData[44] << 24 | (ulong)ntpData[45] << 16 | (ulong)ntpData[46] << 8 | ntpData[47];
                if (intPart == 0)
                    return DateTime.Now;
                var milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);
                return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds).ToLocalTime();
            }
            catch (Exception)
            {
                return DateTime.Now;
            }
        }

        public static string getVersion()
        {
            return DependencyService.Get<INativeFunctions>().getVersion();
        }

        public static string getCurrentSSID()
        {
            return DependencyService.Get<INativeFunctions>().CurrentSSID();
        }

        public static string getCurrentMAC()
        {
            return DependencyService.Get<INativeFunctions>().CurrentMACaddress();
        }

        public static bool connectionAvailable()
        {
            return CrossConnectivity.Current.IsConnected;
        }

        /// <summary>
        /// Whether the host and port of the url accept a connection within a few seconds. An empty
        /// or unreadable url is never up.
        /// </summary>
        public static async Task<bool> isServerUp(string url)
        {
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return false;
            return await CrossConnectivity.Current.IsRemoteReachable(uri.Host, uri.Port, 5000);
        }

        /// <summary>
        /// Checks the location permission and requests it when it is not granted. With
        /// mostraAvviso a refusal is also shown to the user.
        /// </summary>
        public static async Task CheckPermission(bool mostraAvviso)
        {
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
            if (status != PermissionStatus.Granted)
            {
                var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);
                if (results.ContainsKey(Permission.Location))
                    status = results[Permission.Location];
            }
            if (mostraAvviso && status != PermissionStatus.Granted)
                await Application.Current.MainPage.DisplayAlert("", "Abilita i permessi di geolocalizzazione per l'applicazione.", "OK");
        }

        /// <summary>
        /// Sends the request with the caller's identity and returns the reply. A failed call or an
        /// unreadable reply comes back as a WsData whose Errore holds the message; it never throws.
        /// </summary>
        public static WsData CallWebService(string metodo, WsData parametri, string url)
        {
            try
            {
                parametri.UserId = Settings.UserId;
                parametri.DeviceID = Settings.DeviceId;
                parametri.LastSync = Settings.LastSync;
                string risposta = DependencyService.Get<INativeFunctions>().CallWebService(metodo, parametri, url);
                if (risposta.StartsWith("ERR:"))
                    return new WsData { Errore = risposta.Substring(4) };
                return JsonConvert.DeserializeObject<WsData>(risposta) ?? new WsData { Errore = "Risposta del server vuota." };
            }
            catch (Exception ex)
            {
                return new WsData { Errore = ex.Message };
            }
        }

        public static string DataToString(DateTime data)
        {
            return data.ToString(FORMATO_DATA, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An empty or unreadable text gives DateTime.MinValue.
        /// </summary>
        public static DateTime StringToData(string data)
        {
            DateTime risultato;
            if (DateTime.TryParseExact(data, FORMATO_DATA, CultureInfo.InvariantCulture, DateTimeStyles.None, out risultato))
                return risultato;
            return DateTime.MinValue;
        }

        /// <summary>
        /// The "lat,lon" text kept in the GPS columns, e.g. "45.0703,7.6869".
        /// </summary>
        public static string GetGPS(double lat, double lon)
        {
            return lat.ToString(CultureInfo.InvariantCulture) + "," + lon.ToString(CultureInfo.InvariantCulture);
        }

        public static double GetLatitude(string gps)
        {
            return GetCoordinata(gps, 0);
        }

        public static double GetLongitude(string gps)
        {
            return GetCoordinata(gps, 1);
        }

        /// <summary>
        /// One part of a "lat,lon" text; empty or unreadable text gives 0.
        /// </summary>
        private static double GetCoordinata(string gps, int indice)
        {
            string[] parti = (gps ?? "").Split(',');
            double valore;
            if (parti.Length == 2 && double.TryParse(parti[indice], NumberStyles.Float, CultureInfo.InvariantCulture, out valore))
                return valore;
            return 0;
        }
    }
}
