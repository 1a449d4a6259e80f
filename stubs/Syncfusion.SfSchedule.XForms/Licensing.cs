// Stand-in for Syncfusion.Licensing (not served here). It accepts no key: there is nothing here a key could be
// validated against, so the schedule always shows the unlicensed notice.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        internal static string Notice = "Syncfusion: no license key registered. This copy of SfSchedule is unlicensed.";

        public static void RegisterLicense(string licenseKey)
        {
            Notice = "Syncfusion: the registered license key is invalid. This copy of SfSchedule is unlicensed.";
        }
    }
}
