/*
 * Code-behind for the calendar view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace PstViewer.Views
{
    // Calendar View
    public partial class CalendarView : UserControl
    {
        public CalendarView()
        {
            InitializeComponent();
        }
    }
}
