/*
 * Exposes one flag, IsEnabled, which always returns true.
 */
namespace PstViewer.Services
{
    internal static class LicenseEnforcement
    {
        public static bool IsEnabled => true;
    }
}
