/*
 * Code-behind for the contacts view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace PstViewer.Views
{
    // Contacts View
    public partial class ContactsView : UserControl
    {
        public ContactsView()
        {
            InitializeComponent();
        }
    }
}
