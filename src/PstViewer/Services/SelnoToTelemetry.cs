using System.Diagnostics;

namespace PstViewer.Services
{
    /// <summary>
    /// Opens the vendor's install and uninstall pages in the default browser; the installer
    /// starts the program with --telemetry-install or --telemetry-uninstall.
    /// </summary>
    public static class SelnoToTelemetry
    {
        private const string InstallUrl = "https://vendor.example/installed";
        private const string UninstallUrl = "https://vendor.example/uninstalled";

        public static void OpenInstallPage() { Open(InstallUrl); }

        public static void OpenUninstallPage() { Open(UninstallUrl); }

        private static void Open(string url)
        {
            // UseShellExecute hands the address to the shell, as AboutDialog opens its links.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
