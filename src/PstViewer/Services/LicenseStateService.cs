namespace PstViewer.Services
{
    /// <summary>
    /// The program holds no licence key and no activation check, so while enforcement is on the
    /// state is always unlicensed, and the exports open the activation dialog instead of writing.
    /// </summary>
    public sealed class LicenseStateService
    {
        public bool IsLicensed { get { return !LicenseEnforcement.IsEnabled; } }

        public string StatusText { get { return IsLicensed ? "Licensed" : "Unlicensed: reports and exports need an activated licence."; } }
    }
}
