/*
 * Builds the rows of the "My Rig" page and runs the hardware scan that fills them. LoadRig hands
 * out one shared scan task through rigLoadingTask, and the scan stores its sections in rig. It
 * exposes its token source through rigCancel while it runs, and re-renders the page only if it is
 * still showing. Each row helper builds WPF elements with the T, Icon and Brush helpers and
 * appends one entry to a parent StackPanel. RigLabeled sends "label: value" text to RigRow and
 * anything else to RigNotice. RigText flattens the scanned sections into plain text, and
 * ComponentIcon draws small line-art glyphs on a Canvas.
 */
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using WinForms = System.Windows.Forms;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GameloopFix;
public sealed partial class MainWindow
{
    /// <summary>
    /// Walks lines, then the parts of each line, in order, and returns the trimmed text after
    /// "label:" from the first part that starts with it; the match is ordinal and case-sensitive,
    /// and null means no part matched.
    /// </summary>
    static string? RigValue(string text, string label)
    {
        foreach (var line in RigLines(text))
            foreach (var part in RigParts(line))
                if (part.StartsWith(label + ":", StringComparison.Ordinal))
                    return part[(label.Length + 1)..].Trim();
        return null;
    }

    /// <summary>
    /// Adds a heading line in larger semibold wrapping text, with bottom spacing before the rows
    /// that follow.
    /// </summary>
    void RigModel(StackPanel parent, string name)
    {
        var model = T(name, 15, "#ECECEF");
        model.FontWeight = FontWeights.SemiBold;
        model.TextWrapping = TextWrapping.Wrap;
        model.Margin = new(0, 0, 0, 9);
        parent.Children.Add(model);
    }

    /// <summary>
    /// Adds a small wrapping note; it is used for unlabeled text and for the bodies of expanders.
    /// </summary>
    void RigNotice(StackPanel parent, string text)
    {
        var note = T(text, 10, "#91A8B5");
        note.TextWrapping = TextWrapping.Wrap;
        note.LineHeight = 16;
        note.Margin = new(0, 1, 0, 3);
        parent.Children.Add(note);
    }

    /// <summary>
    /// Lays out a storage entry on a 3-column, 2-row grid: a fixed 56-wide icon column, a star
    /// column for the name and an auto column for the capacity.
    /// </summary>
    void RigStorageRow(StackPanel parent, string label, string value, string detail)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(56) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var icon = Icon("disk", 23, "#B9C8D2", false);
        icon.Margin = new(9, 0, 0, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        // The icon spans both rows so it stays centred beside the name and the detail line.
        Grid.SetRowSpan(icon, 2);
        grid.Children.Add(icon);
        var name = T(label, 10, "#AFC1CD");
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        var capacity = T(value, 10, "#ECECEF");
        capacity.FontWeight = FontWeights.SemiBold;
        capacity.Margin = new(8, 0, 0, 0);
        Grid.SetColumn(capacity, 2);
        grid.Children.Add(capacity);
        var note = T(detail, 9, "#8DA4B3");
        note.TextTrimming = TextTrimming.CharacterEllipsis;
        // The detail is cut with an ellipsis where it overflows, so the tooltip keeps the full
        // text reachable.
        note.ToolTip = detail;
        note.Margin = new(0, 2, 0, 0);
        Grid.SetColumn(note, 1);
        Grid.SetColumnSpan(note, 2);
        Grid.SetRow(note, 1);
        grid.Children.Add(note);
        parent.Children.Add(new Border
        {
            Child = grid,
            BorderBrush = Brush("#22323B"),
            BorderThickness = new(0, 0, 0, 1),
            Padding = new(0, 4, 0, 4)
        });
    }

    /// <summary>
    /// Splits at the first colon only, so "Clock: 3.6 GHz: boost" gives label "Clock" and value
    /// "3.6 GHz: boost"; i &gt; 0 needs a non-empty label, so text with no colon or a leading colon
    /// becomes a notice.
    /// </summary>
    void RigLabeled(StackPanel parent, string text, bool state = false)
    {
        var i = text.IndexOf(':');
        if (i > 0)
            RigRow(parent, text[..i].Trim(), text[(i + 1)..].Trim(), null, state);
        else
            RigNotice(parent, text);
    }

    void RigRow(StackPanel parent, string label, string value,
                string? detail = null, bool status = false, string? icon = null)
    {
        var grid = new Grid { Margin = new(0) };
        // col is the labels' column: 0 without an icon, or 1 when an extra fixed icon column comes
        // first, 56 wide for "disk" and 44 otherwise; the value always sits at col + 1.
        int col = icon is null ? 0 : 1;
        if (icon is not null)
        {
            grid.ColumnDefinitions.Add(new() { Width = new(icon == "disk" ? 56 : 44) });
            var iconGlyph = Icon(icon, 23, "#B9C8D2", false);
            iconGlyph.Margin = new(9, 0, 0, 0);
            iconGlyph.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(iconGlyph);
        }
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var labels = new StackPanel { Margin = new(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        var name = T(label, 11, "#9CB0BD");
        // Let a long name wrap inside its own column.
        name.TextWrapping = TextWrapping.Wrap;
        name.Margin = new(0, 0, 0, 0);
        labels.Children.Add(name);
        if (detail is not null)
        {
            var note = T(detail, 10, "#8DA4B3");
            note.TextWrapping = TextWrapping.Wrap;
            note.Margin = new(0, 4, 0, 0);
            labels.Children.Add(note);
        }
        Grid.SetColumn(labels, col);
        grid.Children.Add(labels);
        FrameworkElement val;
        if (status)
        {
            // Status values get a dot prefix and a colour chosen by exact text: "Enabled" is
            // green, "Disabled" is pink and any other value is neutral.
            var b = T((value == "Enabled" ? "●  " : value == "Disabled" ? "●  " : "●  ") + value, 11,
                      value == "Enabled" ? "#80E7BB" :
                      value == "Disabled" ? "#F4A6B0" : "#D8E4E9");
            b.Margin = new(0);
            b.TextAlignment = TextAlignment.Right;
            b.FontWeight = FontWeights.SemiBold;
            val = b;
        }
        else
        {
            var b = T(value, 11, "#ECECEF");
            b.Margin = new(0);
            b.TextAlignment = TextAlignment.Right;
            b.FontWeight = FontWeights.SemiBold;
            val = b;
        }
        // Caps the value at 230 wide and lets it wrap, so a long value cannot squeeze the
        // star-sized label column to nothing.
        if (val is TextBlock replacedTable) { replacedTable.TextWrapping = TextWrapping.Wrap; replacedTable.MaxWidth = 230; }
        val.HorizontalAlignment = HorizontalAlignment.Right;
        val.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(val, col + 1);
        grid.Children.Add(val);
        parent.Children.Add(new Border
        {
            Child = grid,
            BorderBrush = Brush("#22323B"),
            BorderThickness = new(0, 0, 0, 1),
            Padding = new(0, 5, 0, 5)
        });
    }

    /// <summary>
    /// Adds a collapsible section whose body holds each value as a separate notice.
    /// </summary>
    void RigExpander(StackPanel parent, string title, IEnumerable<string> values)
    {
        var body = new StackPanel { Margin = new(0, 6, 0, 0) };
        foreach (var value in values)
            RigNotice(body, value);
        parent.Children.Add(new Expander
        {
            Header = title,
            Content = body,
            FontSize = 11,
            Foreground = Brush("#9CB0BD"),
            Margin = new(0, 3, 0, 1)
        });
    }

    Task LoadRig()
    {
        // The ??= hands back the task already stored in rigLoadingTask, so overlapping callers
        // await the same scan rather than starting another.
        return rigLoadingTask ??= LoadRigCore();
    }

    async Task LoadRigCore()
    {
        using (var cts = new CancellationTokenSource())
        {
            // Publishing the token source lets other code cancel the scan while it runs.
            rigCancel = cts;
            Say("Reading hardware and firmware…");
            try
            {
                // A cancelled scan is swallowed silently and leaves rig unchanged, while other
                // exceptions go to Fail.
                rig = await RigScanner.Scan(cts.Token);
                // Re-navigating rebuilds the page from the new data, but only if the user is still
                // on "My Rig".
                if (page == "My Rig") Navigate(page);
                Say("Detected hardware refreshed. Unknown values were not inferred.");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Fail(ex); }
            finally
            {
                // The finally block runs before the using block disposes cts, so rigCancel is
                // cleared before the source is disposed.
                rigCancel = null;
                rigLoadingTask = null;
            }
        }
    }

    /// <summary>
    /// Produces a header with the local time in the short "g" format, then each section's name and
    /// lines, with sections separated by a blank line; with no scan yet, only the header is
    /// returned.
    /// </summary>
    string RigText() => "GameloopFix — My Rig\n" + DateTime.Now.ToString("g") +
        "\nSerial identifiers excluded\n\n" + string.Join("\n\n",
        (rig ?? Array.Empty<RigSection>()).Select(s => s.Name + "\n" + string.Join("\n", s.Lines)));

    // Custom WPF component illustrations keep the view crisp on any monitor
    // scale and avoid depending on a font glyph that may not exist in a pack.
    static Canvas ComponentIcon(string kind)
    {
        // Draws on a fixed 34 by 34 canvas, and the local Line and Rect helpers add shapes with a
        // 1.8 stroke.
        var c = new Canvas { Width = 34, Height = 34, Margin = new(0, 1, 0, 9) };
        void Line(double x, double y, double x2, double y2, Brush brush) =>
            c.Children.Add(new System.Windows.Shapes.Line { X1 = x, Y1 = y, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = 1.8 });
        void Rect(double x, double y, double w, double h, Brush brush)
        {
            var r = new System.Windows.Shapes.Rectangle
            { Width = w, Height = h, Stroke = brush, StrokeThickness = 1.8, RadiusX = 2, RadiusY = 2 };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y); c.Children.Add(r);
        }
        var cyan = Brush("#F23A4E"); var steel = Brush("#CED4DD");
        // Checks run in order, so a kind containing both "Memory" and "GPU" gets the memory icon;
        // "CPU" must match exactly, "display" matches case-insensitively, and anything else falls
        // to the generic icon.
        if (kind.Contains("Memory"))
        {
            Rect(2, 9, 30, 16, steel); foreach (var x in new[] { 6, 14, 22 }) Rect(x, 13, 5, 7, cyan);
            // Draws seven pins along the bottom edge, at x = 5, 9 … 29.
            for (var x = 5; x < 30; x += 4) Line(x, 25, x, 29, steel);
        }
        else if (kind.Contains("GPU"))
        {
            // Each fan ellipse is 9 wide, so its left edge is x - 4, which centres it near x.
            Rect(3, 8, 29, 19, steel); foreach (var x in new[] { 10, 24 }) { var e = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Stroke = cyan, StrokeThickness = 1.8 }; Canvas.SetLeft(e, x - 4); Canvas.SetTop(e, 13); c.Children.Add(e); }
            Line(1, 4, 1, 30, steel);
        }
        else if (kind == "CPU")
        {
            Rect(7, 7, 20, 20, steel); Rect(12, 12, 10, 10, cyan);
            // i takes the values 10, 16 and 22, giving three pins on each side of the chip.
            for (var i = 10; i < 28; i += 6) { Line(i, 2, i, 7, cyan); Line(i, 27, i, 32, cyan); Line(2, i, 7, i, cyan); Line(27, i, 32, i, cyan); }
        }
        else if (kind.Contains("display", StringComparison.OrdinalIgnoreCase))
        {
            Rect(2, 5, 30, 21, steel); Line(17, 26, 17, 31, cyan); Line(9, 32, 25, 32, cyan);
        }
        else
        {
            Rect(5, 3, 24, 28, steel); Rect(10, 9, 14, 9, cyan); Line(10, 24, 24, 24, cyan);
        }
        return c;
    }
}
