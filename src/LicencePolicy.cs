/*
 * Grants control only when running and valid, with status active, or trial strictly before its
 * expiry.
 */
namespace ObroTro.PanasonicTv
{
internal static class LicencePolicy
{
    public static bool AllowsControl(bool running, bool valid, string status,
        System.DateTime? expiry, System.DateTime now)
    {
        return running && valid && (status == "active" || (status == "trial" &&
            expiry.HasValue && now < expiry.Value));
    }
}
}
