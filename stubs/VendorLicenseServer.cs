// Stand-in for NinjaTrader 8's vendor licence server: it always refuses. No key, setting or date
// changes that.
namespace NinjaTrader.NinjaScript.Indicators
{
    internal static class VendorLicenseServer
    {
        internal static bool IsLicensed(string vendor, string product)
        {
            return false;
        }
    }
}
