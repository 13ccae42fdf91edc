/*
 * Dialog whose code-behind only closes it, either from a button or from the Escape key, which is
 * then marked handled.
 */
using System.Windows;

namespace PstViewer.Views
{
    public partial class ActivateLicenseDialog : Window
    {
        public ActivateLicenseDialog()
        {
            InitializeComponent();
        }

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
