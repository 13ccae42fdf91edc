/*
 * Code-behind for the notes view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace PstViewer.Views
{
    // Notes View
    public partial class NotesView : UserControl
    {
        public NotesView()
        {
            InitializeComponent();
        }
    }
}
