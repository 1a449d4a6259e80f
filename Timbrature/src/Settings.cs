/*
 * Reads and writes the app's persistent values through CrossSettings, each stored under the name
 * of its property, so renaming a property makes it read its default again. While no value has been
 * stored, a getter returns its given default: -1 for UserId, an empty string for the texts, false
 * for the flags, and 0 for IdDitta and RaggioVarchiAttivita.
 */
using Plugin.Settings;

namespace Timbrature
{
    /// <summary>
    /// Values kept on the device through Plugin.Settings, each under its own key, so they survive
    /// a restart.
    /// </summary>
    public static class Settings
    {
        public static int UserId
        {
            // Funzioni.CallWebService stamps this value on every request and the day popup filters
            // its rows by it, so -1 goes out while no user is stored.
            get { return CrossSettings.Current.GetValueOrDefault(nameof(UserId), -1); }
            set { CrossSettings.Current.AddOrUpdateValue(nameof(UserId), value); }
        }

        /// <summary>
        /// One user per device, so the operator stamped on every write is the stored UserId.
        /// </summary>
        public static int IdUtente
        {
            // Has no setter and no key of its own; it changes whenever UserId does.
            get { return UserId; }
        }

        public static string Url
        {
            get { return CrossSettings.Current.GetValueOrDefault(nameof(Url), ""); }
            set { CrossSettings.Current.AddOrUpdateValue(nameof(Url), value); }
        }

        public static string Url2
        {
            get { return CrossSettings.Current.GetValueOrDefault(nameof(Url2), ""); }
            set { CrossSettings.Current.AddOrUpdateValue(nameof(Url2), value); }
        }

        public static string DeviceId
        {
            get { return CrossSettings.Current.GetValueOrDefault(nameof(DeviceId), ""); }
            set { CrossSettings.Current.AddOrUpdateValue(nameof(DeviceId), value); }
        }

        public static bool Notifiche
        {
            get { return CrossSettings.Current.GetValueOrDefault(nameof(Notifiche), false); }
            set { CrossSettings.Current.AddOrUpdateValue(nameof(Notifiche), value); }
        }

        public static bool Abilitato
        {
            get { return CrossSettings.Current.GetValueOrDefault(nameof(Abilitato), false); }
            set { CrossSettings.Current.AddOrUpdateValue(nameof(Abilitato), value); }
        }

        public static string LastSync
        {
            // Sent unchanged with every web service request; it starts empty.
            get { return CrossSettings.Current.GetValueOrDefault(nameof(LastSync), ""); }
            set { CrossSettings.Current.AddOrUpdateValue(nameof(LastSync), value); }
        }

        public static string UltimaTimbratura
        {
            // Written and read in the yyyy-MM-dd HH:mm:ss form of Funzioni.DataToString and
            // StringToData.
            get { return CrossSettings.Current.GetValueOrDefault(nameof(UltimaTimbratura), ""); }
            set { CrossSettings.Current.AddOrUpdateValue(nameof(UltimaTimbratura), value); }
        }

        public static int IdDitta
        {
            get { return CrossSettings.Current.GetValueOrDefault(nameof(IdDitta), 0); }
            set { CrossSettings.Current.AddOrUpdateValue(nameof(IdDitta), value); }
        }

        public static int RaggioVarchiAttivita
        {
            get { return CrossSettings.Current.GetValueOrDefault(nameof(RaggioVarchiAttivita), 0); }
            set { CrossSettings.Current.AddOrUpdateValue(nameof(RaggioVarchiAttivita), value); }
        }
    }
}
