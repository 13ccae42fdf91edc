using System.Collections.Generic;

namespace PstViewer.Services
{
    /// <summary>
    /// The user's settings kept across runs: theme, remembered folders and recent cases.
    /// </summary>
    public interface IUserSettingsService
    {
        string Theme { get; set; }

        string LastOutputBaseFolder { get; set; }

        string LastSelectedLocation { get; set; }

        string LastPstFolder { get; set; }

        List<string> RecentCases { get; }

        void AddRecentCase(string path);

        void RemoveRecentCase(string path);

        void Save();
    }
}
