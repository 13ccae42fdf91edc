/*
 * Window that closes on Escape but, unlike the other dialogs, leaves the key event unhandled after
 * closing.
 */
using System.Windows;
using System.Windows.Input;

namespace PstViewer.Views
{
    public partial class ExportDialog : Window
    {
        public ExportDialog()
        {
            InitializeComponent();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
