/*
 * Exit confirmation for the main window, in which Exit sets DialogResult to true and Cancel sets
 * it to false; setting DialogResult closes the modal dialog.
 */
using System.Windows;

namespace PstViewer.Views
{
    public partial class ExitConfirmDialog : Window
    {
        public ExitConfirmDialog()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
