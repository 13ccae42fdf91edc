/*
 * Checks that FileUserSettingsService saves its values to a file under the local application data
 * folder and that a new instance reads them back. Each test redirects XDG_DATA_HOME into a fresh
 * temporary root, and Dispose restores the old value and deletes that root.
 */
using System;
using System.IO;
using PstViewer.Services;
using Xunit;

namespace PstViewer.Tests
{
    public sealed class UserSettingsTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pstviewer-settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Environment variables are process-wide, so the old value is kept here and restored in
        /// Dispose.
        /// </summary>
        private readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public UserSettingsTests()
        {
            // The local application data folder follows XDG_DATA_HOME here.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "data")).FullName);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
            Directory.Delete(_root, true);
        }

        [Fact]
        public void Settings_AreKeptAcrossRuns_AndACaseWithoutManifestLeavesTheRecentCases()
        {
            string pstFolder = Directory.CreateDirectory(Path.Combine(_root, "mail")).FullName;
            string kept = Directory.CreateDirectory(Path.Combine(_root, "case-a")).FullName;
            string gone = Directory.CreateDirectory(Path.Combine(_root, "case-b")).FullName;
            File.WriteAllText(Path.Combine(kept, "CaseManifest.json"), "{}");
            File.WriteAllText(Path.Combine(gone, "CaseManifest.json"), "{}");

            var first = new FileUserSettingsService { Theme = "Dark" };
            first.LastPstFolder = Path.Combine(pstFolder, "missing.pst");
            first.LastPstFolder = pstFolder;
            // gone is added twice, yet after reload only kept remains, because gone loses its
            // CaseManifest.json before the second instance loads.
            first.AddRecentCase(gone);
            first.AddRecentCase(kept);
            first.AddRecentCase(gone);
            File.Delete(Path.Combine(gone, "CaseManifest.json"));

            var next = new FileUserSettingsService();
            Assert.Equal("Dark", next.Theme);
            Assert.Equal(pstFolder, next.LastPstFolder);
            Assert.Equal(new[] { kept }, next.RecentCases);
            // The settings land in a settings.txt file inside the application's folder under the
            // redirected data root.
            Assert.Equal(Path.Combine(_root, "data", "SelnoTo", "PstViewer", "settings.txt"), Directory.GetFiles(Path.Combine(_root, "data"), "*", SearchOption.AllDirectories)[0]);
        }
    }
}
