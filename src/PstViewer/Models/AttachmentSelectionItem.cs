using CommunityToolkit.Mvvm.ComponentModel;
using PstViewer.Domain;

namespace PstViewer.Models
{
    /// <summary>
    /// An attachment row of the attachments page; the selected rows are the ones a full export
    /// started there copies.
    /// </summary>
    public sealed partial class AttachmentSelectionItem : ObservableObject
    {
        [ObservableProperty]
        private bool _isSelected;

        public AttachmentSelectionItem(AttachmentRecord attachment)
        {
            Attachment = attachment;
        }

        public AttachmentRecord Attachment { get; }
    }
}
