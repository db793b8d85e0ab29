/*
 * Builds parts of the main window in code: a session controls panel, two decorative vector
 * backdrops and the styling for a navigation button. The session panel writes each change straight
 * to sessionPreferences and saves it, and the monitoring switch also changes the timer interval.
 * Both backdrops draw shapes at fixed coordinates on a fixed-size Canvas, with a few index-based
 * formulas for scattered marks. Each one is wrapped in a Viewbox that stretches it to its host and
 * ignores mouse hits. The output of every art call is the same for the same input.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Automation;
using System.Windows.Media.Effects;
using WinMessageBox = System.Windows.MessageBox;
using WinMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;
using WinRegistry = Microsoft.Win32.Registry;
using WinRegistryKey = Microsoft.Win32.RegistryKey;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    private void GameLoopReferenceSession()
    {
        var shell = new StackPanel();
        // The panel is wrapped and added to body first; shell is filled afterwards, and the live
        // visual tree picks those children up.
        body.Children.Add(
            GameLoopReferenceSurface(shell,
                new Thickness(17, 10, 17, 10), new Thickness(0, 0, 0, 9), true));
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
        header.Children.Add(Icon("gear", 23, "#EE173A", false));
        var headerCopy = T("Session controls", 15, "#ECECEF");
        headerCopy.FontWeight = FontWeights.Bold; headerCopy.Margin = new Thickness(10, 1, 10, 0);
        header.Children.Add(headerCopy);
        header.Children.Add(T("Fine tune behavior and performance for this session.", 10, "#A3B7C2"));
        shell.Children.Add(header);
        // Four columns for the four controls added below, so they share one row in equal-width
        // cells.
        var controls = new UniformGrid { Columns = 4 };
        shell.Children.Add(controls);
        var chooseApps = B("Choose session apps", ConfigureApps);
        chooseApps.MinHeight = 36; chooseApps.Margin = new Thickness(0, 0, 8, 0);
        controls.Children.Add(chooseApps);
        var priority = new ComboBox
        {
            ItemsSource = RendererPriorityBlocked ? new object[] { "Protected / unavailable" } : new object[] { "Normal", "AboveNormal", "High" },
            SelectedItem = RendererPriorityBlocked ? "Protected / unavailable" : sessionPreferences.Priority,
            IsEnabled = !RendererPriorityBlocked
        };
        priority.MinHeight = 36; priority.Margin = new Thickness(0, 0, 8, 0);
        // The handler is attached after SelectedItem is set in the initializer, so the initial
        // selection does not trigger a save. The pattern check keeps the placeholder string from
        // ever being saved as a priority.
        priority.SelectionChanged += (_, _) => { if (priority.SelectedItem is string selected && selected is "Normal" or "AboveNormal" or "High") { sessionPreferences.Priority = selected; sessionPreferences.Save(); } };
        AutomationProperties.SetName(priority, "Renderer priority");
        controls.Children.Add(priority);
        var lightweight = SwitchCheck("Lightweight monitoring", sessionPreferences.Lightweight, value =>
        {
            sessionPreferences.Lightweight = value;
            sessionPreferences.Save();
            // Lightweight mode polls every 3 seconds instead of every 1.
            timer.Interval = TimeSpan.FromSeconds(value ? 3 : 1);
        });
        lightweight.Margin = new Thickness(4, 0, 4, 0);
        controls.Children.Add(lightweight);
        var moreControls = new Expander
        {
            Header = "More session controls",
            Foreground = Brush("#DCE8EF")
        };
        moreControls.VerticalAlignment = VerticalAlignment.Center;
        var moreStack = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // SessionControls fills the stack. An Expander starts collapsed, so these controls stay
        // hidden until the user opens it.
        SessionControls(moreStack);
        moreControls.Content = moreStack;
        controls.Children.Add(moreControls);
    }
    private static Viewbox ReferenceAngleArt(double height)
    {
        // Every coordinate below is in this 1460 by 140 space. The Viewbox scales the whole space
        // at the end.
        var art = new Canvas { Width = 1460, Height = 140 };
        art.Children.Add(new Rectangle { Width = 1460, Height = 140, Fill = new LinearGradientBrush(Brush("#05090D").Color, Brush("#090A0F").Color, 0) });
        // Center and radii are fractions of the filled rectangle. The middle stop uses a third of
        // the alpha: for 75 that is 25 at offset 0.36, then it fades to clear.
        RadialGradientBrush Glow(byte alpha, double cx, double cy, double rx, double ry) =>
            new(new GradientStopCollection { new(Color.FromArgb(alpha, 255, 0, 42), 0), new(Color.FromArgb((byte)(alpha / 3), 166, 0, 29), 0.36), new(Color.FromArgb(0, 80, 0, 15), 1) })
            { Center = new Point(cx, cy), GradientOrigin = new Point(cx, cy), RadiusX = rx, RadiusY = ry };
        // Centered at x .52 and y 1, so this glow rises from the bottom edge near x 759.
        art.Children.Add(new Rectangle { Width = 1460, Height = 140, Fill = Glow(75, .52, 1, .47, .9) });
        art.Children.Add(new Rectangle { Width = 1460, Height = 140, Fill = Glow(83, .92, .85, .25, .9) });
        // Each entry is path data, a colour and an opacity. Most shapes are four-point bands whose
        // top and bottom x differ, giving the slanted stripes.
        foreach (var (data, color, opacity) in new[]{("M0,0 L175,0 25,140 0,140Z", "#080C12", 1.0),("M125,0 L365,0 215,140 0,140Z", "#17070C", .62),("M245,0 L260,0 112,140 97,140Z", "#D90730", .76),("M280,0 L285,0 137,140 132,140Z", "#FF2346", .80),("M345,0 L350,0 202,140 197,140Z", "#9E0B25", .66),("M570,0 L720,0 570,140 420,140Z", "#15070D", .45),("M695,0 L960,0 1090,140 825,140Z", "#19060D", .70),("M795,0 L806,0 940,140 929,140Z", "#DD1035", .86),("M823,0 L829,0 963,140 957,140Z", "#FF2449", .82),("M1250,0 L1460,0 1310,140 1140,140Z", "#16060D", .70),("M1396,0 L1410,0 1260,140 1246,140Z", "#D60C30", .80),("M1445,0 L1451,0 1301,140 1295,140Z", "#FF3150", .80)})
            art.Children.Add(new Path { Data = Geometry.Parse(data), Fill = Brush(color), Opacity = opacity });
        // Each line drops 150 units left over the full height. A start such as 340 (divisible by
        // 20) is bright; 350 is dim. Starts divisible by 30, such as 360, are drawn at 1.2 thick.
        foreach (var start in new[] { 340.0,350,360,370,380,390,795,805,815,825,835,845,1070,1080,1090,1100,1270,1280,1290,1300 })
            art.Children.Add(new Line { X1 = start, Y1 = 0, X2 = start - 150, Y2 = 140, Stroke = Brush(start % 20 == 0 ? "#B91431" : "#641020"), StrokeThickness = start % 30 == 0 ? 1.2 : .6, Opacity = start % 20 == 0 ? .42 : .28 });
        for (var index = 0; index < 56; index++)
        {
            // The modulo runs on index*43, not on 43 alone. For index 3, y = 24 + 129 % 93 = 60
            // and x = 591.5. The x values run from 560 to 1137.5.
            double x = 560 + index * 10.5, y = 24 + index * 43 % 93;
            art.Children.Add(new Line { X1 = x, Y1 = y, X2 = x + 24, Y2 = y + 22, Stroke = Brush(index % 6 == 0 ? "#FC1742" : "#6A0C22"), StrokeThickness = index % 6 == 0 ? 1.3 : .65, Opacity = index % 6 == 0 ? .61 : .37 });
            // On every fourth index, a short stroke slanting the other way crosses the dash.
            if (index % 4 == 0) art.Children.Add(new Line { X1 = x + 7, Y1 = y + 11, X2 = x + 25, Y2 = y - 8, Stroke = Brush("#92112B"), StrokeThickness = .65, Opacity = .48 });
        }
        // Drawn at y 139 with thickness 2, so the accent stays within the 140-high canvas.
        art.Children.Add(new Line { X1 = 630, Y1 = 139, X2 = 960, Y2 = 139, Stroke = Brush("#FF2147"), StrokeThickness = 2, Opacity = .9 });
        for (var index = 0; index < 44; index++)
        {
            // For index 7, x = 550 + 959 % 830 = 679 and y = 22 + 329 % 112 = 127. The x values
            // stay between 550 and 1379.
            double x = 550 + index * 137 % 830, y = 22 + index * 47 % 112;
            double diameter = index % 7 == 0 ? 2.1 : .9;
            var dot = new Ellipse { Width = diameter, Height = diameter, Fill = Brush(index % 5 == 0 ? "#FF244A" : "#9D1933"), Opacity = index % 3 == 0 ? .72 : .37 };
            Canvas.SetLeft(dot, x); Canvas.SetTop(dot, y); art.Children.Add(dot);
        }
        // Stretch.Fill scales width and height separately, so the art distorts to fill the given
        // height and the available width.
        return new Viewbox { Child = art, Stretch = Stretch.Fill, Height = height, HorizontalAlignment = HorizontalAlignment.Stretch, IsHitTestVisible = false };
    }
    private static Viewbox ReferenceSidebarArt()
    {
        var art = new Canvas { Width = 210, Height = 900 };
        art.Children.Add(new Rectangle { Width = 210, Height = 900, Fill = Brush("#070C12") });
        // The glow centres low on the right side, at .89 and .76, and is much wider than it is
        // tall.
        var breeze = new RadialGradientBrush(new GradientStopCollection { new(Color.FromArgb(110, 242, 0, 44), 0), new(Color.FromArgb(15, 140, 0, 29), .45), new(Color.FromArgb(0, 40, 0, 10), 1) }) { Center = new Point(.89, .76), GradientOrigin = new Point(.89, .76), RadiusX = .65, RadiusY = .28 };
        art.Children.Add(new Rectangle { Width = 210, Height = 900, Fill = breeze });
        // Three separate triangles share one geometry: one in the top-left corner and two on the
        // right edge.
        art.Children.Add(new Path { Data = Geometry.Parse("M0,0 L80,0 0,105Z M210,610 L210,740 145,685Z M210,763 L210,900 110,900Z"), Fill = Brush("#22060E"), Opacity = .85 });
        // These paths are stroked only and have no fill.
        foreach (var (pathData, thickness) in new[] { ("M0,30 L42,0", 1.0), ("M0,44 L57,0", .5), ("M0,630 L210,840", .8), ("M0,655 L210,865", .5), ("M149,900 L210,839", 1.2) })
            art.Children.Add(new Path { Data = Geometry.Parse(pathData), Stroke = Brush("#B61231"), StrokeThickness = thickness, Opacity = .67 });
        // No Height is set, so the art fills its container in both directions.
        return new Viewbox { Child = art, Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, IsHitTestVisible = false };
    }
    /// <summary>
    /// Changes the passed button in place and returns it inside a new Border.
    /// </summary>
    private static Border ReferenceNavButton(Button b, string name, string glyph)
    {
        // FindResource throws if no resource named NavigationButton is found.
        b.Style = (Style)Application.Current.FindResource("NavigationButton"); b.Height = 39; b.Margin = new Thickness(0, 1, 0, 1); b.Padding = new Thickness(20, 0, 6, 0); b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var icon = Icon(glyph, 20, "#C8D6DF", true); icon.Margin = new Thickness(0, 0, 15, 0); row.Children.Add(icon);
        // Only the "Advance Optimization" label gets 11 point instead of 12. Any label still too
        // long is cut with an ellipsis.
        row.Children.Add(new TextBlock { Text = name, FontSize = name == "Advance Optimization" ? 11 : 12, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        b.Content = row;
        // The button's content is a panel rather than a string, so the label is set here for
        // assistive tools.
        AutomationProperties.SetName(b, name);
        var container = new Border();
        container.Child = b;
        return container;
    }
}
