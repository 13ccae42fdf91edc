using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PstViewer.Application;
using PstViewer.Services;
using PstViewer.Themes;

namespace PstViewer.ViewModels
{
    /// <summary>
    /// The main window's model: the sections, the queue of PST files to process, opening and
    /// closing cases, the theme, and the About, licence and exit commands.
    /// </summary>
    public sealed partial class WizardShellViewModel : ObservableObject, IDisposable
    {
        private readonly WpfDialogService _dialogs;
        private readonly IUserSettingsService _settings;
        private readonly IDiagnosticLogger _logger;
        private readonly LicenseStateService _license;
        private readonly List<string> _pendingPstPaths = new List<string>();

        [ObservableProperty]
        private string _currentSection = "Start";

        public WizardShellViewModel(MainViewModel viewer, WpfDialogService dialogs, IUserSettingsService settings, IDiagnosticLogger logger, LicenseStateService license)
        {
            Viewer = viewer;
            _dialogs = dialogs;
            _settings = settings;
            _logger = logger;
            _license = license;
            Viewer.SectionRequested += SetNavSection;
            RecentCases = new ObservableCollection<string>(settings.RecentCases);
        }

        public MainViewModel Viewer { get; }
        public ObservableCollection<string> RecentCases { get; }
        public string LicenseStatus { get { return _license.StatusText; } }

        public void SetNavSection(string section) { CurrentSection = section; RefreshRecentCases(); }

        public void AddPstPaths(IEnumerable<string> paths)
        {
            foreach (var path in paths)
                if (!_pendingPstPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                    _pendingPstPaths.Add(path);
        }

        /// <summary>
        /// Processes the queued PST files into the open case, or a new one, then shows the
        /// explorer.
        /// </summary>
        public async Task StartProcessingAsync()
        {
            if (_pendingPstPaths.Count == 0 || Viewer.IsBusy)
                return;
            var paths = _pendingPstPaths.ToList();
            _pendingPstPaths.Clear();
            _logger.Info("PST_BATCH_STARTED", "StartProcessing", paths.Count + " PST file(s) queued for processing.");
            await Viewer.ProcessPstFilesAsync(paths);
            if (Viewer.HasOpenCase)
                SetNavSection("Explorer");
        }

        [RelayCommand]
        private Task AddPstFiles()
        {
            AddPstPaths(_dialogs.PickPstFiles());
            return StartProcessingAsync();
        }

        [RelayCommand]
        private Task OpenCase()
        {
            string folder = _dialogs.PickFolder("Open a case folder");
            return folder == null ? Task.CompletedTask : OpenRecentCase(folder);
        }

        [RelayCommand]
        private async Task OpenRecentCase(string casePath)
        {
            await Viewer.OpenCaseExternalAsync(casePath);
            if (Viewer.HasOpenCase)
                SetNavSection("Explorer");
        }

        [RelayCommand]
        private void CloseCase()
        {
            Viewer.CloseCase();
            SetNavSection("Start");
        }

        [RelayCommand]
        private void ToggleTheme()
        {
            ThemeManager.Toggle();
            _settings.Theme = ThemeManager.Current.ToString();
            _settings.Save();
        }

        [RelayCommand]
        private void About() { _dialogs.ShowAbout(); }

        [RelayCommand]
        private void ActivateLicense() { _dialogs.ShowActivateLicense(); }

        [RelayCommand]
        private void Exit() { System.Windows.Application.Current.MainWindow?.Close(); }

        private void RefreshRecentCases()
        {
            RecentCases.Clear();
            foreach (var path in _settings.RecentCases)
                RecentCases.Add(path);
        }

        public void Dispose() { Viewer.Dispose(); }
    }
}
