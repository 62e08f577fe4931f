/*
 * Hides the grid columns beyond the requested count by giving them zero width, then shrinks the
 * frame's right padding to suit the narrower popup.
 */
using System.Linq;
using Xamarin.Forms;

namespace ManagerAPP
{
    public partial class ReviewPeriodPopupMenu : ContentView
    {
        public ReviewPeriodPopupMenu(int columns = 4)
        {
            InitializeComponent();

            var delta = grid.ColumnDefinitions.Count - columns;
            for (var i = columns; i < grid.ColumnDefinitions.Count; i++)
            {
                grid.ColumnDefinitions.ElementAt(i).Width = new GridLength(0);
            }

            // With 6 grid columns and 4 requested, delta is 2 and right padding drops by 4;
            // requesting at least the defined count leaves both unchanged.
            if (delta > 0)
            {
                var padding = frame.Padding;
                padding.Right -= delta * 2;
                frame.Padding = padding;
            }
        }
    }
}
