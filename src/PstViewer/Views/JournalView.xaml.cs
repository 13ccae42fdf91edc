/*
 * Code-behind for the journal view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace PstViewer.Views
{
    // Journal View
    public partial class JournalView : UserControl
    {
        public JournalView()
        {
            InitializeComponent();
        }
    }
}
