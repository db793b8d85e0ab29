/*
 * Builds the window's WPF visuals in code: vector icons from path markup, titled cards, chips,
 * stat tiles, label/value rows, switch checkboxes and a decorated panel surface. Icon feeds
 * PremiumTitle, which PremiumCard places inside a PremiumSurface and appends to the shared body
 * panel. Most helpers only return a new element for the caller to place. PremiumCard and
 * DividedRow also attach what they build, so the order of calls sets the on-screen order.
 * SwitchCheck needs the window's resources to hold the named switch style.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace GameloopFix;

public sealed partial class MainWindow
{
    /// <summary>
    /// Maps a key to path markup, draws it on a fixed 32 by 32 grid and scales it with a Viewbox.
    /// For example, size 25 renders the icon at 25/32 of its drawn size. Some icons answer to two
    /// keys.
    /// </summary>
    private static FrameworkElement Icon(string key, double size = 25, string color = "#FF2945", bool inheritNavigationForeground = true)
    {
        // Matching is exact and case-sensitive, so any key not listed, including an empty string,
        // falls through to the default geometry at the end.
        var data = key switch
        {
            "nav-home" => "M3 14L16 3L29 14 M6 12V29H13V20H19V29H26V12", "nav-gauge" => "M5 25A13 13 0 1 1 27 25 M8 26H24 M16 18L23 11 M18 18A2 2 0 1 1 14 18A2 2 0 1 1 18 18 M7 16H10 M10 8L12 10 M16 5V8 M22 8L20 10", "nav-sliders" => "M3 7H10 M16 7H29 M3 16H19 M25 16H29 M3 25H7 M13 25H29 M16 7A3 3 0 1 1 10 7A3 3 0 1 1 16 7 M25 16A3 3 0 1 1 19 16A3 3 0 1 1 25 16 M13 25A3 3 0 1 1 7 25A3 3 0 1 1 13 25", "nav-gamepad" or "gamepad" => "M9 9H23Q27 9 29 23Q30 28 26 28Q24 28 21 22H11Q8 28 5 28Q1 28 3 21L5 12Q6 9 9 9Z M9 13V21 M5 17H13 M24 14A1 1 0 1 1 22 14A1 1 0 1 1 24 14 M27 19A1 1 0 1 1 25 19A1 1 0 1 1 27 19", "gameloop" or "nav-gameloop" => "M4 6H28V23H4Z M16 23V28 M9 28H23 M13 10L21 14L13 19Z", "nav-live-monitor" => "M3 4H29V24H3Z M16 24V29 M9 29H23 M6 18L11 13L16 17L23 9L26 12", "nav-desktop" => "M2 5H22V21H2Z M12 21V27 M6 27H18 M25 4H31V28H25Z M27 8H29 M27 12H29 M27 24H29", "nav-database" => "M28 6A12 4 0 1 1 4 6A12 4 0 1 1 28 6 M4 6V26C4 31 28 31 28 26V6 M4 15C4 20 28 20 28 15 M4 23C4 28 28 28 28 23", "nav-globe" => "M29 16A13 13 0 1 1 3 16A13 13 0 1 1 29 16 M3 16H29 M16 3C8 10 8 22 16 29C24 22 24 10 16 3 M5 10H27 M5 22H27",
            "nav-broom" => "M25 3L16 15 M13 12L20 19 M13 12L3 24Q10 31 19 28L20 19Z M7 23L12 18 M11 26L16 21",
            "nav-download" => "M16 3V20 M9 13L16 20L23 13 M4 21V29H28V21",
            "chip" or "cpu" => "M6 6H26V26H6Z M11 11H21V21H11Z M10 2V6 M16 2V6 M22 2V6 M10 26V30 M16 26V30 M22 26V30 M2 10H6 M2 16H6 M2 22H6 M26 10H30 M26 16H30 M26 22H30",
            "nav-ram" or "ram" => "M3 8H29V25H3Z M7 25V29 M13 25V29 M19 25V29 M25 25V29 M7 12H12V20H7Z M15 12H20V20H15Z M24 12V20",
            "nav-gpu" or "gpu" => "M3 8H29V26H3Z M2 4V29 M9 26V29 M14 26V29 M15 17A4 4 0 1 1 7 17A4 4 0 1 1 15 17 M27 17A4 4 0 1 1 19 17A4 4 0 1 1 27 17",
            "monitor" => "M3 4H29V24H3Z M16 24V29 M9 29H23", "nav-wifi" or "net" => "M3 12Q16 -1 29 12 M7 17Q16 8 25 17 M11 22Q16 17 21 22 M17 27A1 1 0 1 1 15 27A1 1 0 1 1 17 27",
            "disk" => "M6 3H26V29H6Z M21 12A5 5 0 1 1 11 12A5 5 0 1 1 21 12 M11 24H21",
            "nav-play" or "play" => "M10 5L27 16L10 27Z",
            "shield" => "M16 3L27 8V17Q26 26 16 30Q6 26 5 17V8Z M10 16L14 20L22 11",
            "nav-document" or "file" => "M7 3H20L25 8V29H7Z M20 3V9H25 M11 15H21 M11 20H21", "folder" => "M3 8H13L16 11H29V27H3Z M3 12H29", "app-grid" => "M3 3H13V13H3Z M19 3H29V13H19Z M3 19H13V29H3Z M19 19H29V29H19Z", "rocket" => "M5 25L11 17Q13 8 27 4Q28 18 17 21L9 27Z M19 13A2 2 0 1 1 15 13A2 2 0 1 1 19 13 M7 22L3 29L10 25", "android" => "M6 12H26V25H6Z M10 12L6 6 M22 12L26 6 M12 7A1 1 0 1 1 10 7A1 1 0 1 1 12 7 M22 7A1 1 0 1 1 20 7A1 1 0 1 1 22 7 M3 15V23 M29 15V23 M11 25V30 M21 25V30",
            "tools" => "M7 24L19 12 M18 7L25 4L28 7L25 14L21 15 M5 22A4 4 0 1 1 13 22A4 4 0 1 1 5 22 M16 19L26 29 M21 18L29 26", "discord" => "M7 7Q16 3 25 7L28 24Q22 28 16 28Q10 28 4 24L7 7Z M10 16A2 2 0 1 1 14 16A2 2 0 1 1 10 16 M18 16A2 2 0 1 1 22 16A2 2 0 1 1 18 16 M10 10Q16 8 22 10",
            "fps120" => "M4 5H28V27H4Z M8 21L13 15L17 19L23 10", "fps90" => "M4 5H28V27H4Z M8 21L13 16L17 18L23 13", "ultra-hd" => "M3 7H29V24H3Z M9 28H23 M16 24V28 M9 12H23 M9 17H19", "hdr" => "M4 7H28V25H4Z M8 12H12V20H8Z M16 12H20V20H16Z M23 12H25", "restore" => "M6 11A12 12 0 1 1 4 19 M6 4V11H13 M16 9V17L22 21", "power" => "M18 2L6 18H15L12 30L27 13H18Z", "clock" => "M27 16A11 11 0 1 1 5 16A11 11 0 1 1 27 16 M16 8V16L22 20", "thermometer" => "M13 5A3 3 0 0 1 19 5V21A7 7 0 1 1 13 21Z M16 9V23 M16 26A2 2 0 1 1 16 22A2 2 0 1 1 16 26",
            "gauge" => "M3 23A13 13 0 1 1 29 23 M9 22L16 16L24 10 M16 16L19 20", "bar-chart" => "M4 28V19H9V28 M12 28V12H17V28 M20 28V5H25V28 M2 29H29", "download" => "M16 3V22 M9 15L16 22L23 15 M4 24V29H28V24", "upload" => "M16 29V9 M9 16L16 9L23 16 M4 3V8H28V3",
            "database" => "M28 7A12 5 0 1 1 4 7A12 5 0 1 1 28 7 M4 7V25C4 31 28 31 28 25V7 M4 16C4 22 28 22 28 16", "sparkles" => "M16 2L18 12L28 16L18 20L16 30L14 20L4 16L14 12Z M26 3L27 6L30 7L27 8L26 11L25 8L22 7L25 6Z", "layers" => "M2 11L16 3L30 11L16 19Z M2 17L16 25L30 17 M2 23L16 31L30 23",
            "gear" => "M13 2H19L20 6L24 8L28 6L31 11L28 14V19L31 22L28 27L24 25L20 27L19 31H13L12 27L8 25L4 27L1 22L4 19V14L1 11L4 6L8 8L12 6Z M22 16A6 6 0 1 1 10 16A6 6 0 1 1 22 16", "stop" => "M5 5H27V27H5Z M10 10H22V22H10Z", "cache" => "M4 7H28V26H4Z M8 12H24 M8 17H20 M8 22H17 M7 26V30 M16 26V30 M25 26V30", "trash" => "M6 8H26 M11 8V4H21V8 M9 9L11 28H21L23 9 M14 13V24 M18 13V24",
            _ => "M25 16A9 9 0 1 1 7 16A9 9 0 1 1 25 16 M19 16A3 3 0 1 1 13 16A3 3 0 1 1 19 16 M16 2V7 M16 25V30 M2 16H7 M25 16H30"
        };
        // Stretch.None keeps the path in its own 32-unit coordinates, and the Viewbox does all the
        // scaling. The 1.7 stroke scales with it, so at size 16 it renders about 0.85 units wide.
        var path = new Path { Data = Geometry.Parse(data), Stroke = Brush(color), StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Width = 32, Height = 32, Stretch = Stretch.None };
        // For keys with the ordinal "nav-" prefix, this binding replaces the Stroke set above with
        // the Foreground of the nearest enclosing Button. The icon then follows that button's
        // colour states, and the color argument no longer applies.
        if (inheritNavigationForeground && key.StartsWith("nav-", StringComparison.Ordinal)) path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
        // The key is stored in Tag so it can be read back from the returned element.
        return new Viewbox { Width = size, Height = size, Tag = key, Child = path };
    }

    /// <summary>
    /// Lays out a 32-unit icon and a bold 16-point title in a horizontal row. The title is pushed
    /// 18 units right of the icon and centred against its height.
    /// </summary>
    private static FrameworkElement PremiumTitle(string title, string icon = "gear")
    {
        var grid = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 5) };
        grid.Children.Add(Icon(icon, 32));
        var text = T(title, 16, "#ECECEF"); text.FontWeight = FontWeights.Bold; text.Margin = new(18, 0, 0, 0); text.VerticalAlignment = VerticalAlignment.Center; grid.Children.Add(text);
        return grid;
    }

    /// <summary>
    /// A null margin means a 9-unit bottom gap only. The nullable parameter lets a caller still
    /// pass an explicit zero Thickness.
    /// </summary>
    private static Border PremiumSurface(UIElement child, double padding = 15, Thickness? margin = null) => new()
    {
        Child = child,
        Padding = new(padding),
        Margin = margin ?? new(0, 0, 0, 9),
        CornerRadius = new(6),
        BorderThickness = new(1),
        BorderBrush = Brush("#A91432"),
        Background = new LinearGradientBrush(Brush("#101B25").Color, Brush("#071019").Color, 60)
    };

    /// <summary>
    /// The card is added to body here as a side effect. The inner StackPanel is returned, so
    /// anything the caller adds afterwards appears inside the card, below the title and
    /// description.
    /// </summary>
    private StackPanel PremiumCard(string title, string? description = null, string icon = "gear")
    {
        var c = new StackPanel();
        c.Children.Add(PremiumTitle(title, icon));
        // Only null skips the description. An empty string still adds a text block with its
        // 11-unit bottom margin.
        if (description is not null)
        {
            var d = T(description, 11, "#B0C3CF");
            d.Margin = new(0, 0, 0, 11); d.LineHeight = 17; c.Children.Add(d);
        }
        body.Children.Add(PremiumSurface(c));
        return c;
    }
    /// <summary>
    /// Changes the given button in place and returns the same instance, so it can wrap a
    /// constructor call inside an expression.
    /// </summary>
    private static Button Accent(Button b)
    {
        b.Background = new LinearGradientBrush(Brush("#FF273E").Color, Brush("#CC0620").Color, 45);
        b.BorderBrush = Brush("#FF3750");
        b.FontWeight = FontWeights.SemiBold;
        return b;
    }
    /// <summary>
    /// The good flag switches both background and text colour to the second palette and leaves all
    /// other settings the same.
    /// </summary>
    private static Border Chip(string text, bool good = false) => new()
    {
        Background = Brush(good ? "#173229" : "#1A2A31"),
        BorderThickness = new(0),
        CornerRadius = new(6),
        Padding = new(10, 5, 10, 5),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock{Text=text,FontSize=10,FontWeight=FontWeights.SemiBold,Foreground=Brush(good?"#7BE4BB":"#C2D0D7")}
    };

    /// <summary>
    /// Stacks a small label, a large value and an optional sub-line. Only a right margin is set, so
    /// tiles placed side by side get a 9-unit gap and the last tile keeps trailing space.
    /// </summary>
    private static Border StatTile(string label, string value, string? sub = null)
    {
        var sp = new StackPanel();
        var l = T(label, 10, "#A3BAC8"); l.FontWeight=FontWeights.SemiBold; l.Margin=new(0,0,0,5); sp.Children.Add(l);
        var v = T(value, 21, "#ECECEF"); v.FontWeight=FontWeights.SemiBold; v.Margin=new(0); sp.Children.Add(v);
        if (sub is not null)
        {
            var s = T(sub, 10, "#91AFC0"); s.Margin=new(0,3,0,0); sp.Children.Add(s);
        }
        return new Border
        {
            Child = sp,
            Padding = new(13, 11, 13, 11),
            Background = Brush("#08121A"),
            BorderBrush = Brush("#774051"),
            BorderThickness = new(1),
            CornerRadius = new(5),
            Margin = new(0, 0, 9, 0)
        };
    }

    /// <summary>
    /// Adds a bordered row to parent and also returns the row's grid. The star column takes all
    /// spare width for the label, and the auto column sizes to the value, which keeps the value
    /// against the right edge.
    /// </summary>
    private static Grid DividedRow(Panel parent, string label, UIElement value, string? detail = null)
    {
        var g = new Grid { Margin = new(0, 0, 0, 1) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Margin = new(0, 7, 12, 7) };
        var name = T(label, 12, "#ECECEF"); name.FontWeight = FontWeights.SemiBold; name.Margin = new(0); left.Children.Add(name);
        if (detail is not null)
        {
            var desc = T(detail, 10, "#8FA4B1"); desc.Margin = new(0, 2, 0, 0); left.Children.Add(desc);
        }
        g.Children.Add(left); Grid.SetColumn(value, 1);
        // Any vertical alignment and margin the caller set on a FrameworkElement value are
        // overwritten here. Other UIElements keep their own settings.
        if (value is FrameworkElement fe)
        {
            fe.VerticalAlignment = VerticalAlignment.Center;
            fe.Margin = new(0, 4, 0, 4);
        }
        g.Children.Add(value);
        // The 1-unit bottom border is the divider between consecutive rows in the same parent.
        parent.Children.Add(new Border { Child = g, BorderBrush = Brush("#253641"), BorderThickness = new(0, 0, 0, 1) });
        return g;
    }

    private CheckBox SwitchCheck(string label, bool value, Action<bool> change)
    {
        // FindResource throws if no "PremiumCheckSwitch" style is reachable from this window.
        var c = new CheckBox { Content = label, IsChecked = value, Style = (Style)FindResource("PremiumCheckSwitch"), Margin = new(0, 7, 0, 7) };
        // Click is raised by user interaction, not by setting IsChecked in code, so the initial
        // value never calls change. An indeterminate (null) state is reported as false.
        c.Click += (_, _) => change(c.IsChecked == true);
        return c;
    }

    /// <summary>
    /// Layers, from back to front: the outer Border's gradient and optional glow, a diagonal-line
    /// pattern on the root grid, the padded content, and with accent an overlay of corner triangles
    /// and a bottom line. Without accent the pattern is fainter, the corners are rounder and there
    /// is no overlay or shadow.
    /// </summary>
    private Border GameLoopReferenceSurface(UIElement content, Thickness padding, Thickness margin, bool accent = true)
    {
        var root = new Grid { ClipToBounds = true };
        var linePattern = new DrawingGroup();
        for (int i = 0; i < 6; i++)
            linePattern.Children.Add(new GeometryDrawing(null, new Pen(Brush(i % 2 == 0 ? "#7B1A31" : "#421A2B"), i == 2 ? 2 : 1), new LineGeometry(new(18 + i * 38, 180), new(125 + i * 38, 0))));
        linePattern.Children.Add(new GeometryDrawing(Brush("#421424"), null, Geometry.Parse("M135 0 L230 0 L230 92 Z")));
        // The Viewport confines the pattern to the rightmost 16% of the surface at full height.
        // For a 500-wide surface it spans x 420 to 500, and Fill stretches the drawing into that
        // strip. TileMode.None leaves the rest unpatterned.
        root.Background = new DrawingBrush(linePattern)
        {
            Viewbox = new Rect(0, 0, 230, 180),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0.84, 0, 0.16, 1),
            ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
            Stretch = Stretch.Fill,
            TileMode = TileMode.None,
            Opacity = accent ? 0.54 : 0.27
        };
        // A fully transparent brush, unlike no brush, makes the whole padded area hit-testable
        // while the pattern still shows through.
        root.Children.Add(new Border { Child = content, Padding = padding, Background = Brush("#00000000") });

        if (accent)
        {
            // Added after the content, the overlay draws on top. With hit testing off, clicks
            // still reach the controls beneath.
            var edge = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            root.Children.Add(edge);
            var red = Brush("#FF1742");
            // Each 12-unit triangle fills one corner of its own box. All four start at the canvas
            // origin until the size handler moves them.
            var topLeft = new Polygon { Fill = red, Points = [new(0, 0), new(12, 0), new(0, 12)] };
            var topRight = new Polygon { Fill = red, Points = [new(0, 0), new(12, 0), new(12, 12)] };
            var bottomLeft = new Polygon { Fill = red, Points = [new(0, 0), new(0, 12), new(12, 12)] };
            var bottomRight = new Polygon { Fill = red, Points = [new(12, 0), new(12, 12), new(0, 12)] };
            edge.Children.Add(topLeft); edge.Children.Add(topRight); edge.Children.Add(bottomLeft); edge.Children.Add(bottomRight);
            var bottomGlow = new Rectangle { Height = 2, Fill = new LinearGradientBrush(new GradientStopCollection { new(Brush("#FF2247").Color,0), new(Brush("#F7193E").Color,.26), new(Brush("#501020").Color,.70), new(Brush("#F91A3F").Color,1) }, new(0,0),new(1,0)), Opacity=.55 };
            edge.Children.Add(bottomGlow);
            // Moves the corner pieces and bottom line whenever the overlay resizes. Math.Max
            // clamps at zero, so on an 8-wide surface the right triangles sit at left 0 rather
            // than -4.
            edge.SizeChanged += (_, _) =>
            {
                var w = edge.ActualWidth; var h = edge.ActualHeight;
                Canvas.SetLeft(topRight, Math.Max(0, w - 12));
                Canvas.SetTop(bottomLeft, Math.Max(0, h - 12));
                Canvas.SetLeft(bottomRight, Math.Max(0, w - 12));
                Canvas.SetTop(bottomRight, Math.Max(0, h - 12));
                Canvas.SetTop(bottomGlow, Math.Max(0, h - 2));
                bottomGlow.Width = w;
            };
        }

        // Shadow depth 0 centres the glow, so it spreads evenly on all sides instead of being
        // offset.
        var border = new Border
        {
            Child = root,
            Margin = margin,
            CornerRadius = new(accent ? 2 : 6),
            BorderThickness = new(1),
            BorderBrush = accent
                ? new LinearGradientBrush(new GradientStopCollection { new(Brush("#F3173D").Color, 0), new(Brush("#80142B").Color, .58), new(Brush("#EE163A").Color, 1) }, new(0, 0), new(1, 1))
                : Brush("#31434F"),
            Background = new LinearGradientBrush(new GradientStopCollection { new(Brush("#0D1923").Color, 0), new(Brush("#0B151E").Color, .55), new(Brush("#060D14").Color, 1) }, new(0, 0), new(1, 1)),
            Effect = accent ? new DropShadowEffect { Color = Brush("#E81739").Color, BlurRadius = 12, ShadowDepth = 0, Opacity = .34 } : null
        };
        return border;
    }
}
