/*
 * Attachments page in which the row check boxes and the header check box copy their checked state
 * into AttachmentSelectionItem.IsSelected from click handlers. The header box applies one state to
 * every item in the grid.
 */
using System.Windows.Controls;
using PstViewer.Models;

namespace PstViewer.Views
{
    public partial class AttachmentsPageView : UserControl
    {
        public AttachmentsPageView()
        {
            InitializeComponent();
        }

        private void AttachmentSelection_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.CheckBox checkBox &&
                checkBox.DataContext is AttachmentSelectionItem item)
            {
                // An indeterminate (null) IsChecked counts as not selected.
                item.IsSelected = checkBox.IsChecked == true;
            }
        }

        private void SelectAllAttachments_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.CheckBox headerCheckBox)
            {
                return;
            }

            var selected = headerCheckBox.IsChecked == true;
            // Items is the grid's current view, so any filter applied to it limits which
            // attachments the header changes, and rows that are not AttachmentSelectionItem are
            // skipped.
            foreach (var item in AttachmentsGrid.Items)
            {
                if (item is AttachmentSelectionItem attachment)
                {
                    attachment.IsSelected = selected;
                }
            }
        }
    }
}
