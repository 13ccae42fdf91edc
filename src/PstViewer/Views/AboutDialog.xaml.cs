/*
 * About box in which two buttons open fixed web pages through the shell, and Escape or a close
 * button closes the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace PstViewer.Views
{
    public partial class AboutDialog : Window
    {
        private const string WebsiteUrl = "https://vendor.example/";
        private const string PurchaseUrl = "https://vendor.example/buy/product";

        public AboutDialog()
        {
            InitializeComponent();
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute is required for a URL to open in its default handler, and a
                // failure such as having no registered browser is only traced.
                Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        private void BuyNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // Because this is the window's preview handler, Escape closes the dialog whichever
            // control has focus.
            if (e.Key == Key.Escape)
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
