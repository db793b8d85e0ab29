/*
 * Builds the GameLoop page inside the main window's `body` panel. It first resolves the
 * installation from `gameLoopVisualFixture` or `GameLoopLauncher.Detect()`, falling back to
 * `GameLoopLegacyPage` when detection throws. It then captures a runtime snapshot and works out
 * the launch target and guest architecture. From those values it stacks three surfaces into
 * `body`: the install card with summary tiles and detail rows, a two-column grid of the launch and
 * connection panels, and a row of tool buttons. `GameLoopReferenceTile` and
 * `GameLoopReferenceDetail` build the repeated tile and row pieces. The page reads the shared
 * fields `installedGameLoop`, `gameLoopConnection`, `gameLoopGuest` and `gameLoopGuestChecking`,
 * and may start an asynchronous guest read at the end.
 */
using System.IO;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds one summary tile in an 88-high grid: a fixed 76-wide column holds the icon badge and
    /// a star column holds the label, value and note stacked vertically.
    /// </summary>
    private Border GameLoopReferenceTile(string label,
        string value, string note, string icon)
    {
        Grid g = new() { Height = 88 };
        g.ColumnDefinitions.Add(new() {
            Width = new GridLength(76) });
        g.ColumnDefinitions.Add(new() {
            Width = new GridLength(1, GridUnitType.Star) });

        // The badge is 62 wide inside the 76 column, so about 14 units separate it from the text;
        // its height of 65 leaves it vertically centred within the 88 row.
        Border badge = new() {
            Width = 62, Height = 65,
            CornerRadius = new(7),
            Background = Brush("#190911"),
            BorderBrush = Brush("#9D1530"),
            BorderThickness = new(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = Icon(icon, 37, "#F51339", false) };
        g.Children.Add(badge);

        StackPanel copy = new() { VerticalAlignment = VerticalAlignment.Center };
        // `ToUpperInvariant` makes the label casing the same whatever the current culture, so a
        // label like "Edition" always shows as "EDITION".
        TextBlock labelText = T(label.ToUpperInvariant(), 10, "#AFC2CD");
        labelText.Margin = new(0, 0, 0, 4);
        copy.Children.Add(labelText);
        TextBlock valueText = T(value, 20, "#F8FAFC");
        valueText.FontWeight = FontWeights.SemiBold;
        valueText.Margin = new(0, 0, 0, 3);
        // Long values, such as an unknown-architecture message or a long version string, are cut
        // with an ellipsis instead of widening the star column and pushing the tile out of its
        // UniformGrid cell.
        valueText.TextTrimming = TextTrimming.CharacterEllipsis;
        copy.Children.Add(valueText);
        TextBlock noteText = T(note, 10, "#94ABB7");
        noteText.Margin = new(0);
        copy.Children.Add(noteText);
        Grid.SetColumn(copy, 1);
        g.Children.Add(copy);
        // The gradient uses the colours of the two brushes at angle 0, which runs left to right;
        // the right margin of 9 is the gap between neighbouring tiles in the four-column grid.
        return new() {
            Child = g,
            Background = new LinearGradientBrush(
                Brush("#101D27").Color,
                Brush("#080F17").Color, 0),
            BorderBrush = Brush("#344955"),
            BorderThickness = new(1),
            CornerRadius = new(6),
            Padding = new(9,0,7,0),
            Margin = new(0, 0, 9, 0)
        };
    }

    /// <summary>
    /// Builds one 37-high row with four columns: icon (45), name (244), value (star) and an
    /// optional action button (136). The last column keeps its width even when empty, so the name
    /// and value columns line up across every row in a list.
    /// </summary>
    private Border GameLoopReferenceDetail(string name,
        string value, string icon, string? action = null,
        Action? click = null)
    {
        Grid g = new() { Height = 37 };
        g.ColumnDefinitions.Add(new() {
            Width = new GridLength(45) });
        g.ColumnDefinitions.Add(new() {
            Width = new GridLength(244) });
        g.ColumnDefinitions.Add(new() {
            Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() {
            Width = new GridLength(136) });
        FrameworkElement iconView = Icon(icon, 21, "#F21A3A", false);
        iconView.Margin = new(12, 0, 0, 0);
        iconView.VerticalAlignment =
            VerticalAlignment.Center;
        g.Children.Add(iconView);
        TextBlock nameText =
            T(name, 11, "#F3F6F8");
        nameText.FontWeight = FontWeights.SemiBold;
        nameText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(nameText, 1);
        g.Children.Add(nameText);
        TextBlock valueText =
            T(value, 11, "#DAE8F0");
        valueText.VerticalAlignment = VerticalAlignment.Center;
        valueText.TextTrimming =
            TextTrimming.CharacterEllipsis;
        Grid.SetColumn(valueText, 2);
        g.Children.Add(valueText);
        // The button is added only when both a caption and a handler are given; passing just one
        // of them produces a row with no button.
        if (action != null && click != null)
        {
            Button button = B(action, click);
            button.Height = 30;
            button.Padding = new(8, 3, 8, 3);
            button.Margin = new(6, 3, 7, 3);
            button.BorderBrush = Brush("#E41335");
            button.Background = Brush("#180B14");
            Grid.SetColumn(button, 3);
            g.Children.Add(button);
        }

        // Only a bottom border is drawn, so rows stacked in a StackPanel show a single separator
        // line between each other.
        return new() {
            Child = g,
            BorderBrush = Brush("#28414D"),
            BorderThickness = new(0, 0, 0, 1),
            Background = Brush("#090F15")
        };
    }

    /// <summary>
    /// Rebuilds the page content; every surface is appended to `body` in order, so the
    /// top-to-bottom layout follows the order of the `Add` calls below.
    /// </summary>
    private void GameLoopPage()
    {
        body.Margin = new(0, 11, 0, 0);
        try
        {
            // A non-null visual fixture takes precedence and skips detection entirely; if `Detect`
            // throws, the legacy page is shown and nothing else from this method is added.
            installedGameLoop = gameLoopVisualFixture
                ?? GameLoopLauncher.Detect();
        }
        catch
        {
            GameLoopLegacyPage();
            return;
        }

        GameLoopInstallation install = installedGameLoop;
        // Exact, case-sensitive comparison: any edition string other than "GameLoop Global" is
        // treated as TGB throughout the page.
        bool globalEdition = install.Edition == "GameLoop Global";
        GameLoopRuntimeSnapshot runtimeSnapshot =
            GameLoopRuntime.Capture(install.Root, false);
        string launchTarget = "Choose an installed Android engine";
        try
        {
            // With a fixture the path comes straight from the installation (launcher for Global,
            // emulator for TGB); otherwise the launcher's own selection logic resolves it. Only
            // the last path segment is shown, so a full path ending in AppMarket.exe displays as
            // "AppMarket.exe".
            launchTarget = Path.GetFileName(
                gameLoopVisualFixture != null ? globalEdition
                    ? install.Launcher : install.Emulator
                    : globalEdition
                        ? GameLoopLauncher.GlobalLaunch(install)
                            .Selection.Path
                        : GameLoopLauncher.TgbLaunch(install)
                            .Selection.Path);
        }
        catch (Exception ex)
        {
            // A failed resolution is still shown, not hidden: the text appears both in the launch
            // target box and in the connection rows.
            launchTarget = "Unavailable: " + ex.Message;
        }
        string guestArchitecture = install.AndroidEngineArchitecture;
        // When the installed rootfs architecture is "Unknown", the value read from the guest
        // replaces it only if the emulator window is running and the connection text starts with
        // "Connected" (ordinal, case-sensitive); otherwise the tile keeps showing "Unknown".
        if (guestArchitecture == "Unknown"
            && runtimeSnapshot.WindowPid != null
            && gameLoopConnection.StartsWith(
                "Connected", StringComparison.Ordinal))
            guestArchitecture = gameLoopGuest;

        // One delegate serves both the "Check" row button and the "Reconnect" button; it captures
        // the root of the installation shown when the page was built.
        Action checkGuest = () => ReadGameLoopGuestAsync(install.Root);

        StackPanel installPanel = new();
        Border installSurface = GameLoopReferenceSurface(
            installPanel,
            new(17, 11, 17, 14),
            new(0, 0, 0, 15),
            true);
        body.Children.Add(installSurface);
        // The header row is a fixed 52 high: the title takes the star column and the locator
        // button sizes itself in the Auto column.
        Grid installGrid = new() { Height = 52 };
        installGrid.ColumnDefinitions.Add(new() {
            Width = new GridLength(1, GridUnitType.Star) });
        installGrid.ColumnDefinitions.Add(new() {
            Width = GridLength.Auto });
        installPanel.Children.Add(installGrid);
        StackPanel titleBlock = new();
        StackPanel title = new() {
            Orientation = Orientation.Horizontal
        };
        title.Children.Add(Icon("monitor", 29, "#F7193E", false));
        TextBlock caption = T("Installed emulator", 16, "#ECECEF");
        caption.FontWeight = FontWeights.Bold;
        caption.Margin = new(12, 2, 0, 0);
        title.Children.Add(caption);
        titleBlock.Children.Add(title);
        TextBlock caption2 = T(
            "GameLoop is installed on this PC. Manage your installation, launch and settings below.",
            11, "#A6BDC8");
        // A left margin of 41 matches the 29-wide icon plus the caption's 12 left margin, so the
        // subtitle starts under the caption text rather than under the icon.
        caption2.Margin = new(41, -1, 0, 0);
        titleBlock.Children.Add(caption2);
        installGrid.Children.Add(titleBlock);
        Button locator = B(
            "⊕   Add another TGB / Global installation",
            LocateGameLoopInstallation);
        locator.Height = 34;
        locator.Padding = new(12, 5, 12, 5);
        locator.BorderBrush = Brush("#ED1238");
        locator.Background = Brush("#170B13");
        locator.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(locator, 1);
        installGrid.Children.Add(locator);

        // All detected installations are listed separately from the single one picked above, each
        // wrapped in a choice object for the combo box.
        var installations = GameLoopLauncher.DetectAll()
            .Select(i => new GameLoopInstallChoice(i))
            .ToArray();
        // Only TGB has selectable engines; Global gets an empty array, so the engine combo can
        // never appear for it.
        var engines = globalEdition
            ? Array.Empty<GameLoopEngineChoice>()
            : GameLoopLauncher.TgbEngines(install);
        // The selection expander is shown only when there is an actual choice, meaning more than
        // one installation or more than one engine.
        if (installations.Length > 1 || engines.Length > 1)
        {
            StackPanel add = new() {
                Margin = new(0, 0, 0, 8) };
            // The initially selected entry is the one whose root matches the current installation,
            // compared case-insensitively as Windows paths are.
            if (installations.Length > 1)
                Combo(add, "Detected installation",
                    installations.Cast<object>(),
                    installations.First(choice =>
                        string.Equals(choice.Installation.Root,
                            install.Root,
                            StringComparison.OrdinalIgnoreCase)),
                    value => SelectGameLoopInstallation(
                        ((GameLoopInstallChoice)value).Installation));
            if (!globalEdition && engines.Length > 1)
                Combo(add,
                    "TGB Android engine (32-bit / 64-bit)",
                    engines.Cast<object>(),
                    GameLoopLauncher.SelectedTgbEngine(install),
                    value => SelectTgbEngine((GameLoopEngineChoice)value));
            // Inserting at index 1 puts the expander directly after the header grid (index 0) and
            // before the tiles and detail rows that are appended later.
            installPanel.Children.Insert(1, new Expander {
                Header = "Installation and Android engine selection",
                Content = add,
                Foreground = Brush("#DCE8EF"),
                Margin = new(0, 0, 0, 7)
            });
        }

        UniformGrid tiles = new() {
            Columns = 4,
            Margin = new(0, 4, 0, 8)
        };
        installPanel.Children.Add(tiles);
        tiles.Children.Add(GameLoopReferenceTile("Edition",
            install.Edition, "Installed product metadata", "app-grid"));
        tiles.Children.Add(GameLoopReferenceTile("Launcher version",
            install.LauncherVersion, "AppMarket.exe", "rocket"));
        tiles.Children.Add(GameLoopReferenceTile("Emulator version",
            install.EmulatorVersion, Path.GetFileName(install.Emulator),
            "gear"));
        // The note tells the user where the value came from: an unknown installed architecture
        // means the value can only come from a connected guest.
        tiles.Children.Add(GameLoopReferenceTile("Android engine",
            guestArchitecture,
            install.AndroidEngineArchitecture == "Unknown"
                ? "Verified guest when connected"
                : "Installed rootfs architecture",
            "android"));

        StackPanel details = new();
        details.Children.Add(GameLoopReferenceDetail("Install folder",
            install.Root, "folder", "Open Folder", OpenGameLoopFolder));
        details.Children.Add(GameLoopReferenceDetail("Runtime status",
            runtimeSnapshot.WindowPid != null
                ? "●  Selected emulator running"
                : "Not running", "play"));
        // For Global the row shows the engine process ID from the runtime snapshot, or "Not linked
        // yet" when there is none. For TGB it shows the selected engine's text, or "Choose engine"
        // when no engine is selected.
        string engineState;
        if (globalEdition)
            engineState = runtimeSnapshot.EnginePid is int enginePid
                ? "aow_exe.exe · PID " + enginePid
                : "Not linked yet";
        else
            engineState = GameLoopLauncher.SelectedTgbEngine(install)
                ?.ToString() ?? "Choose engine";
        details.Children.Add(GameLoopReferenceDetail(
            globalEdition ? "Main Android engine" : "Selected Android engine",
            engineState, "chip", "Check", checkGuest));
        installPanel.Children.Add(new Border {
            Child = details,
            BorderBrush = Brush("#344A57"),
            BorderThickness = new(1),
            CornerRadius = new(5)
        });

        // Two equal star columns; the launch panel's right margin of 6 and the connection panel's
        // left margin of 6 give a 12-unit gap between them.
        Grid panels = new() { Margin = new(0, 0, 0, 14) };
        panels.ColumnDefinitions.Add(new() {
            Width = new GridLength(1, GridUnitType.Star) });
        panels.ColumnDefinitions.Add(new() {
            Width = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(panels);

        StackPanel launch = new();
        Border launchSurface = GameLoopReferenceSurface(
            launch,
            new(17, 13, 17, 12),
            new(0, 0, 6, 0),
            true);
        panels.Children.Add(launchSurface);

        StackPanel launchHeader = new() {
            Orientation = Orientation.Horizontal };
        launchHeader.Children.Add(Icon("play", 29, "#F71538", false));
        StackPanel launchCopy = new() { Margin = new(13, 0, 0, 0) };
        TextBlock launchTitle = T("Launch GameLoop", 16, "#ECECEF");
        launchTitle.FontWeight = FontWeights.Bold;
        launchTitle.Margin = new(0);
        launchCopy.Children.Add(launchTitle);
        launchCopy.Children.Add(T(
            globalEdition
                ? "Global GameLoop opens from this installation's AppMarket."
                : "TGB opens its selected AndroidEmulatorEn engine.",
            11, "#9FB4C0"));
        launchHeader.Children.Add(launchCopy);
        launch.Children.Add(launchHeader);
        Button launchButton = Accent(B(
            "▷   Launch GameLoop Normally", LaunchGameLoop));
        launchButton.FontSize = 16;
        launchButton.FontWeight = FontWeights.Bold;
        launchButton.Height = 63;
        launchButton.Margin = new(0, 17, 0, 10);
        launch.Children.Add(launchButton);
        UniformGrid launchActions = new() { Columns = 2 };
        launch.Children.Add(launchActions);
        Button folder = B("▱   Open install folder", OpenGameLoopFolder);
        folder.Height = 36;
        folder.Margin = new(0, 0, 7, 0);
        launchActions.Children.Add(folder);
        // The caption is fixed when the page is built from the current shortcut state, so it
        // reflects the state as of the last rebuild of this page.
        Button shortcut = B(
            GameLoopLauncher.OwnedShortcut()
                ? "Remove desktop shortcut"
                : "Create desktop shortcut",
            ToggleGameLoopShortcut);
        shortcut.Height = 36;
        shortcut.Margin = new(7, 0, 0, 0);
        launchActions.Children.Add(shortcut);
        DockPanel target = new() {
            Margin = new(12, 8, 12, 8)
        };
        StackPanel targetStack = new();
        targetStack.Children.Add(T(globalEdition
            ? "●  AUTOMATIC GLOBAL LAUNCH"
            : "●  TGB ANDROID ENGINE LAUNCH", 10, "#69E6AC"));
        // Shows the file name resolved above, or the "Unavailable: …" message when resolution
        // failed.
        targetStack.Children.Add(T(launchTarget, 12, "#E0EDF2"));
        target.Children.Add(targetStack);
        Border targetSurface = new() {
            Child = target,
            Background = Brush("#0B1922"),
            BorderBrush = Brush("#304652"),
            BorderThickness = new(1),
            CornerRadius = new(5),
            Margin = new(0, 11, 0, 0)
        };
        launch.Children.Add(targetSurface);

        StackPanel connection = new();
        Border connectionSurface =
            GameLoopReferenceSurface(
                connection,
                new(17, 13, 17, 12),
                new(6, 0, 0, 0),
                true);
        // The connection surface goes into the right-hand column of `panels`; the launch surface
        // stays in column 0 by default.
        Grid.SetColumn(connectionSurface, 1);
        panels.Children.Add(connectionSurface);

        StackPanel connectionHeader = new() {
            Orientation = Orientation.Horizontal };
        connectionHeader.Children.Add(Icon("net", 28, "#F71538", false));
        StackPanel connectionCopy = new() { Margin = new(12, 0, 0, 0) };
        TextBlock connectionTitle = T("Connection & version details", 16,
            "#ECECEF");
        connectionTitle.FontWeight = FontWeights.Bold;
        connectionTitle.Margin = new(0);
        connectionCopy.Children.Add(connectionTitle);
        connectionCopy.Children.Add(T(
            "Check GameLoop connection, engine details and launch configuration.",
            11, "#9FB4C0"));
        connectionHeader.Children.Add(connectionCopy);
        connection.Children.Add(connectionHeader);
        StackPanel connectionRows = new() { Margin = new(0, 11, 0, 0) };
        connection.Children.Add(connectionRows);
        // Connection rows never pass an action, so they reserve the button column but leave it
        // empty.
        void AddConnectionRow(string icon, string name, string value) =>
            connectionRows.Children.Add(
                GameLoopReferenceDetail(name, value, icon));
        AddConnectionRow("monitor", "Android connection",
            gameLoopConnection);
        AddConnectionRow("chip", "Android guest",
            gameLoopGuest);
        AddConnectionRow("nav-desktop", "Emulator process",
            runtimeSnapshot.WindowPid == null
                ? "Not running"
                : $"Selected emulator running");
        AddConnectionRow("monitor", "Launch target",
            launchTarget);
        AddConnectionRow("chip", "Guest architecture",
            guestArchitecture);
        DockPanel actions = new() {
            Margin = new(0, 5, 0, 0)
        };
        connection.Children.Add(actions);
        Button refresh = B(
            "⟳   Reconnect", checkGuest);
        refresh.Height = 35;
        refresh.MinWidth = 170;
        refresh.HorizontalAlignment = HorizontalAlignment.Left;
        refresh.BorderBrush = Brush("#E41437");
        refresh.Background = Brush("#180C14");
        DockPanel.SetDock(refresh, Dock.Left);
        actions.Children.Add(refresh);
        // The text is placed last in the DockPanel, so it fills the space to the right of the
        // left-docked Reconnect button.
        TextBlock privilege = T(
            "Guest architecture is read from verified GameLoop Android when connected.",
            10, "#97ACB6");
        privilege.VerticalAlignment = VerticalAlignment.Center;
        privilege.Margin = new(13, 0, 0, 0);
        actions.Children.Add(privilege);

        StackPanel tools = new();
        Border toolsSurface =
            GameLoopReferenceSurface(
                tools,
                new(17, 11, 17, 12),
                new(0, 0, 0, 9),
                true);
        body.Children.Add(toolsSurface);

        StackPanel toolsTitle = new();
        toolsTitle.Orientation = Orientation.Horizontal;
        toolsTitle.Margin = new(0, 0, 0, 9);
        toolsTitle.Children.Add(Icon("tools", 25, "#F71538", false));
        TextBlock toolsHeader = T("GameLoop tools", 16,
            "#ECECEF");
        toolsHeader.FontWeight = FontWeights.Bold;
        toolsHeader.Margin = new(12, 1, 11, 0);
        toolsTitle.Children.Add(toolsHeader);
        toolsTitle.Children.Add(T(
            "Quick access to essential GameLoop tools and utilities.",
            11, "#A9BDC7"));
        tools.Children.Add(toolsTitle);
        UniformGrid toolGrid = new() { Columns = 4 };
        tools.Children.Add(toolGrid);

        (string title, string target,
            string description, string icon)[] apps =
        {
            ("GameLoop Studio", "GameLoop Studio",
                "Create and manage game settings", "gamepad"),
            ("Graphics Editor", "Graphics Editor",
                "Edit PUBG graphics and FPS", "gpu"),
            ("Live Monitor", "Live Monitor",
                "Monitor real performance", "monitor"),
            ("Gameloop Cleaner", "Gameloop Cleaner",
                "Clean cache and temporary files", "nav-broom")
        };
        foreach (var app in apps)
        {
            // Each click captures its own `app`, because a `foreach` variable is a fresh variable
            // on every iteration; when `desktop` is null the click does nothing.
            Button button = B(app.title, () => {
                desktop?.Status(
                    "Preparing " + app.target + "…");
                // The completion callback goes through `Dispatcher.InvokeAsync`, so the "is open."
                // status update runs on the window's dispatcher whichever thread invokes the
                // callback.
                desktop?.LaunchApp(app.target, () =>
                    Dispatcher.InvokeAsync(() =>
                        desktop?.Status(app.target
                            + " is open.")));
            });
            button.Height = 57;
            button.Margin = new(0, 0, 9, 0);
            button.Padding = new(9, 5, 9, 5);
            button.HorizontalContentAlignment =
                HorizontalAlignment.Stretch;
            // The chevron is docked right and the icon docked left before the text is added; as
            // the last child, the text stack fills the remaining middle space.
            DockPanel content = new();
            TextBlock chevron = T("›", 22, "#DDE9EF");
            chevron.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(chevron, Dock.Right);
            content.Children.Add(chevron);
            FrameworkElement iconView = Icon(app.icon, 27, "#E71538", false);
            iconView.Margin = new(0, 0, 11, 0);
            DockPanel.SetDock(iconView, Dock.Left);
            content.Children.Add(iconView);
            StackPanel copy = new();
            TextBlock appTitle = T(app.title, 11, "#ECECEF");
            appTitle.FontWeight = FontWeights.SemiBold;
            appTitle.Margin = new(0);
            copy.Children.Add(appTitle);
            copy.Children.Add(T(app.description, 9, "#8DAAB8"));
            content.Children.Add(copy);
            button.Content = content;
            // The button's content is a panel rather than a plain string, so an explicit
            // automation name gives accessibility tools and UI tests a readable label.
            AutomationProperties.SetName(button, app.title);
            toolGrid.Children.Add(button);
        }

        GameLoopReferenceSession();
        // An automatic guest read starts only for real detection (no fixture), with the emulator
        // window running, the connection never checked, no check already in progress, and no exact
        // `--ui-test` argument on the command line. This stops repeated page builds from starting
        // overlapping reads.
        if (gameLoopVisualFixture == null
            && runtimeSnapshot.WindowPid != null
            && gameLoopConnection == "Not checked"
            && !gameLoopGuestChecking
            && !Environment.GetCommandLineArgs().Contains("--ui-test"))
            ReadGameLoopGuestAsync(install.Root);
    }
}
