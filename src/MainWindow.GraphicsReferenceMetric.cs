/*
 * Builds one metric tile for the graphics reference view. An 89-high, clipped two-column grid
 * holds a right-aligned art strip behind everything, an icon in the fixed 57-wide first column,
 * and a label/value/note text stack in the star-width second column. The finished grid is handed
 * to GameLoopReferenceSurface, which produces the returned Border.
 */
using GameloopFix;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WpfColor = System.Windows.Media.Color;

namespace GameloopFix
{
    public sealed partial class MainWindow : System.Windows.Window
    {
        private System.Windows.Controls.Border GraphicsReferenceMetric(string label, string value, string note, string icon)
        {
            System.Windows.Controls.Grid grid = new System.Windows.Controls.Grid { Height = 89.0, ClipToBounds = true };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(57.0) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star) });
            double width;
            System.Windows.Shapes.Rectangle fill;
            int xFor;
            // Picks the X origin of the art rectangle from the label. The three known labels get
            // fixed offsets; any other label, null included, falls to default. For example, "LOBBY
            // FPS" gives a Rect of (1160, 301, 135, 100).
            switch (label)
            {
            case "BATTLE FPS":
                xFor = 455; break;
            case "BATTLE QUALITY":
                xFor = 800; break;
            case "LOBBY FPS":
                xFor = 1160; break;
            default:
                xFor = 1500; break;
            }
            width = xFor;
            // The 135 width matches the width of the art rectangle below.
            fill = new System.Windows.Shapes.Rectangle { Width = 135.0, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            fill.Fill = GraphicsReferenceArt(new System.Windows.Rect(width, 301.0, 135.0, 100.0), 0.8);
            fill.OpacityMask = GraphicsArtFade();
            // The art ignores hit testing, so input goes to whatever lies beneath it.
            fill.IsHitTestVisible = false;
            System.Windows.Shapes.Rectangle art = fill;
            // The art spans both columns and is added before the icon and text, so it draws
            // underneath them at the tile's right edge.
            System.Windows.Controls.Grid.SetColumnSpan(art, 2);
            grid.Children.Add(art);
            System.Windows.FrameworkElement iconView = Icon(icon, 36.0, "#F3193D", false);
            iconView.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            grid.Children.Add(iconView);
            System.Windows.Controls.StackPanel textColumn = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.TextBlock labelText = T(label, 11.0, "#F0F5F8");
            labelText.FontWeight = System.Windows.FontWeights.SemiBold;
            textColumn.Children.Add(labelText);
            System.Windows.Controls.TextBlock valueText = T(value, 22.0, "#FFFFFF");
            valueText.FontWeight = System.Windows.FontWeights.Bold;
            valueText.Margin = new System.Windows.Thickness(0.0, 3.0, 0.0, 2.0);
            textColumn.Children.Add(valueText);
            textColumn.Children.Add(T(note, 10.0, "#A5BAC5"));
            // Column 1 is the star column, so the text takes whatever width is left after the
            // 57-wide icon column.
            System.Windows.Controls.Grid.SetColumn(textColumn, 1);
            grid.Children.Add(textColumn);
            return GameLoopReferenceSurface(grid, new System.Windows.Thickness(14.0, 9.0, 10.0, 9.0), new System.Windows.Thickness(0.0, 0.0, 10.0, 0.0), true);
        }
    }
}
