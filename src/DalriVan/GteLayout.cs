using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalriVan
{
    /// <summary>A gift-map row: the row grid on a background that follows the theme.</summary>
    public sealed class GridWrap : Grid
    {
        public GridWrap(Grid grid, bool light)
        {
            Children.Add(grid);
            Background = light ? new SolidColorBrush(Color.FromArgb(0x10, 0, 0, 0)) : new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
            Margin = new Thickness(0, 2, 0, 2);
        }
    }

    public static class GteGridExt
    {
        /// <summary>Gives the grid's first column a fixed width (the left card of the Game To Earn page).</summary>
        public static Grid WithLeft(Grid grid, double width)
        {
            if (grid.ColumnDefinitions.Count > 0) grid.ColumnDefinitions[0].Width = new GridLength(width);
            return grid;
        }
    }
}
