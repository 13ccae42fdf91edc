/*
 * Loads and saves per-user viewer settings as Key=Value lines in a text file under the local
 * application data folder. The constructor reads the theme, the output folder, two remembered
 * folders and the recent cases. It keeps either folder only if it exists and is not My Documents,
 * and falls back to Downloads. Setters and recent-case edits normalize their input and call Save,
 * which rewrites the whole file from memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PstViewer.Services
{
    public sealed class FileUserSettingsService : IUserSettingsService
    {
        /// <summary>
        /// Upper bound on RecentCases; AddRecentCase drops entries from the end beyond this count.
        /// </summary>
        private const int MaxRecentCases = 10;
        private readonly string _settingsPath;
        /// <summary>
        /// Both folder fields hold full directory paths or null, and each public getter falls back
        /// to the other field when its own is null.
        /// </summary>
        private string _lastSelectedLocation;
        private string _lastPstFolder;

        public FileUserSettingsService()
        {
            _settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelnoTo",
                "PstViewer",
                "settings.txt");

            Theme = ReadValue("Theme") ?? "Light";
            // With no LastOutputBaseFolder row, a LastCasesRoot row is used instead; both may be
            // missing, leaving null.
            LastOutputBaseFolder = ReadValue("LastOutputBaseFolder") ?? ReadValue("LastCasesRoot");

            // PST folder memory must never default to My Documents.
            // Prefer the last stored PST folder, then the last selected import location,
            // then Downloads. Ignore any stale My Documents values.
            var storedPstFolder = ReadValue("LastPstFolder");
            if (!string.IsNullOrWhiteSpace(storedPstFolder))
            {
                try
                {
                    // A stored value may name a file rather than a folder, in which case its
                    // parent directory is used.
                    var directory = File.Exists(storedPstFolder)
                        ? Path.GetDirectoryName(storedPstFolder)
                        : storedPstFolder;

                    // A deleted folder or My Documents leaves the field null, which sends control
                    // into the fallbacks below.
                    if (!string.IsNullOrWhiteSpace(directory) &&
                        Directory.Exists(directory) &&
                        !IsMyDocuments(directory))
                    {
                        _lastPstFolder = Path.GetFullPath(directory);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the path checks is traced and leaves the field null, so a
                    // malformed stored value does not stop construction.
                    System.Diagnostics.Trace.WriteLine(ex);
                }
            }

            var storedSelectedLocation = ReadValue("LastSelectedLocation");
            if (!string.IsNullOrWhiteSpace(storedSelectedLocation))
            {
                try
                {
                    var directory = File.Exists(storedSelectedLocation)
                        ? Path.GetDirectoryName(storedSelectedLocation)
                        : storedSelectedLocation;

                    if (!string.IsNullOrWhiteSpace(directory) &&
                        Directory.Exists(directory) &&
                        !IsMyDocuments(directory))
                    {
                        _lastSelectedLocation = Path.GetFullPath(directory);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex);
                }
            }

            // Fallback chain for the PST folder: the validated selected location, else Downloads
            // if it exists, else null. Example: no LastPstFolder row and
            // LastSelectedLocation=C:\Cases\a.pst with that file present gives C:\Cases for both
            // fields.
            if (string.IsNullOrWhiteSpace(_lastPstFolder) ||
                !Directory.Exists(_lastPstFolder) ||
                IsMyDocuments(_lastPstFolder))
            {
                if (!string.IsNullOrWhiteSpace(_lastSelectedLocation) &&
                    Directory.Exists(_lastSelectedLocation) &&
                    !IsMyDocuments(_lastSelectedLocation))
                {
                    _lastPstFolder = _lastSelectedLocation;
                }
                else
                {
                    try
                    {
                        var downloadsFolder = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            "Downloads");

                        if (Directory.Exists(downloadsFolder))
                        {
                            _lastPstFolder = downloadsFolder;

                            // Downloads also becomes the selected location when none was loaded.
                            if (string.IsNullOrWhiteSpace(_lastSelectedLocation))
                                _lastSelectedLocation = downloadsFolder;
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex);
                    }
                }
            }

            // Only folders that still contain a CaseManifest.json are loaded.
            RecentCases = ReadRecentCases();
        }

        private static bool IsMyDocuments(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            try
            {
                var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (!string.IsNullOrWhiteSpace(personal) &&
                    string.Equals(
                        Path.GetFullPath(path).TrimEnd('\\', '/'),
                        Path.GetFullPath(personal).TrimEnd('\\', '/'),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }

            return false;
        }

        public string Theme { get; set; }

        public string LastOutputBaseFolder { get; set; }

        public string LastSelectedLocation
        {
            get => _lastSelectedLocation ?? _lastPstFolder;
            set
            {
                // Blank values leave the stored location and the file untouched.
                if (string.IsNullOrWhiteSpace(value))
                    return;

                try
                {
                    // A file path is reduced to its folder and a missing folder is ignored; unlike
                    // the constructor, no My Documents check is made here.
                    var directory = File.Exists(value) ? Path.GetDirectoryName(value) : value;
                    if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                    {
                        _lastSelectedLocation = Path.GetFullPath(directory);
                        Save();
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex);
                }
            }
        }

        public string LastPstFolder
        {
            get => _lastPstFolder ?? _lastSelectedLocation;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    return;

                try
                {
                    var directory = File.Exists(value) ? Path.GetDirectoryName(value) : value;
                    if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                    {
                        // Setting the PST folder moves the selected location with it, so both hold
                        // the same full path before saving.
                        var normalized = Path.GetFullPath(directory);
                        _lastPstFolder = normalized;
                        _lastSelectedLocation = normalized;
                        Save();
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex);
                }
            }
        }

        public List<string> RecentCases { get; }

        public void AddRecentCase(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            // Normalizing first lets the case-insensitive duplicate check match stored full paths,
            // so re-adding a case moves it to the front instead of duplicating it.
            path = Path.GetFullPath(path);
            RecentCases.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            RecentCases.Insert(0, path);
            // Example: with 10 entries, a new path makes 11 after the insert and the last, oldest
            // entry is dropped.
            while (RecentCases.Count > MaxRecentCases)
                RecentCases.RemoveAt(RecentCases.Count - 1);
            Save();
        }

        public void RemoveRecentCase(string path)
        {
            // The path is compared as given, without GetFullPath, ignoring case; Save runs even
            // when nothing matched.
            RecentCases.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            Save();
        }

        public void Save()
        {
            // CreateDirectory makes the settings folder on first run and does nothing if it
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            // Readers take the first row per key; LastPstFolder falls back to the selected
            // location so it is written whenever either folder is known.
            var rows = new List<string>
            {
                "Theme=" + (Theme ?? "Light"),
                "LastOutputBaseFolder=" + (LastOutputBaseFolder ?? string.Empty),
                "LastSelectedLocation=" + (_lastSelectedLocation ?? string.Empty),
                "LastPstFolder=" + (_lastPstFolder ?? _lastSelectedLocation ?? string.Empty)
            };
            rows.AddRange(RecentCases.Select(p => "RecentCase=" + p));
            File.WriteAllLines(_settingsPath, rows);
        }

        private List<string> ReadRecentCases()
        {
            var cases = new List<string>();
            try
            {
                if (!File.Exists(_settingsPath))
                    return cases;

                foreach (var line in File.ReadAllLines(_settingsPath))
                {
                    // Rows without '=' or starting with it are skipped; only the value is trimmed,
                    // and the key compare ignores case.
                    var separator = line.IndexOf('=');
                    if (separator <= 0)
                        continue;

                    var key = line.Substring(0, separator);
                    var value = line.Substring(separator + 1).Trim();
                    // A case whose CaseManifest.json is gone is skipped here and disappears from
                    // the file at the next Save.
                    if (string.Equals(key, "RecentCase", StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(Path.Combine(value, "CaseManifest.json")))
                    {
                        cases.Add(value);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }

            return cases;
        }

        private string ReadValue(string key)
        {
            try
            {
                if (!File.Exists(_settingsPath))
                    return null;

                // The whole file is read on each call and the first matching row wins; a missing
                // file or an error yields null.
                foreach (var line in File.ReadAllLines(_settingsPath))
                {
                    var separator = line.IndexOf('=');
                    if (separator <= 0)
                        continue;

                    var rowKey = line.Substring(0, separator);
                    if (string.Equals(rowKey, key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(separator + 1).Trim();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }

            return null;
        }
    }
}
