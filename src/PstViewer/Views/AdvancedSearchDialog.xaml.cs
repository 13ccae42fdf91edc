/*
 * Search results dialog in which double-clicking a row runs the view model's navigate command and
 * then closes the dialog. Escape or the close button closes it without navigating.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PstViewer.ViewModels;

namespace PstViewer.Views
{
    public partial class AdvancedSearchDialog : Window
    {
        public AdvancedSearchDialog()
        {
            InitializeComponent();
        }

        private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var viewModel = DataContext as AdvancedSearchViewModel;
            // A double-click does nothing when there is no selected result or when the data
            // context is of another type.
            if (viewModel is not null && viewModel.SelectedSearchResult is not null)
            {
                // The command takes no parameter and works from the view model's
                // SelectedSearchResult.
                viewModel.NavigateToResultCommand.Execute(null);
                Close();
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
