/*
 * Code-behind for the main window. Dragging and dropping .pst files or folders feeds the shell
 * view model's queue and starts processing. Closing the window goes through an exit confirmation
 * before the shell is disposed, and Escape cancels a busy viewer operation. Each of these paths
 * reaches the view model through DataContext and does nothing unless it is a WizardShellViewModel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PstViewer.ViewModels;
using PstViewer.Views;

namespace PstViewer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set once the user confirms exit, so any later Closing event skips the prompt and only
        /// disposes the shell.
        /// </summary>
        private bool _exitConfirmed;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // The drop is accepted when at least one item is a .pst file or a folder, so other
                // files in the same drag do not block it.
                if (files != null && files.Any(f =>
                    f.EndsWith(".pst", StringComparison.OrdinalIgnoreCase) ||
                    Directory.Exists(f)))
                {
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;
                    return;
                }
            }

            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// As an async void event handler, an exception thrown by StartProcessingAsync after its
        /// first await reaches the dispatcher's unhandled-exception handler.
        /// </summary>
        private async void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && DataContext is WizardShellViewModel shellVM)
                {
                    var pstPaths = new List<string>();
                    foreach (var file in files)
                    {
                        // The extension test ignores case, and anything that is neither a .pst
                        // file nor a folder is skipped.
                        if (file.EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
                        {
                            pstPaths.Add(file);
                        }
                        else if (Directory.Exists(file))
                        {
                            try
                            {
                                // Folders are searched recursively, so a large tree can take time
                                // on the UI thread before processing starts. Subfolders that
                                // cannot be read are passed over, and the rest of the tree is kept.
                                pstPaths.AddRange(Directory.GetFiles(file, "*.pst", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }));
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(ex);
                                // Ignore directories we can't read
                            }
                        }
                    }

                    // Nothing is queued or started when the drop yields no .pst files, for example
                    // when an empty folder is dropped.
                    if (pstPaths.Count > 0)
                    {
                        shellVM.AddPstPaths(pstPaths);
                        await shellVM.StartProcessingAsync();
                    }
                }
            }
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            try
            {
                if (_exitConfirmed)
                {
                    if (DataContext is WizardShellViewModel shellVM)
                    {
                        shellVM.Dispose();
                    }
                    return;
                }

                var exitDialog = new ExitConfirmDialog();
                // Owner is set only while this window is visible, because WPF rejects an owner
                // window that has not been shown.
                if (IsVisible)
                {
                    exitDialog.Owner = this;
                }

                if (exitDialog.ShowDialog() == true)
                {
                    _exitConfirmed = true;
                    if (DataContext is WizardShellViewModel shellVM)
                    {
                        shellVM.Dispose();
                    }
                    return;
                }

                // Choosing Cancel, or closing the dialog any other way, keeps the window open.
                e.Cancel = true;
            }
            catch
            {
                // If anything above throws, the close goes ahead rather than leaving a window that
                // cannot be closed.
                e.Cancel = false;
            }
        }

        private void Window_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape is consumed only when the viewer is busy and its cancel command can run;
            // otherwise the key passes on to other handlers.
            if (e.Key == Key.Escape &&
                DataContext is WizardShellViewModel shellVM &&
                shellVM.Viewer.IsBusy &&
                shellVM.Viewer.CancelOperationCommand.CanExecute(null))
            {
                shellVM.Viewer.CancelOperationCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
