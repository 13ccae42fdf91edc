/*
 * Wraps the WPF file and folder pickers and the program's modal windows. Each picker opens where
 * the matching setting in IUserSettingsService points and, when the user confirms, writes the
 * choice back so the next picker starts from it. A cancelled picker returns an empty array or null
 * and leaves the setting unchanged. Message boxes are passed to ThemedMessageDialog, and the other
 * dialogs go through Show, which makes the main window their owner only while it is visible.
 */
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using PstViewer.ViewModels;
using PstViewer.Views;

namespace PstViewer.Services
{
    /// <summary>
    /// Pickers that start in, and remember, the settings' folders; confirmations and errors
    /// through ThemedMessageDialog; and the program's dialogs, owned by the main window.
    /// </summary>
    public sealed class WpfDialogService
    {
        private readonly IUserSettingsService _settings;

        public WpfDialogService(IUserSettingsService settings)
        {
            _settings = settings;
        }

        public string[] PickPstFiles()
        {
            var dialog = new OpenFileDialog { Title = "Add PST files", Filter = "Outlook data files (*.pst)|*.pst", Multiselect = true, InitialDirectory = _settings.LastPstFolder ?? string.Empty };
            // ShowDialog returns a nullable bool, so both false and null count as a cancel.
            if (dialog.ShowDialog(Owner()) != true)
                return new string[0];
            // Only the first chosen path is stored, even when several files are picked.
            _settings.LastPstFolder = dialog.FileNames.First();
            return dialog.FileNames;
        }

        public string PickFolder(string title)
        {
            var dialog = new OpenFolderDialog { Title = title, InitialDirectory = _settings.LastSelectedLocation ?? string.Empty };
            if (dialog.ShowDialog(Owner()) != true)
                return null;
            _settings.LastSelectedLocation = dialog.FolderName;
            return dialog.FolderName;
        }

        public string PickSaveFile(string title, string fileName, string filter)
        {
            var dialog = new SaveFileDialog { Title = title, FileName = fileName, Filter = filter, InitialDirectory = _settings.LastSelectedLocation ?? string.Empty };
            if (dialog.ShowDialog(Owner()) != true)
                return null;
            _settings.LastSelectedLocation = dialog.FileName;
            return dialog.FileName;
        }

        public bool Confirm(string message, string title) { return ThemedMessageDialog.Confirm(message, title); }

        public void ShowError(string message, string title = "PST Viewer") { ThemedMessageDialog.ShowError(message, title); }

        public void ShowAbout() { Show(new AboutDialog()); }

        public void ShowActivateLicense() { Show(new ActivateLicenseDialog()); }

        public void ShowExport(MainViewModel viewModel) { Show(new ExportDialog { DataContext = viewModel }); }

        public void ShowAdvancedSearch(AdvancedSearchViewModel viewModel) { Show(new AdvancedSearchDialog { DataContext = viewModel }); }

        /// <summary>
        /// Gives null when there is no current Application or it has no main window yet.
        /// </summary>
        private static Window Owner() { return System.Windows.Application.Current?.MainWindow; }

        private static void Show(Window dialog)
        {
            var owner = Owner();
            // A hidden or missing main window cannot own the dialog, so the dialog is then shown
            // without an owner.
            if (owner != null && owner.IsVisible)
                dialog.Owner = owner;
            dialog.ShowDialog();
        }
    }
}
