/*
 * Holds the main window's state for one case and routes every case action to CaseWorkspaceService.
 * The generated change hooks chain the explorer: a source loads its folders, a folder loads its
 * items, and an item loads its preview, recipients, attachments and review fields. Long work runs
 * through RunAsync, which allows one operation at a time. RunAsync shares one cancellation source
 * and _pauseGate so the Cancel and Pause commands can reach the work, and it reloads everything
 * with LoadCase when the work ends. Short actions run through Guarded, which shows any error in a
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PstViewer.Application;
using PstViewer.Domain;
using PstViewer.Infrastructure.Preview;
using PstViewer.Models;
using PstViewer.Services;

namespace PstViewer.ViewModels
{
    /// <summary>
    /// The case screens: processing with progress, pause and cancel; the explorer with its
    /// preview and review; the category and attachment sections; reports, full export, split,
    /// repair and delete, all through CaseWorkspaceService.
    /// </summary>
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        private readonly CaseWorkspaceService _cases;
        private readonly IHtmlPreviewService _preview;
        private readonly WpfDialogService _dialogs;
        private readonly IUserSettingsService _settings;
        private readonly LicenseStateService _license;
        /// <summary>
        /// The gate is passed to the indexing and split calls. It starts open; PauseResume closes
        /// and reopens it, and cancel and dispose open it so that paused work is not left blocked.
        /// </summary>
        private readonly ManualResetEventSlim _pauseGate = new ManualResetEventSlim(true);
        /// <summary>
        /// This is non-null only while RunAsync is running; its token goes to the work, and
        /// CancelOperation and Dispose cancel it.
        /// </summary>
        private CancellationTokenSource _operation;
        private bool _disposed;

        /// <summary>
        /// Cancel and PauseResume are enabled only while busy, so their CanExecute must be
        /// re-queried whenever this changes.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CancelOperationCommand), nameof(PauseResumeCommand))]
        private bool _isBusy;

        [ObservableProperty]
        private bool _isPaused;

        [ObservableProperty]
        private string _statusText;

        [ObservableProperty]
        private int _progressPercent;

        [ObservableProperty]
        private string _caseTitle = "No case open";

        [ObservableProperty]
        private PstSourceRecord _selectedSource;

        [ObservableProperty]
        private FolderRecord _selectedFolder;

        [ObservableProperty]
        private MessageRecord _selectedMessage;

        [ObservableProperty]
        private FlowDocument _previewDocument;

        [ObservableProperty]
        private ReviewState _reviewState;

        [ObservableProperty]
        private bool _isBookmarked;

        [ObservableProperty]
        private string _tags;

        [ObservableProperty]
        private string _notes;

        [ObservableProperty]
        private bool _includeAttachments = true;

        [ObservableProperty]
        private string _splitSourcePath;

        [ObservableProperty]
        private string _splitOutputFolder;

        /// <summary>
        /// This is the part size for SplitPst in megabytes; 2048 becomes 2048 × 1024 × 1024 =
        /// 2147483648 bytes.
        /// </summary>
        [ObservableProperty]
        private double _splitMaxMegabytes = 2048;

        public MainViewModel(CaseWorkspaceService cases, IHtmlPreviewService preview, WpfDialogService dialogs, IUserSettingsService settings, LicenseStateService license)
        {
            _cases = cases;
            _preview = preview;
            _dialogs = dialogs;
            _settings = settings;
            _license = license;
            // The fields are set directly, so no change hooks or notifications run during
            // construction; the preview starts with the document made for no item.
            _previewDocument = preview.CreateDocument(null);
            // The status line first shows the description of whatever reader DetectReader reports.
            _statusText = cases.DetectReader().Description;
        }

        /// <summary>
        /// Asks the shell to show a section, such as the explorer after a search result is chosen.
        /// </summary>
        public event Action<string> SectionRequested;

        /// <summary>
        /// The value is read from the service each time, so LoadCase raises the change notice after
        /// a case is opened, closed or deleted.
        /// </summary>
        public bool HasOpenCase { get { return _cases.HasOpenCase; } }
        public IReadOnlyList<ReviewState> ReviewStates { get; } = Enum.GetValues<ReviewState>();
        public ObservableCollection<PstSourceRecord> Sources { get; } = new ObservableCollection<PstSourceRecord>();
        public ObservableCollection<FolderRecord> Folders { get; } = new ObservableCollection<FolderRecord>();
        public ObservableCollection<MessageRecord> Messages { get; } = new ObservableCollection<MessageRecord>();
        public ObservableCollection<RecipientRecord> Recipients { get; } = new ObservableCollection<RecipientRecord>();
        public ObservableCollection<AttachmentRecord> Attachments { get; } = new ObservableCollection<AttachmentRecord>();
        public ObservableCollection<MessageRecord> CalendarItems { get; } = new ObservableCollection<MessageRecord>();
        public ObservableCollection<MessageRecord> ContactItems { get; } = new ObservableCollection<MessageRecord>();
        public ObservableCollection<MessageRecord> JournalItems { get; } = new ObservableCollection<MessageRecord>();
        public ObservableCollection<MessageRecord> NoteItems { get; } = new ObservableCollection<MessageRecord>();
        public ObservableCollection<AttachmentSelectionItem> AttachmentItems { get; } = new ObservableCollection<AttachmentSelectionItem>();

        /// <summary>
        /// Unless a case is open, creates one in the settings' output folder (else the store's
        /// default) named after the first PST, then adds and indexes each PST in turn.
        /// </summary>
        public Task ProcessPstFilesAsync(IReadOnlyList<string> paths)
        {
            // The paths must not be empty, because the case name comes from paths[0].
            return RunAsync(async token =>
            {
                if (!_cases.HasOpenCase)
                {
                    // A blank LastOutputBaseFolder falls back to the service default; for example,
                    // C:\Mail\archive.pst gives a case named archive.
                    var record = _cases.CreateCase(new NewCaseRequest { Name = Path.GetFileNameWithoutExtension(paths[0]), OutputBaseFolder = string.IsNullOrWhiteSpace(_settings.LastOutputBaseFolder) ? _cases.DefaultOutputBaseFolder : _settings.LastOutputBaseFolder });
                    _settings.AddRecentCase(record.RootPath);
                    // The new empty case is loaded before indexing so the screens show it at once.
                    LoadCase();
                }
                foreach (var path in paths)
                {
                    // Cancellation is checked between files, so a cancel stops the remaining files
                    // and RunAsync reports it.
                    token.ThrowIfCancellationRequested();
                    // A file that fails is reported and skipped so the others are still processed;
                    // the filter lets cancellation pass through to RunAsync.
                    try
                    {
                        var source = await _cases.AddAndIndexPstAsync(path, NewProgress(), _pauseGate, token);
                        StatusText = source.DisplayName + ": " + source.IndexStatus + ", " + source.MessageCount + " item(s), " + source.AttachmentCount + " attachment(s).";
                    }
                    catch (Exception exception) when (!(exception is OperationCanceledException))
                    {
                        _dialogs.ShowError(Path.GetFileName(path) + " could not be processed.\n\n" + exception.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Opens the case, adds it to the recent cases, and offers to rebuild the index of any
        /// source whose rows are missing.
        /// </summary>
        public Task OpenCaseExternalAsync(string casePath)
        {
            return RunAsync(async token =>
            {
                var record = _cases.OpenCase(casePath);
                _settings.AddRecentCase(record.RootPath);
                LoadCase();
                // The question is asked only when a source lacks index rows; declining leaves the
                // case open as it is.
                if (_cases.HasMissingSourceIndexes() && _dialogs.Confirm("Some sources of this case have no index rows. Rebuild them from the verified working copies now?", "Repair the case index"))
                {
                    await _cases.RepairMissingSourceIndexesAsync(NewProgress(), token);
                    StatusText = "The missing index rows were rebuilt.";
                }
            });
        }

        public void CloseCase()
        {
            _cases.CloseCase();
            // With no case open, LoadCase empties every list.
            LoadCase();
        }

        /// <summary>
        /// Selects the item's source, folder and row in the explorer and shows it.
        /// </summary>
        public void NavigateToMessage(MessageRecord message)
        {
            // Order matters here. Setting the source reloads Folders and setting the folder
            // reloads Messages, so each lookup searches the freshly loaded list. A missing match
            // gives null, which leaves the later lists empty.
            SelectedSource = Sources.FirstOrDefault(source => source.Id == message.SourceId);
            SelectedFolder = Folders.FirstOrDefault(folder => folder.LocalKey == message.FolderKey);
            SelectedMessage = Messages.FirstOrDefault(item => item.Id == message.Id);
            SectionRequested?.Invoke("Explorer");
        }

        partial void OnSelectedSourceChanged(PstSourceRecord value)
        {
            Reset(Folders, value == null ? null : _cases.GetFolders(value.Id));
            // The first folder that holds items is preferred over an empty root; setting it loads
            // that folder's items in turn.
            SelectedFolder = Folders.FirstOrDefault(folder => folder.ItemCount > 0) ?? Folders.FirstOrDefault();
        }

        partial void OnSelectedFolderChanged(FolderRecord value)
        {
            Reset(Messages, value == null ? null : _cases.GetAllMessages(value.LocalKey));
            // Picking the first item loads its preview; an empty folder gives null, which clears
            // the details.
            SelectedMessage = Messages.FirstOrDefault();
        }

        partial void OnSelectedMessageChanged(MessageRecord value)
        {
            // For null, the preview shows the empty document and the review fields reset to
            // NotReviewed, unbookmarked, with no tags or notes.
            PreviewDocument = _preview.CreateDocument(value);
            Reset(Recipients, value == null ? null : _cases.GetRecipients(value.Id));
            Reset(Attachments, value == null ? null : _cases.GetAttachments(value.Id));
            ReviewState = value?.ReviewState ?? ReviewState.NotReviewed;
            IsBookmarked = value?.IsBookmarked ?? false;
            Tags = value?.Tags;
            Notes = value?.Notes;
        }

        [RelayCommand]
        private void SaveReview()
        {
            // Held in a local so the same record is used throughout, even if the list change below
            // alters the selection.
            var message = SelectedMessage;
            if (message == null)
                return;
            Guarded(() =>
            {
                _cases.UpdateReview(new MessageReviewUpdate { MessageId = message.Id, ReviewState = ReviewState, IsBookmarked = IsBookmarked, Tags = Tags, Notes = Notes });
                // The in-memory record is changed only after the service accepts the update, so a
                // failed save leaves the list untouched.
                message.ReviewState = ReviewState;
                message.IsBookmarked = IsBookmarked;
                message.Tags = Tags;
                message.Notes = Notes;
                // Putting the same object back at its index raises a Replace change so bound views
                // redraw the row; reselecting afterwards keeps it selected.
                Messages[Messages.IndexOf(message)] = message;
                SelectedMessage = message;
                StatusText = "Review saved for \"" + message.Subject + "\".";
            });
        }

        [RelayCommand(CanExecute = nameof(IsBusy))]
        private void CancelOperation()
        {
            // This also opens the pause gate, so paused work can wake up and see the cancellation.
            _operation?.Cancel();
            _pauseGate.Set();
            IsPaused = false;
        }

        [RelayCommand(CanExecute = nameof(IsBusy))]
        private void PauseResume()
        {
            // Reset closes the gate and Set opens it, and IsPaused records which state it is in.
            if (IsPaused) _pauseGate.Set();
            else _pauseGate.Reset();
            IsPaused = !IsPaused;
            StatusText = IsPaused ? "Paused." : "Resumed.";
        }

        [RelayCommand]
        private void OpenAdvancedSearch()
        {
            if (_cases.HasOpenCase)
                _dialogs.ShowAdvancedSearch(new AdvancedSearchViewModel(_cases, this));
        }

        [RelayCommand]
        private void OpenExport()
        {
            if (_cases.HasOpenCase)
                _dialogs.ShowExport(this);
        }

        [RelayCommand]
        private void ExportPdf() { ExportReport("PDF report", "pdf", (path, items) => _cases.ExportPdf(path, items, SelectionDescription())); }

        [RelayCommand]
        private void ExportHtml() { ExportReport("HTML report", "html", (path, items) => _cases.ExportHtml(path, items, SelectionDescription())); }

        [RelayCommand]
        private void ExportCsv() { ExportReport("CSV file", "csv", (path, items) => _cases.ExportCsv(path, items)); }

        [RelayCommand]
        private Task FullExport()
        {
            // Full export takes every attachment of the case, while ExportSelectedAttachments
            // passes only the ticked ones.
            return _cases.HasOpenCase ? RunFullExportAsync(_cases.GetAttachments()) : Task.CompletedTask;
        }

        [RelayCommand]
        private Task ExportSelectedAttachments()
        {
            // An empty selection still runs the export, just with no attachments.
            return _cases.HasOpenCase ? RunFullExportAsync(AttachmentItems.Where(item => item.IsSelected).Select(item => item.Attachment).ToList()) : Task.CompletedTask;
        }

        [RelayCommand]
        private void BrowseSplitSource()
        {
            var files = _dialogs.PickPstFiles();
            if (files.Length > 0)
                SplitSourcePath = files[0];
        }

        [RelayCommand]
        private void BrowseSplitOutput()
        {
            // A cancelled picker returns null, which keeps the current folder.
            SplitOutputFolder = _dialogs.PickFolder("Choose the folder for the parts") ?? SplitOutputFolder;
        }

        [RelayCommand]
        private Task SplitPst()
        {
            return RunAsync(async token =>
            {
                // The byte count is truncated when cast; for example, 1.5 MB gives 1572864 bytes.
                var result = await _cases.SplitPstAsync(new PstSplitRequest { SourcePath = SplitSourcePath, OutputFolder = SplitOutputFolder, MaxPartSizeBytes = (long)(SplitMaxMegabytes * 1024 * 1024) }, NewProgress(), _pauseGate, token);
                StatusText = "Split into " + result.OutputFiles.Count + " part(s) holding " + result.MessageCount + " item(s).";
            });
        }

        [RelayCommand]
        private void DeleteCase()
        {
            // Nothing is touched when no case is open or the user declines.
            if (!_cases.HasOpenCase || !_dialogs.Confirm("Delete the case \"" + _cases.CurrentCase.Name + "\" with its working copies, index and audit files? The original PST files are not touched.", "Delete case"))
                return;
            // The root is read first so the recent-case entry can be removed once the case is
            // gone.
            string root = _cases.CurrentCase.RootPath;
            Guarded(() =>
            {
                _cases.DeleteCurrentCase();
                _settings.RemoveRecentCase(root);
                StatusText = "The case was deleted.";
            });
            // This runs even if the delete failed, so the screens show whatever state the service
            // is left in.
            LoadCase();
            SectionRequested?.Invoke("Start");
        }

        /// <summary>
        /// Unlicensed, the activation dialog opens instead of writing.
        /// </summary>
        private void ExportReport(string kind, string extension, Func<string, IReadOnlyList<MessageRecord>, ExportResult> export)
        {
            if (!_cases.HasOpenCase)
                return;
            if (!_license.IsLicensed)
            {
                _dialogs.ShowActivateLicense();
                return;
            }
            // The default name is the case name with the extension, and the filter has one
            // pattern, such as "PDF report (*.pdf)|*.pdf".
            string path = _dialogs.PickSaveFile("Export " + kind, _cases.CurrentCase.Name + "." + extension, kind + " (*." + extension + ")|*." + extension);
            // Only the items listed for the current folder are exported, as a copied list; a
            // cancelled picker writes nothing.
            if (path != null)
                Guarded(() => StatusText = "Wrote " + export(path, Messages.ToList()).OutputPath + ".");
        }

        private async Task RunFullExportAsync(IReadOnlyList<AttachmentRecord> attachments)
        {
            if (!_license.IsLicensed)
            {
                _dialogs.ShowActivateLicense();
                return;
            }
            // The folder is picked before RunAsync so a cancelled picker never marks the view
            // model busy.
            string folder = _dialogs.PickFolder("Choose the export folder");
            if (folder == null)
                return;
            await RunAsync(async token =>
            {
                // Progress posts to the UI thread that created it. A Total of 0 counts as done,
                // and integer division turns 30 of 120 into 25.
                var progress = new Progress<ExportProgressInfo>(value => ProgressPercent = value.Total == 0 ? 100 : value.Processed * 100 / value.Total);
                var summary = await _cases.ComprehensiveExportService.ExecuteExportAsync(new ExportRequest { OutputFolder = folder, IncludeAttachments = IncludeAttachments }, _cases.GetAllMessages(), attachments, _cases.CurrentCase, progress, token);
                // The export is recorded with its manifest path only after it completes; a cancel
                // or failure skips this.
                _cases.RecordFileExport("FULL_EXPORT_COMPLETED", "ComprehensiveExport", summary.ManifestPath);
                StatusText = "Exported " + summary.MessageCount + " item(s) and " + summary.AttachmentCount + " attachment(s) to " + summary.OutputFolder + ".";
            });
        }

        private string SelectionDescription()
        {
            return SelectedFolder == null ? "Current items" : "Items of folder " + SelectedFolder.FolderPath;
        }

        private IProgress<IndexProgress> NewProgress()
        {
            // Created on the UI thread so the callbacks update the bound properties there.
            return new Progress<IndexProgress>(value =>
            {
                ProgressPercent = value.Percent;
                StatusText = value.Phase + ": " + value.Message;
            });
        }

        /// <summary>
        /// One operation at a time; cancellation ends it quietly, any other failure is shown, and
        /// the case's screens are reloaded afterwards.
        /// </summary>
        private async Task RunAsync(Func<CancellationToken, Task> work)
        {
            // A request made while busy is dropped rather than queued, and its Task completes at
            // once.
            if (IsBusy)
                return;
            IsBusy = true;
            // Every operation starts unpaused, whatever state the previous one ended in.
            _pauseGate.Set();
            IsPaused = false;
            _operation = new CancellationTokenSource();
            try
            {
                await work(_operation.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, whether from the token or thrown by the work, ends with a status
                // line and no dialog.
                StatusText = "Cancelled.";
            }
            catch (Exception exception)
            {
                StatusText = exception.Message;
                _dialogs.ShowError(exception.Message);
            }
            finally
            {
                // Disposed here so the next run gets a fresh source; a later Cancel then finds
                // null and does nothing.
                _operation.Dispose();
                _operation = null;
                IsBusy = false;
                ProgressPercent = 0;
                // The reload runs after success, cancel and failure alike, so the lists show
                // whatever the work left behind.
                LoadCase();
            }
        }

        /// <summary>
        /// Runs a short synchronous action and shows any exception in a dialog instead of letting
        /// it reach the command.
        /// </summary>
        private void Guarded(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                _dialogs.ShowError(exception.Message);
            }
        }

        private void LoadCase()
        {
            bool open = _cases.HasOpenCase;
            CaseTitle = open ? _cases.CurrentCase.Name + (string.IsNullOrWhiteSpace(_cases.CurrentCase.Reference) ? string.Empty : " (" + _cases.CurrentCase.Reference + ")") : "No case open";
            OnPropertyChanged(nameof(HasOpenCase));
            // The current source id and folder key are kept so the reload can return to the same
            // place.
            string selectedSource = SelectedSource?.Id, selectedFolder = SelectedFolder?.LocalKey;
            Reset(Sources, open ? _cases.GetSources() : null);
            // If the old source is gone, the first source is used; a change of source reloads the
            // folders through its hook.
            SelectedSource = Sources.FirstOrDefault(source => source.Id == selectedSource) ?? Sources.FirstOrDefault();
            // The folder is restored only when the same source came back; otherwise the hook's
            // default folder stays.
            if (selectedFolder != null && SelectedSource?.Id == selectedSource)
                SelectedFolder = Folders.FirstOrDefault(folder => folder.LocalKey == selectedFolder) ?? SelectedFolder;
            Reset(CalendarItems, open ? Category("Calendar") : null);
            Reset(ContactItems, open ? Category("Contact") : null);
            Reset(JournalItems, open ? Category("Journal") : null);
            Reset(NoteItems, open ? Category("Note") : null);
            // The attachment items are rebuilt, so ticked selections are cleared on every reload.
            Reset(AttachmentItems, open ? _cases.GetAttachments().Select(attachment => new AttachmentSelectionItem(attachment)).ToList() : null);
        }

        private IReadOnlyList<MessageRecord> Category(string category)
        {
            // Each category list holds at most 100000 items.
            return _cases.SearchMessages(new SearchCriteria { Category = category, Limit = 100000 });
        }

        private static void Reset<T>(ObservableCollection<T> target, IEnumerable<T> items)
        {
            // A null sequence just empties the collection; items are added one at a time, raising
            // one change each.
            target.Clear();
            foreach (var item in items ?? Enumerable.Empty<T>())
                target.Add(item);
        }

        /// <summary>
        /// Closes the case once, however often the window and the application call it.
        /// </summary>
        public void Dispose()
        {
            // The _disposed flag turns any later call into a no-op.
            if (_disposed)
                return;
            _disposed = true;
            // Running work is cancelled and the gate opened so nothing stays paused while the
            // service is disposed.
            _operation?.Cancel();
            _pauseGate.Set();
            _cases.Dispose();
        }
    }
}
