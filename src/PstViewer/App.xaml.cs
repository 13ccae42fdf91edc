/*
 * Starts the WPF application. A lone telemetry switch is handled first and ends the process before
 * anything else is built. Otherwise a logger and three global exception handlers are registered,
 * and the theme is chosen from saved settings. The services and view models are then built by
 * hand, passed down through constructors, and the main window is shown with the shell view model
 * as its data context. A first argument naming a case folder or its manifest opens that case, and
 * an existing .pst path is queued and processed instead. OnExit disposes the shell, removes the
 * handlers and disposes the logger last.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PstViewer.Infrastructure.Pst;
using PstViewer.Infrastructure.Preview;
using PstViewer.Infrastructure.Reporting;
using PstViewer.Infrastructure.Storage;
using PstViewer.Application;
using PstViewer.Services;
using PstViewer.ViewModels;
using PstViewer.Views;

namespace PstViewer
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Assigned only when startup reaches the composition step, so it stays null if a telemetry
        /// switch ended startup or construction failed before that point, which is why OnExit uses
        /// null-conditional calls.
        /// </summary>
        private WizardShellViewModel? _shellViewModel;
        private SerilogDiagnosticLogger? _logger;
        /// <summary>
        /// Reentrancy flag for the dispatcher handler: 0 when idle and 1 while its error dialog is
        /// showing, switched atomically with Interlocked.
        /// </summary>
        private int _handlingUiException;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Returns before base.OnStartup, so no window, logger or handler exists when a
            // telemetry switch is handled.
            if (HandleTelemetryCommand(e.Args))
                return;

            base.OnStartup(e);

            try
            {
                var applicationRoot = AppDomain.CurrentDomain.BaseDirectory;
                _logger = new SerilogDiagnosticLogger();
                // The handlers are attached as soon as the logger exists so that failures during
                // the rest of construction can be logged, and they are detached again in OnExit.
                DispatcherUnhandledException += OnDispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

                // Load user settings early to determine theme
                var userSettings = new FileUserSettingsService();
                // Any saved theme other than "Dark" (case ignored), including a missing value,
                // gives the light theme.
                Themes.ThemeManager.Initialize(
                    string.Equals(userSettings.Theme, "Dark", StringComparison.OrdinalIgnoreCase)
                        ? Themes.AppTheme.Dark
                        : Themes.AppTheme.Light);

                NavigationFocusHelper.Initialize();

                var storage = new CaseFileStore();
                var sqlite = new SqliteCaseRepositoryFactory(_logger);
                var pstReader = new WorkerPstReader(_logger, applicationRoot);
                var report = new CaseReportService();
                var split = new PstSplitService(pstReader, _logger);
                var comprehensiveExport = new ComprehensiveExportService();
                var caseService = new CaseWorkspaceService(storage, sqlite, pstReader, report, _logger, split, comprehensiveExport);
                var preview = new SafeHtmlPreviewService();
                var dialogService = new WpfDialogService(userSettings);
                var licenseState = new LicenseStateService();
                var mainViewModel = new MainViewModel(caseService, preview, dialogService, userSettings, licenseState);

                _shellViewModel = new WizardShellViewModel(mainViewModel, dialogService, userSettings, _logger, licenseState);

                var window = new MainWindow { DataContext = _shellViewModel };
                MainWindow = window;
                // With this mode, closing the main window ends the application once no other
                // window remains open.
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                window.Show();

                // Only the first argument is examined, and any further arguments are ignored.
                if (e.Args is { Length: > 0 })
                {
                    var casePath = ResolveCasePath(e.Args[0]);
                    // The task is discarded, so this try block does not catch a failure that
                    // happens after the method's first await.
                    if (casePath is not null)
                        _ = OpenCaseFromCommandLineAsync(casePath);
                    else if (e.Args.Length > 0 && File.Exists(e.Args[0]) && e.Args[0].EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
                    {
                        _shellViewModel.AddPstPaths(new[] { e.Args[0] });
                        _ = _shellViewModel.StartProcessingAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while building services or the window shows an error and ends the
                // process with exit code -1.
                Views.ThemedMessageDialog.ShowError(
                    $"PST Viewer Pro + could not start.\n\n{ex.Message}",
                    "PST Viewer Pro + startup error");
                Shutdown(-1);
            }
        }

        private bool HandleTelemetryCommand(string[]? args)
        {
            // Only a command line of exactly one argument can be a telemetry switch, so zero or
            // several arguments fall through to normal startup.
            if (args is not { Length: 1 })
                return false;

            bool isInstall = string.Equals(args[0], "--telemetry-install", StringComparison.OrdinalIgnoreCase);
            bool isUninstall = string.Equals(args[0], "--telemetry-uninstall", StringComparison.OrdinalIgnoreCase);
            if (!isInstall && !isUninstall)
                return false;

            try
            {
                if (isInstall)
                    SelnoToTelemetry.OpenInstallPage();
                else
                    SelnoToTelemetry.OpenUninstallPage();
            }
            catch (Exception)
            {
                // Swallow exceptions to not block application close
            }
            // Shutdown is requested whether or not opening the page succeeded, and returning true
            // tells OnStartup to stop.
            Shutdown();
            return true;
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _logger?.Error("UI_UNHANDLED_EXCEPTION", "Dispatcher", e.Exception);
            // These two exception types are only logged, and returning leaves e.Handled false, so
            // the dispatcher's default unhandled-exception behaviour applies to them.
            if (e.Exception is OutOfMemoryException or AccessViolationException)
            {
                return;
            }

            // A second exception that arrives while the dialog is already up is logged above and
            // then left unhandled here.
            if (Interlocked.Exchange(ref _handlingUiException, 1) != 0)
            {
                return;
            }

            try
            {
                Views.ThemedMessageDialog.ShowError(
                    $"PST Viewer Pro + encountered an unexpected error and must close to protect the active case.\n\n{e.Exception.Message}",
                    "Unexpected error");
            }
            catch (Exception)
            {
                // Keep the original exception path below.
            }
            finally
            {
                // The flag is reset even if the dialog threw, so a later exception can show its
                // own dialog.
                Interlocked.Exchange(ref _handlingUiException, 0);
            }

            // Marking the exception handled replaces the default crash path with an orderly
            // shutdown using exit code -1.
            e.Handled = true;
            Shutdown(-1);
        }

        private void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so anything else is wrapped in a new
            // Exception carrying its string form.
            _logger?.Error(
                "DOMAIN_UNHANDLED_EXCEPTION",
                "AppDomain",
                e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
        }

        private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            _logger?.Error("TASK_UNOBSERVED_EXCEPTION", "TaskScheduler", e.Exception);
            // SetObserved keeps the exception from escalating under a runtime configured to throw
            // on unobserved task exceptions, so it is only logged.
            e.SetObserved();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // A disposal failure is logged so that the cleanup below still runs.
                _shellViewModel?.Dispose();
            }
            catch (Exception ex)
            {
                _logger?.Error("APP_DISPOSE_FAILED", "OnExit", ex);
            }

            DispatcherUnhandledException -= OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            _logger?.Dispose();
            base.OnExit(e);
        }

        private async Task OpenCaseFromCommandLineAsync(string casePath)
        {
            // The null-forgiving operator relies on this method being called only after OnStartup
            // has assigned _shellViewModel, and once the case has opened the view switches to the
            // Explorer section.
            await _shellViewModel!.Viewer.OpenCaseExternalAsync(casePath);
            _shellViewModel.SetNavSection("Explorer");
        }

        /// <summary>
        /// Accepts either a folder that contains CaseManifest.json or the path of that manifest
        /// itself (name compared ignoring case) and returns the case folder; anything else gives
        /// null. Example: "C:\Cases\A\CaseManifest.json" resolves to "C:\Cases\A".
        /// </summary>
        private static string? ResolveCasePath(string argument)
        {
            if (string.IsNullOrWhiteSpace(argument))
            {
                return null;
            }

            try
            {
                // Surrounding double quotes are stripped before the path is made absolute against
                // the current directory.
                var fullPath = Path.GetFullPath(argument.Trim('"'));
                if (Directory.Exists(fullPath) && File.Exists(Path.Combine(fullPath, "CaseManifest.json")))
                {
                    return fullPath;
                }

                if (File.Exists(fullPath) &&
                    string.Equals(Path.GetFileName(fullPath), "CaseManifest.json", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetDirectoryName(fullPath);
                }
            }
            catch (Exception)
            {
                // A stale or invalid argument must not crash startup.
            }

            return null;
        }
    }
}
