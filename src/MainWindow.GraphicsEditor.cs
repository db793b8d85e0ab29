/*
 * Builds the PUBG graphics editor page and appends it to `body`: a connection panel, a strip of
 * four values read from the captured save, four quick presets, battle and lobby dropdowns, action
 * buttons, a status box and a guidance expander. Everything is derived from shared window state on
 * each call: `pubgBytes` supplies the displayed save values, `pubgChoice` holds the pending edits,
 * and `pubgTarget`, `graphicsBusy`, `graphicsStatus` and the connection fields decide which
 * controls are enabled and what text is shown. Presets replace `pubgChoice` and call
 * `Navigate(page)` to rebuild the page, while the dropdowns edit `pubgChoice` in place. When a
 * reconnect is due, the method also starts `CapturePubg(true)` while it builds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the whole page from current fields, so calling it again after a state change is how
    /// the view refreshes.
    /// </summary>
    private void GraphicsEditor()
    {
        body.Margin = new Thickness(11, 7, 0, 0);
        // `connected` only needs captured bytes and a choice, but `verified` also needs a target
        // and the verified flag. For example, with bytes captured and `pubgTarget` null, presets
        // and dropdowns are enabled while Apply stays disabled.
        bool connected = pubgBytes is not null && pubgChoice is not null;
        bool verified = connected && pubgTarget is not null && graphicsConnectionVerified;
        // Values actually stored in the save, kept apart from `pubgChoice` so the metric strip and
        // the unknown-value checks show what is on disk, not the pending edits.
        GraphicsProfile? current = connected ? PubgGraphics.Read(pubgBytes!) : null;

        var graphicsPanel = new StackPanel();
        body.Children.Add(GameLoopReferenceSurface(graphicsPanel, new Thickness(19, 14, 19, 19), new Thickness(0, 0, 0, 10), true));
        var graphicsTitle = PremiumTitle("Game connection", "monitor");
        ((TextBlock)((StackPanel)graphicsTitle).Children[1]).Margin = new Thickness(27, 0, 0, 0);
        graphicsPanel.Children.Add(graphicsTitle);
        var statusRow = new Grid();
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        graphicsPanel.Children.Add(statusRow);
        var statusLine = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var statusArrow = T("❮❮", 18, "#F32748");
        statusArrow.Margin = new Thickness(0, 0, 9, 0);
        statusArrow.VerticalAlignment = VerticalAlignment.Center;
        statusLine.Children.Add(statusArrow);
        // Text checks busy first, then verified, but the colours below depend only on `verified`,
        // so a busy chip keeps the colour of the last verified state.
        var chip = Chip(graphicsBusy ? "CONNECTING…" : verified ? "●  CONNECTED · PUBG" : "●  DISCONNECTED",
            verified);
        chip.Padding = new Thickness(13, 8, 13, 8);
        chip.BorderThickness = new Thickness(1);
        chip.BorderBrush = Brush(verified ? "#1EAE74" : "#DF405A");
        chip.Background = Brush(verified ? "#113C2E" : "#3C1721");
        ((TextBlock)chip.Child).Foreground = Brush(verified ? "#72F3B8" : "#FFA7B4");
        chip.ToolTip = graphicsConnectionDetail;
        chip.Margin = new Thickness(0, 0, 8, 0);
        statusLine.Children.Add(chip);
        string adbHint = "Keep GameLoop Android open at home, then Reconnect. PUBG itself may be closed.";
        // Tries to replace the generic hint with engine-specific ADB instructions; any exception
        // while reading settings or detecting the launcher is swallowed and the default hint
        // remains.
        try
        {
            var settingsForHint = new Settings();
            string? targetForHint = GameLoopConnection.SettingsTarget();
            // Only a found target, a successful config load and ADB debugging switched off change
            // the hint; the edition string then chooses between the Global and TGB wording.
            if (targetForHint is not null && GameLoopConfig.Load(settingsForHint, targetForHint) && !settingsForHint.AdbDebug)
                adbHint = GameLoopLauncher.Detect().Edition == "GameLoop Global"
                    ? "Android connection is off. In Global AppMarket Settings → Engine, turn on adb Debugging and Save. Keep AppMarket open, restart only its emulator, then Reconnect."
                    : "Android connection is off. Enable ADB for the selected TGB engine, restart that engine, then Reconnect.";
        }
        catch { }
        // Status text precedence: the verified message, else the connection detail when connected,
        // else a `graphicsStatus` that already starts with "Not connected:", else the ADB hint.
        var status = T(verified ? "Selected GameLoop Android and PUBG verified · settings refreshed on Apply" :
            connected ? graphicsConnectionDetail :
            graphicsStatus.StartsWith("Not connected:", StringComparison.Ordinal) ? graphicsStatus :
            adbHint, 12, "#91A3AF");
        status.Margin = new Thickness(0, 6, 12, 6);
        status.VerticalAlignment = VerticalAlignment.Center;
        statusLine.Children.Add(status);
        statusRow.Children.Add(statusLine);
        // The label passed to `B` is replaced by the icon-and-text content set below; clicking
        // runs `CapturePubg` with no arguments.
        var reconnect = B(graphicsBusy ? "Connecting…" : "Reconnect", CapturePubg);
        reconnect.IsEnabled = !graphicsBusy;
        reconnect.Margin = new Thickness(0);
        reconnect.VerticalAlignment = VerticalAlignment.Center;
        reconnect.Height = 40;
        reconnect.MinWidth = 135;
        reconnect.BorderBrush = Brush("#F51A3B");
        reconnect.Background = Brush("#1B0A13");
        var reconnectContent = new StackPanel { Orientation = Orientation.Horizontal };
        reconnectContent.Children.Add(Icon("restore", 17, "#F7193F"));
        var reconnectText = T(graphicsBusy ? "Connecting…" : "Reconnect", 12, "#ECECEF");
        reconnectText.Margin = new Thickness(9, 0, 0, 0);
        reconnectContent.Children.Add(reconnectText);
        reconnect.Content = reconnectContent;
        Grid.SetColumn(reconnect, 1);
        // The Enable Android connection button appears only while the target is unverified, and it
        // is disabled during a busy operation.
        statusRow.Children.Add(reconnect); if (!verified)
        {
            var adb = B("Enable Android connection", EnableGraphicsConnection);
            adb.IsEnabled = !graphicsBusy;
            adb.Margin = new Thickness(0, 10, 0, 0);
            adb.Height = 36;
            adb.HorizontalContentAlignment = HorizontalAlignment.Center;
            graphicsPanel.Children.Add(adb);
        }
        // Repeats the null check on `pubgTarget` so the compiler treats it as non-null inside the
        // block.
        if (verified && pubgTarget is not null)
        {
            // The cached capture is enough, because only the engine PID is shown in the
            // verified-target line.
            var runtime = GameLoopRuntime.Capture(pubgTarget.Root);
            // The PID segment is omitted when the capture reports no engine PID.
            var connection = T("Verified target: PUBG Mobile · version code " + pubgTarget.Version +
                " · GameLoop Android " + pubgTarget.Serial + (runtime.EnginePid is { } engine ? " · main aow_exe.exe PID " + engine : ""), 11, "#8EADB9");
            connection.Margin = new Thickness(0, 8, 0, 0);
            graphicsPanel.Children.Add(connection);
        }
        // Each metric pairs a label with a display name, or an em dash when no save has been read.
        var values = new[]
        {
            ("BATTLE FPS", current is null ? "—" : PubgGraphics.FpsName(current.BattleFps)),
            ("BATTLE QUALITY", current is null ? "—" : PubgGraphics.QualityName(current.BattleQuality)),
            ("LOBBY FPS", current is null ? "—" : PubgGraphics.FpsName(current.LobbyFps)),
            ("LOBBY QUALITY", current is null ? "—" : PubgGraphics.QualityName(current.LobbyQuality)),
        };
        var strip = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 10) };
        body.Children.Add(strip);
        for (int v = 0; v < values.Length; v++)
        {
            // Icons alternate by index: the FPS entries (0 and 2) get nav-gauge and the quality
            // entries (1 and 3) get monitor.
            Border metric = GraphicsReferenceMetric(values[v].Item1, values[v].Item2,
                connected ? "PUBG setting captured" : "Capture a recognized save",
                v % 2 == 0 ? "nav-gauge" : "monitor");
            // A right gap of 9 on every tile except the last keeps the four columns flush with the
            // panel edge.
            metric.Margin = new Thickness(0, 0, v == values.Length - 1 ? 0 : 9, 0);
            strip.Children.Add(metric);
        }

        var presetsPanel = new StackPanel();
        body.Children.Add(GameLoopReferenceSurface(presetsPanel, new Thickness(19, 3, 19, 12), new Thickness(0, 0, 0, 13), true));
        var presetsTitle = PremiumTitle("Quick presets", "gamepad");
        presetsTitle.Margin = new Thickness(0, 0, 0, 9);
        ((TextBlock)((StackPanel)presetsTitle).Children[1]).Margin = new Thickness(27, 0, 0, 0);
        presetsPanel.Children.Add(presetsTitle);
        var presetsSubtitle = T("Apply optimized graphics settings with one click.", 11, "#9EB6C2");
        presetsSubtitle.Margin = new Thickness(0, -3, 0, 0);
        presetsPanel.Children.Add(presetsSubtitle);
        var presets = new UniformGrid { Columns = 4, Margin = new Thickness(0, 8, 0, 0) }; presetsPanel.Children.Add(presets);
        // Q and F are raw save values passed straight into `GraphicsProfile`; the label is display
        // text only and is also used as the automation name.
        var graphicsPresets = new (string Label, int Q, int F, string Icon)[]
        {
            ("Ultra HD · 120", 6, 8, "ultra-hd"),
            ("Super Smooth · 120", 1, 8, "fps120"),
            ("HDR · 90", 5, 7, "hdr"),
            ("Ultra HD · 90", 6, 7, "monitor"),
        };
        for (int i = 0; i < graphicsPresets.Length; i++)
        {
            // Deconstructing into per-iteration locals lets each click lambda capture its own
            // quality and FPS.
            var (label, quality, fps, icon) = graphicsPresets[i];
            var preset = B(label, () =>
            {
                // Applies the same quality and FPS to both battle and lobby and passes false as
                // the fifth argument, discarding any earlier dropdown edits; `Navigate(page)` then
                // rebuilds the page so the highlight and dropdowns match.
                pubgChoice = new GraphicsProfile(quality, quality, fps, fps, false);
                Navigate(page);
            });
            preset.Style = (Style)FindResource("ReferenceDisabledButton");
            preset.Foreground = Brush("#FFFFFF");
            preset.Margin = new Thickness(0, 0, i == graphicsPresets.Length - 1 ? 0 : 12, 0);
            // Presets only need a captured save, not a verified target, because they change
            // `pubgChoice` and write nothing.
            preset.IsEnabled = connected && !graphicsBusy;
            preset.MinHeight = 61;
            preset.BorderBrush = Brush("#D91B3A");
            preset.Background = new LinearGradientBrush(Brush("#37121E").Color, Brush("#0A111A").Color, 25);
            var presetContent = new DockPanel { LastChildFill = true };
            var presetArrow = T("›", 24, "#D8E8EF");
            DockPanel.SetDock(presetArrow, Dock.Right);
            presetContent.Children.Add(presetArrow);
            FrameworkElement art = i == 0
                ? new Border
                {
                    Width = 27, Height = 25, BorderBrush = Brush("#FF92A6"), BorderThickness = new Thickness(2),
                    Child = new TextBlock
                    {
                        Text = "HD", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brush("#FFFFFF"),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    },
                }
                : Icon(icon, 27, "#FF3A58");
            art.Margin = new Thickness(2, 0, 14, 0);
            DockPanel.SetDock(art, Dock.Left);
            presetContent.Children.Add(art);
            var presetText = T(label.Replace(" · ", "  ·  "), 13, "#FFFFFF");
            presetText.VerticalAlignment = VerticalAlignment.Center;
            presetContent.Children.Add(presetText);
            preset.Content = presetContent;
            AutomationProperties.SetName(preset, label);
            // Matching uses battle values only. A choice with battle 6/8 and lobby 1/7 still
            // highlights "Ultra HD · 120".
            if (pubgChoice is not null && pubgChoice.BattleQuality == quality && pubgChoice.BattleFps == fps)
            {
                preset.BorderBrush = Brush("#FF4B5D");
                preset.BorderThickness = new Thickness(2);
                preset.Background = new LinearGradientBrush(Brush("#F71937").Color, Brush("#85091E").Color, 45);
            }
            // The wrapper Grid takes over the button's margin and the button's margin is set to
            // zero, so column spacing stays the same while the border and art layer sit behind the
            // button inside the same clipped cell.
            var presetCanvas = new Grid { Margin = preset.Margin };
            presetCanvas.ClipToBounds = true;
            preset.Margin = new Thickness(0);
            // `connected` requires a non-null `pubgChoice`, so the featured glow on the first
            // preset appears only when no save is connected.
            bool featuredPreset = i == 0 && pubgChoice is null;
            presetCanvas.Children.Add(new Border
            {
                BorderBrush = Brush(featuredPreset ? "#FF7890" : "#E41B3D"),
                BorderThickness = new Thickness(featuredPreset ? 2 : 1),
                CornerRadius = new CornerRadius(5),
                Background = featuredPreset
                    ? new LinearGradientBrush(Brush("#F32140").Color,
                        Brush("#860A20").Color, 0)
                    : Brush("#2C0912"),
                Effect = featuredPreset
                    ? new DropShadowEffect
                    {
                        Color = Brush("#F51D40").Color,
                        BlurRadius = 12,
                        ShadowDepth = 0,
                        Opacity = 0.50,
                    }
                    : null,
            });
            var presetArt = new Rectangle { Width = 120, HorizontalAlignment = HorizontalAlignment.Right };
            // Each preset picks a different 120×63 region of the reference art by index; for
            // example, i = 2 selects x = 1170, y = 480, drawn at 0.8 opacity.
            presetArt.Fill = GraphicsReferenceArt(new Rect((i == 0 ? 475 : i == 1 ? 830 : i == 2 ? 1170 : 1510), 480, 120, 63), 0.8);
            presetArt.OpacityMask = GraphicsArtFade();
            presetArt.IsHitTestVisible = false; presetCanvas.Children.Add(presetArt);
            // A transparent button background lets the border and art layers added earlier show
            // through.
            preset.Background = Brush("#00000000");
            preset.BorderBrush = Brush("#F0193E");
            presetCanvas.Children.Add(preset);
            presets.Children.Add(presetCanvas);
        }

        var finePanel = new StackPanel();
        body.Children.Add(GameLoopReferenceSurface(finePanel, new Thickness(19, 5, 19, 27), new Thickness(0, 0, 0, 10), true));
        var fineTitle = PremiumTitle("Fine-tune · battle and lobby", "nav-sliders");
        fineTitle.Margin = new Thickness(0, 0, 0, -5);
        ((TextBlock)((StackPanel)fineTitle).Children[1]).Margin = new Thickness(27, 0, 0, 0);
        finePanel.Children.Add(fineTitle);
        var fineSubtitle = T("Custom frame rate and graphics quality for battle and lobby environments.", 11, "#9EB6C2");
        fineSubtitle.Margin = new Thickness(0);
        finePanel.Children.Add(fineSubtitle);
        var controlGrid = new Grid { Margin = new Thickness(0, 13, 0, 0) };
        controlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        controlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        finePanel.Children.Add(controlGrid);
        // Runs twice, battle first into column 0 and lobby into column 1, sharing one layout.
        foreach (bool battle in new[] { true, false })
        {
            var group = new StackPanel();
            var groupHeader = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            groupHeader.Children.Add(Icon(battle ? "gamepad" : "nav-home", 22, "#F71B3F"));
            var groupLabel = T(battle ? "BATTLE" : "LOBBY", 14, "#EDF5F9");
            groupLabel.FontWeight = FontWeights.Bold;
            groupLabel.Margin = new Thickness(9, 1, 0, 0);
            groupHeader.Children.Add(groupLabel);
            group.Children.Add(groupHeader);
            // Falls back to 0 when nothing is captured; the fallback is used only for display,
            // because the unknown-option entry is added only when connected.
            int savedRate = (battle ? current?.BattleFps : current?.LobbyFps) ?? 0;
            var rateChoices = PubgGraphics.Rates.Select(q => new GraphicsChoice(q.Label, q.Value)).ToArray();
            // When the saved rate has no name in `PubgGraphics.Rates`, an entry carrying that
            // exact number is put first, so the dropdown can show it and keeping it writes the
            // same value back. For example, a saved rate of 9 with no table entry adds "Keep
            // unknown option (9)".
            if (connected && !rateChoices.Any(q => q.Value == savedRate))
                rateChoices = new[] { new GraphicsChoice("Keep unknown option (" + savedRate + ")", savedRate) }.Concat(rateChoices).ToArray();
            // The selection is looked up from `pubgChoice`, not from the save, so edits survive a
            // rebuild; when nothing matches, FirstOrDefault gives null. The setter uses `with` to
            // change one field, and the null-forgiving operators depend on the field being
            // disabled unless connected.
            GraphicsField(group, "Frame rate", rateChoices,
                connected ? rateChoices.FirstOrDefault(q => q.Value == (battle ? pubgChoice!.BattleFps : pubgChoice!.LobbyFps)) : null,
                v => pubgChoice = battle ? pubgChoice! with { BattleFps = v.Value } : pubgChoice! with { LobbyFps = v.Value },
                connected && !graphicsBusy);
            // Same unknown-value handling as the frame rate, applied to quality.
            int savedQuality = (battle ? current?.BattleQuality : current?.LobbyQuality) ?? 0;
            var qualityChoices = PubgGraphics.Qualities.Select(q => new GraphicsChoice(q.Label, q.Value)).ToArray();
            if (connected && !qualityChoices.Any(q => q.Value == savedQuality))
                qualityChoices = new[] { new GraphicsChoice("Keep unknown option (" + savedQuality + ")", savedQuality) }.Concat(qualityChoices).ToArray();
            GraphicsField(group, "Graphics quality", qualityChoices,
                connected ? qualityChoices.FirstOrDefault(q => q.Value == (battle ? pubgChoice!.BattleQuality : pubgChoice!.LobbyQuality)) : null,
                v => pubgChoice = battle ? pubgChoice! with { BattleQuality = v.Value } : pubgChoice! with { LobbyQuality = v.Value },
                connected && !graphicsBusy);
            var groupCanvas = new Grid();
            groupCanvas.ClipToBounds = true;
            var groupArt = new Rectangle { Width = 160, HorizontalAlignment = HorizontalAlignment.Right };
            groupArt.Fill = GraphicsReferenceArt(new Rect(battle ? 765 : 1475, 630, 160, 138), .75);
            groupArt.OpacityMask = GraphicsArtFade();
            groupArt.IsHitTestVisible = false; groupCanvas.Children.Add(groupArt);
            groupCanvas.Children.Add(group);
            // Margins of 7 on the inner edges give a 14-pixel gap between the two columns.
            var groupSurface = GameLoopReferenceSurface(groupCanvas, new Thickness(15, 10, 15, 10), battle ? new Thickness(0, 0, 7, 0) : new Thickness(7, 0, 0, 0), false);
            Grid.SetColumn(groupSurface, battle ? 0 : 1);
            controlGrid.Children.Add(groupSurface);
        }
        finePanel.Children.Add(new Border { Height = 1, Background = Brush("#2A3841"), Margin = new Thickness(0, 5, 0, 5) });
        var actions = new Grid();
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        finePanel.Children.Add(actions);
        var buttonRow = new WrapPanel();
        actions.Children.Add(buttonRow);
        // Apply is the only action that needs a verified target. Restore needs just a known
        // target, and Capture is available whenever the editor is not busy.
        var apply = Accent(B("Apply to PUBG Active.sav", ApplyPubg));
        apply.Style = (Style)FindResource("ReferenceDisabledButton");
        apply.IsEnabled = verified && !graphicsBusy;
        apply.Margin = new Thickness(0, 0, 8, 0);
        buttonRow.Children.Add(apply);
        var captureButton = B("Capture current", CapturePubg);
        captureButton.IsEnabled = !graphicsBusy;
        captureButton.Margin = new Thickness(0, 0, 8, 0);
        buttonRow.Children.Add(captureButton);
        var restore = B("Restore PUBG backup", RestorePubg);
        restore.IsEnabled = pubgTarget is not null && !graphicsBusy;
        restore.Margin = new Thickness(0, 0, 8, 0);
        buttonRow.Children.Add(restore);
        var backupChip = Chip("● Auto-backup required", true);
        backupChip.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(backupChip, 1);
        actions.Children.Add(backupChip);
        var safety = T("Current choices are backed up and verified after applying. Restart PUBG Mobile to load them.", 10, "#8096A3");
        safety.Margin = new Thickness(0, 6, 0, 0);
        finePanel.Children.Add(safety);

        // Built here but added to `body` last, below the status box.
        var guidance = new Expander { Header = "Apply guidance, file protection & backups", FontSize = 10, Margin = new Thickness(0, 0, 0, 15) };
        var guidancePanel = new StackPanel();
        if (verified) guidancePanel.Children.Add(T(graphicsStatus, 11, "#91A3AF"));
        guidancePanel.Children.Add(T("Controls, sensitivity and unrelated save bytes are preserved. These are configured FPS options; actual FPS depends on the game and hardware.", 11, "#91A3AF"));
        // Shown under the same condition that creates "Keep unknown option" entries: any of the
        // four saved values missing from the name tables.
        if (current is not null &&
            (!PubgGraphics.Qualities.Any(q => q.Value == current.BattleQuality) ||
             !PubgGraphics.Qualities.Any(q => q.Value == current.LobbyQuality) ||
             !PubgGraphics.Rates.Any(q => q.Value == current.BattleFps) ||
             !PubgGraphics.Rates.Any(q => q.Value == current.LobbyFps)))
            guidancePanel.Children.Add(T("Some PUBG values in this save have no verified preset name. Their exact numbers are shown and can be kept unchanged while other fields are edited.", 11, "#DDB889"));
        // A null `Separate` means the save has no separate-graphics flag, and the message records
        // that its absence is kept.
        if (current is not null && current.Separate is null)
            guidancePanel.Children.Add(T("This save omits the optional separate-graphics flag; its omission is preserved. Verify independent battle/lobby behavior after restarting PUBG.", 11, "#DDB889"));
        guidancePanel.Children.Add(T("Running PUBG may overwrite this file; if that happens, retry with PUBG closed. Legacy FPSLevel is preserved because its meaning was inconsistent in the supplied samples. PUBG Mobile is detected through the selected GameLoop installation; no manual save-file placement is needed.", 11, "#91A3AF"));
        // UseShellExecute lets the shell open the state directory path as a folder.
        guidancePanel.Children.Add(B("Backups folder", () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = WindowsHost.StateDir, UseShellExecute = true
        })));
        guidance.Content = guidancePanel;

        // Status styling relies on exact ordinal prefixes of `graphicsStatus`, so these strings
        // must match what the handlers write. "Not connected" matches both the bare text and the
        // "Not connected:" detailed form.
        bool saveOk = graphicsStatus.StartsWith("Save transfer and read-back verified.", StringComparison.Ordinal);
        bool saveError = graphicsStatus.StartsWith("Apply failed:", StringComparison.Ordinal) ||
            graphicsStatus.StartsWith("Not connected", StringComparison.Ordinal);
        // Only the bare "Not connected" gets the ADB hint appended. "Not connected: timeout" is
        // shown unchanged, with a "!  " prefix and amber text.
        var saveStatus = T((saveOk ? "✓  " : saveError ? "!  " : "") +
            (graphicsStatus == "Not connected" ? "Not connected: " + adbHint : graphicsStatus),
            12, saveOk ? "#9AE8C7" : saveError ? "#F5BE78" : "#A5B8C4");
        saveStatus.Margin = new Thickness(0);
        // Automatic reconnect starts during page construction when `GraphicsReconnectDue` says so,
        // but not under the `--ui-test` or `--reference-capture` command-line flags.
        if (GraphicsReconnectDue() &&
            !Environment.GetCommandLineArgs().Contains("--ui-test") &&
            !Environment.GetCommandLineArgs().Contains("--reference-capture"))
            CapturePubg(true);
        // Background and border colours follow the same three states as the text: verified, error,
        // or neutral.
        body.Children.Add(new Border
        {
            Child = saveStatus,
            Background = Brush(saveOk ? "#102A22" : saveError ? "#2A1A1D" : "#0D171E"),
            BorderBrush = Brush(saveOk ? "#305E4C" : saveError ? "#65404A" : "#293A44"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 13, 16, 13),
            Margin = new Thickness(0, 0, 0, 8),
        });
        body.Children.Add(guidance);
    }
}
