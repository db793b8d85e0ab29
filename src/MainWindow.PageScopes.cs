/*
 * Small helper classes that each hold the owning MainWindow plus the controls or values their
 * callbacks read, so UI events can be wired to their methods. The advanced category classes filter
 * manifest files by category and pass apply, restore and completion checks through to the window.
 * DashboardToggles and ChromeLayout build cards and caption buttons and resize the layout when the
 * grid or root size changes. GameLoopPageScope and StudioPage turn combo and switch changes into
 * edits of owner.settings or owner fields, then often call owner.Navigate so the rebuilt page
 * shows the new values. Studio edits are only recorded through settings.MarkEdited; SaveStudio is
 * what writes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Win32;

namespace GameloopFix
{
    public sealed partial class MainWindow
    {
        // Advanced files: per-category selection and completion checks.
        private sealed partial class AdvancedCategorySelection
        {
            /// <summary>
            /// Exact equality on the category value, with no trimming or case folding.
            /// </summary>
            internal bool MatchesCategory(AdvancedOptimizationFile f)
            {
                return f.Category == category;
            }

            internal bool IsCompleted(AdvancedOptimizationFile f)
            {
                // A path counts as completed only under this category; the same path in
                // completedPaths under another category makes this return false.
                return f.Category == category && view.completedPaths.Contains(f.Path);
            }

            internal void Select()
            {
                // The window's category is set before Render, so the render reads the new
                // selection.
                view.window.advancedFileCategory = category;
                view.Render();
            }
        }

        // The window and verified manifest a category action runs against.
        private sealed class AdvancedManifestScope { public MainWindow window; public AdvancedOptimizationManifest manifest; }

        /// <summary>
        /// Pairs one category with a scope; several actions can share the same scope object, and
        /// each applies against that scope's manifest.
        /// </summary>
        private sealed class AdvancedCategoryAction
        {
            public string category;
            public AdvancedManifestScope scope;

            internal bool MatchesCategory(AdvancedOptimizationFile f)
            {
                return f.Category == category;
            }

            internal void Apply()
            {
                // The category and the verified manifest held by the scope are passed on together;
                // nothing is applied here.
                scope.window.ApplyAdvancedCategory(category, scope.manifest);
            }
        }

        /// <summary>
        /// Reaches the window through categoryAction.scope, so categoryAction and its scope must be
        /// assigned before Restore is called.
        /// </summary>
        private sealed class AdvancedOriginalAction
        {
            public AdvancedOptimizationFile file;
            public AdvancedCategoryAction categoryAction;

            internal void Restore()
            {
                categoryAction.scope.window.ApplyAdvancedOriginal(file);
            }
        }

        // Dashboard cards for the mini HUD and the game FPS overlay.
        private sealed class DashboardToggles
        {
            /// <summary>
            /// Shown or hidden only by OnGridSizeChanged, based on the grid's width.
            /// </summary>
            public System.Windows.Controls.Image brandLogo;
            public Grid grid;
            public MainWindow owner;

            internal void OnGridSizeChanged(object sender, SizeChangedEventArgs e)
            {
                // The threshold is inclusive: a width of 1200 shows the logo, and 1199.5 collapses
                // it.
                brandLogo.Visibility = grid.ActualWidth >= 1200 ? Visibility.Visible : Visibility.Collapsed;
            }

            /// <summary>
            /// The mini flag picks both the click action and which pair of owner fields gets the
            /// toggle and its state text. Calling this twice with the same flag overwrites the
            /// earlier references.
            /// </summary>
            internal void AddToggle(int column, string title, string note, bool mini)
            {
                DockPanel card = new DockPanel { Margin = new Thickness(12, 7, 12, 6) };
                ToggleButton toggle = new ToggleButton { Style = (Style)owner.FindResource("OptimizationSwitch"), VerticalAlignment = VerticalAlignment.Center, ToolTip = title + " on or off" };
                AutomationProperties.SetName(toggle, title + " dashboard toggle");
                // The handler does not read IsChecked; it only calls the owner's toggle method for
                // the overlay or the game HUD.
                toggle.Click += (_, _) =>
                {
                    if (mini) { owner.ToggleOverlay(); return; }
                    owner.ToggleGameHud();
                };
                DockPanel.SetDock(toggle, Dock.Right);
                card.Children.Add(toggle);
                StackPanel text = new StackPanel();
                TextBlock heading = MainWindow.T(title, 14, "#F4F8FA");
                heading.FontWeight = FontWeights.SemiBold;
                heading.Margin = new Thickness(0, 0, 0, 5);
                text.Children.Add(heading);
                // The text always starts as OFF; keeping a reference in the owner fields below
                // lets other code rewrite it later.
                TextBlock state = MainWindow.T("OFF · " + note, 10, "#9BB1BC");
                state.Margin = new Thickness(0);
                text.Children.Add(state);
                card.Children.Add(text);
                if (mini)
                {
                    owner.dashboardMiniToggle = toggle;
                    owner.dashboardMiniState = state;
                }
                else
                {
                    owner.dashboardFpsToggle = toggle;
                    owner.dashboardFpsState = state;
                }
                // Both gradient colours carry an alpha byte, so the card is semi-transparent; 125
                // is the gradient angle in degrees.
                Border shell = new Border
                {
                    Child = card,
                    Background = new LinearGradientBrush(MainWindow.Brush("#B9243945").Color, MainWindow.Brush("#C50C1F29").Color, 125),
                    BorderBrush = MainWindow.Brush("#3E5360"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(7),
                    Margin = new Thickness(0, 5, 8, 5)
                };
                // Cards go into the column the caller passes, so each dashboard toggle needs its
                // own column index.
                Grid.SetColumn(shell, column);
                grid.Children.Add(shell);
            }
        }

        // GameLoop page: installation, engine, folder, launch and shortcut actions.
        private sealed class GameLoopPageScope
        {
            public MainWindow owner;
            public GameLoopInstallation install;
            public StackPanel connectionRows;

            /// <summary>
            /// Starts reading the guest for this installation's root; exceptions thrown while the
            /// call starts are reported through owner.Fail.
            /// </summary>
            internal void ReadGuest()
            {
                try
                {
                    owner.ReadGameLoopGuestAsync(install.Root);
                }
                catch (Exception ex)
                {
                    owner.Fail(ex);
                }
            }

            internal bool IsSelected(GameLoopInstallChoice i)
            {
                // Root paths are compared ignoring case, so C:\GameLoop and c:\gameloop count as
                // the same installation.
                return i.Installation.Root.Equals(install.Root, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Switching installations selects it in the launcher, clears the target and reloads
            /// settings. It then drops the cached PUBG target, bytes and choice, and resets the
            /// verification and connection texts, because those belong to the previous
            /// installation. The page is rebuilt last, so it shows the cleared state.
            /// </summary>
            internal void OnInstallationChanged(object v)
            {
                GameLoopInstallChoice choice = (GameLoopInstallChoice)v;
                GameLoopLauncher.Select(choice.Installation);
                owner.installedGameLoop = choice.Installation;
                owner.settings.Target = "";
                GameLoopConfig.Load(owner.settings, null);
                owner.pubgTarget = null;
                owner.pubgBytes = null;
                owner.pubgChoice = null;
                owner.graphicsConnectionVerified = false;
                owner.gameLoopGuest = "Connect to check";
                owner.gameLoopConnection = "Not checked";
                owner.Navigate("GameLoop");
            }

            internal void OnEngineChanged(object v)
            {
                // Changing the engine resets the guest and connection texts, so results from the
                // old engine are not shown.
                GameLoopLauncher.SelectTgbEngine(install, (GameLoopEngineChoice)v);
                owner.gameLoopGuest = "Connect to check";
                owner.gameLoopConnection = "Not checked";
                owner.Navigate("GameLoop");
            }

            internal void OpenFolder()
            {
                // UseShellExecute is needed to open a folder path through the shell; without it,
                // .NET tries to run the path as an executable.
                Process.Start(new ProcessStartInfo(install.Root) { UseShellExecute = true });
            }

            internal void Launch()
            {
                owner.LaunchGameLoopNormally(true);
            }

            internal void ToggleShortcut()
            {
                // Removes the shortcut only when OwnedShortcut reports it; otherwise it creates
                // one. The message is the same either way.
                if (GameLoopLauncher.OwnedShortcut())
                    GameLoopLauncher.RemoveDesktopShortcut();
                else
                    GameLoopLauncher.CreateDesktopShortcut(null, install);
                owner.Say("GameLoop desktop shortcut updated.");
                owner.Navigate("GameLoop");
            }

            internal void NavigateTo(string target)
            {
                owner.Navigate(target);
            }

            /// <summary>
            /// Three columns: a fixed 35-pixel icon, a caption that takes the remaining width, and
            /// an auto-sized value that sits at the right edge. A one-pixel bottom border separates
            /// the rows.
            /// </summary>
            internal void AddConnectionRow(string icon, string label, string value)
            {
                Grid row = new Grid { Height = 28 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                FrameworkElement glyph = MainWindow.Icon(icon, 17, "#C5DCE6", false);
                glyph.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(glyph);
                TextBlock caption = MainWindow.T(label, 11, "#D8E5EA");
                caption.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(caption, 1);
                row.Children.Add(caption);
                TextBlock text = MainWindow.T(value, 11, "#E3EEF3");
                text.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(text, 2);
                row.Children.Add(text);
                connectionRows.Children.Add(new Border { Child = row, BorderBrush = MainWindow.Brush("#263C49"), BorderThickness = new Thickness(0, 0, 0, 1) });
            }
        }

        // Window chrome: caption buttons, overlay menu, navigation and responsive layout.
        private sealed class ChromeLayout
        {
            public MainWindow owner;
            public StackPanel controls;
            public Button overlayMenuButton;
            public Grid root;
            public Border fpsShell;
            public StackPanel footer;
            public Button contact;
            public StackPanel nav;
            public DockPanel main;
            public Grid floatingHero;

            /// <summary>
            /// SetIsHitTestVisibleInChrome is needed because the button sits in the WindowChrome
            /// caption area; without it, clicks would go to the title bar. The button is returned
            /// so the caller can keep a reference to it.
            /// </summary>
            internal Button AddCaptionButton(string caption, string tooltip, Action action)
            {
                Button button = owner.B(caption, action);
                button.Width = 38;
                button.Height = 31;
                button.FontSize = 17;
                button.Padding = new Thickness(0);
                button.Margin = new Thickness(1, 0, 0, 0);
                button.Background = MainWindow.Brush("#090D12");
                button.BorderThickness = new Thickness(0);
                button.ToolTip = tooltip;
                AutomationProperties.SetName(button, tooltip);
                WindowChrome.SetIsHitTestVisibleInChrome(button, true);
                controls.Children.Add(button);
                return button;
            }

            internal void ShowOverlayMenu()
            {
                // The menu is built fresh on each open, so the check marks reflect the current
                // state: Mini HUD when the overlay is visible, Game FPS when gameHud exists.
                ContextMenu menu = new ContextMenu { PlacementTarget = overlayMenuButton };
                MenuItem miniHud = new MenuItem { Header = "Mini HUD", IsCheckable = true, IsChecked = owner.overlay?.IsVisible ?? false };
                miniHud.Click += (_, _) => owner.ToggleOverlay();
                menu.Items.Add(miniHud);
                MenuItem gameFps = new MenuItem { Header = "Game FPS", IsCheckable = true, IsChecked = owner.gameHud != null };
                gameFps.Click += (_, _) => owner.ToggleGameHud();
                menu.Items.Add(gameFps);
                menu.IsOpen = true;
            }

            internal void Minimize()
            {
                owner.WindowState = WindowState.Minimized;
            }

            internal void ToggleMaximize()
            {
                owner.WindowState = owner.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }

            internal void CloseWindow()
            {
                owner.Close();
            }

            internal void HideWindow()
            {
                owner.Hide();
            }

            internal void OpenContact(object sender, RoutedEventArgs e)
            {
                try
                {
                    // Opens the contact page through the shell; a failure, such as having no
                    // handler for the link, goes to owner.Fail.
                    Process.Start(new ProcessStartInfo("https://discord.com/users/100000000000000001") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    owner.Fail(ex);
                }
            }

            internal void OnRootSizeChanged(object sender, SizeChangedEventArgs e)
            {
                // Below 1180 pixels wide the layout goes compact. For example, at a width of 1100
                // the sidebar column shrinks from 210 to 180 and the margins and button heights
                // tighten.
                bool compact = root.ActualWidth < 1180;
                root.ColumnDefinitions[0].Width = new GridLength(compact ? 180 : 210);
                fpsShell.Margin = compact ? new Thickness(18, 14, 13, 0) : new Thickness(18, 27, 13, 16);
                footer.Margin = compact ? new Thickness(9, 9, 9, 5) : new Thickness(9, 9, 9, 27);
                contact.Margin = compact ? new Thickness(3, 0, 3, 1) : new Thickness(3, 12, 3, 1);
                // Only buttons that are the direct Child of a Border in footer or nav are resized;
                // other children are left as they are.
                foreach (Border border in footer.Children.OfType<Border>())
                {
                    if (border.Child is Button button) button.Height = compact ? 32 : 39;
                }
                foreach (Border border in nav.Children.OfType<Border>())
                {
                    if (border.Child is Button button) button.Height = compact ? 31 : 39;
                }
                main.Margin = compact ? new Thickness(15, 0, 17, 0) : new Thickness(23, 0, 17, 0);
                // The floating hero copies main's margin, so both stay aligned in either layout.
                floatingHero.Margin = main.Margin;
                // The header is updated after the column and margins change, so it measures
                // against the new layout.
                owner.UpdateHeaderResponsive();
            }

            internal void NavigateTo(string name)
            {
                owner.Navigate(name);
            }

            internal void NavigateFromMenu(string name)
            {
                // Opening Network Analyzer from the menu resets its tab to Dashboard first;
                // NavigateTo does not do this.
                if (name == "Network Analyzer") owner.networkTab = "Dashboard";
                owner.Navigate(name);
            }
        }

        // Studio: staged edits are marked and applied on the next GameLoop launch.
        private sealed class StudioPage
        {
            public MainWindow owner;
            public Button topApply;
            public Action refreshSummary;

            internal void ApplyNow()
            {
                owner.SaveStudio("studio");
            }

            /// <summary>
            /// Records the changed setting names, shows the top Apply button and refreshes the
            /// summary. refreshSummary must be assigned before the first edit.
            /// </summary>
            internal void MarkEdited(params string[] names)
            {
                owner.settings.MarkEdited(names);
                topApply.Visibility = Visibility.Visible;
                refreshSummary();
            }

            /// <summary>
            /// Behaves exactly like MarkEdited; rendering edits take the same path.
            /// </summary>
            internal void MarkRenderingEdited(params string[] names) => MarkEdited(names);

            /// <summary>
            /// Restyles the combo that owner.Combo creates. If the combo's parent is a StackPanel,
            /// its margin is adjusted, and so is its first child when that child is a TextBlock
            /// caption.
            /// </summary>
            internal ComboBox StudioCombo(Panel parent, string label, IEnumerable<object> choices, object value, Action<object> changed)
            {
                ComboBox combo = owner.Combo(parent, label, choices, value, changed);
                combo.MinHeight = 32;
                combo.Margin = new Thickness(0, 2, 3, 3);
                if (combo.Parent is StackPanel holder)
                {
                    holder.Margin = new Thickness(0, 0, 6, 0);
                    if (holder.Children[0] is TextBlock caption) caption.Margin = new Thickness(0, 0, 0, 3);
                }
                return combo;
            }

            internal bool IsActiveIdentity(GameLoopInstallation i)
            {
                // A target ending in \TxGameAssistant, ignoring case, maps to TxGameAssistant; any
                // other target, including an empty one, maps to MobileGamePC. The installation is
                // active when its product key name equals that value.
                return GameLoopConfig.ProductKeyName(i) == (owner.settings.Target.EndsWith(@"\TxGameAssistant", StringComparison.OrdinalIgnoreCase) ? "TxGameAssistant" : "MobileGamePC");
            }

            internal void OnCpuChanged(object v)
            {
                // The combo's choices must be boxed ints, or this cast throws.
                owner.settings.Cpu = (int)v;
                MarkEdited("VMCpuCount");
            }

            internal void OnRamChanged(object v)
            {
                // RAM is stored in megabytes, taken from the selected RamChoice.
                owner.settings.Ram = ((RamChoice)v).Mb;
                MarkEdited("VMMemorySizeInMB");
            }

            /// <summary>
            /// As an async void method it returns no task, so the try/catch here is the only place
            /// its errors are handled.
            /// </summary>
            internal async void ApplyJoystickSpeed()
            {
                try
                {
                    string result = await owner.Backend("Checking GameLoop joystick mappings…", () => JoystickSpeed.Apply(owner.engine.Journal));
                    owner.engine.Log(result);
                    owner.Say(result);
                    // When the change still needs the emulator restarted, the result is also shown
                    // in a dialog.
                    if (JoystickSpeed.Pending) owner.ShowText("Restart Android emulator", result);
                }
                catch (Exception ex)
                {
                    owner.Fail(ex);
                }
            }

            internal async void RestoreJoystickSpeed()
            {
                try
                {
                    string result = await owner.Backend("Restoring original WASD speed values…", () => JoystickSpeed.Restore(owner.engine.Journal));
                    owner.engine.Log(result);
                    owner.Say(result);
                    if (JoystickSpeed.Pending) owner.ShowText("Restart Android emulator", result);
                }
                catch (Exception ex)
                {
                    owner.Fail(ex);
                }
            }

            internal bool IsCurrentResolution(ResolutionChoice r)
            {
                return r.Value == owner.settings.Resolution;
            }

            /// <summary>
            /// Unlike the CPU or DPI changes, a resolution change marks two keys and rebuilds the
            /// page.
            /// </summary>
            internal void OnResolutionChanged(object v)
            {
                owner.settings.Resolution = ((ResolutionChoice)v).Value;
                MarkEdited("VMResWidth", "VMResHeight");
                owner.Navigate(owner.page);
            }

            internal void OnDpiChanged(object v)
            {
                owner.settings.Dpi = (int)v;
                MarkEdited("VMDPI");
            }

            /// <summary>
            /// Whether a text field may be edited is decided by GameLoopConfig from the current
            /// settings.
            /// </summary>
            internal bool CanEdit(string n)
            {
                return GameLoopConfig.CanEditText(owner.settings, n);
            }

            internal bool IsCurrentDefinition(GameSettingChoice x)
            {
                return x.Value == owner.settings.GameDefinition;
            }

            /// <summary>
            /// The selected choice's Value is stored and marked under the game's content-scale key.
            /// </summary>
            internal void OnDefinitionChanged(object v)
            {
                owner.settings.GameDefinition = ((GameSettingChoice)v).Value;
                MarkEdited("com.tencent.ig_ContentScale");
            }

            internal bool IsCurrentQuality(GameSettingChoice x)
            {
                return x.Value == owner.settings.GameGraphicsQuality;
            }

            /// <summary>
            /// Same pattern as the definition choice, under the render-quality key.
            /// </summary>
            internal void OnQualityChanged(object v)
            {
                owner.settings.GameGraphicsQuality = ((GameSettingChoice)v).Value;
                MarkEdited("com.tencent.ig_RenderQuality");
            }

            internal void OnDedicatedGpuChanged(bool v)
            {
                owner.settings.DedicatedGpu = v;
                MarkEdited("GraphicsCardEnabled");
            }

            internal void OnAdbChanged(bool v)
            {
                owner.settings.AdbDebug = v;
                MarkEdited("AdbDisable");
            }

            internal void OnRootChanged(bool v)
            {
                owner.settings.RootAccess = v;
                MarkEdited("RootEnabled");
            }

            internal void OnAntiAliasingChanged(object v)
            {
                owner.settings.AntiAliasing = ((AliasingChoice)v).Value;
                MarkEdited("FxaaQuality");
            }

            /// <summary>
            /// Both resolution keys are marked before SaveStudio, so they are included even if the
            /// resolution was not changed.
            /// </summary>
            internal void SaveResolution()
            {
                MarkEdited("VMResWidth", "VMResHeight");
                owner.SaveStudio("resolution");
            }

            internal void SaveModel()
            {
                owner.SaveStudio("model");
            }

            internal void Recommend()
            {
                // The recommendation only changes the settings held in memory; the page is rebuilt
                // to show it, and nothing is saved until the user applies.
                GameLoopConfig.Recommend(owner.settings);
                owner.Navigate(owner.page);
                owner.Say("CPU and RAM recommendation loaded. Renderer, caches, resolution and DPI were preserved. Review & save to apply.");
            }

            internal void Reload()
            {
                // Reloading from the installation overwrites any unsaved choices in
                // owner.settings.
                GameLoopConfig.Load(owner.settings, null);
                owner.Navigate(owner.page);
                owner.Say("Installed settings reloaded; unsaved choices discarded.");
            }

            internal async void VerifyRuntime()
            {
                try
                {
                    owner.Say("Reading actual Android RAM, display and model…");
                    // The verification runs on a worker thread; after the await, the code
                    // continues on the UI thread to log and show the result.
                    string result = await Task.Run<string>(StudioVerification.VerifyRuntime);
                    owner.engine.Log(result);
                    owner.ShowText("Actual GameLoop verification", result);
                }
                catch (Exception ex)
                {
                    owner.Fail(ex);
                }
            }

            internal void ChooseAppMarket()
            {
                // The filter only offers files named AppMarket.exe.
                OpenFileDialog dialog = new OpenFileDialog { Filter = "GameLoop AppMarket|AppMarket.exe" };
                // ShowDialog returns a nullable bool, so cancelling leaves exe unchanged.
                if (dialog.ShowDialog(owner) == true)
                {
                    owner.exe = dialog.FileName;
                    owner.Navigate(owner.page);
                }
            }

            internal void LaunchNormally()
            {
                owner.LaunchGameLoopNormally(false);
            }

            internal void InstallShaders()
            {
                // Passes the single step pl-shaders to the advanced runner.
                owner.RunAdvanced(new[] { "pl-shaders" });
            }

            internal void CreateShortcut()
            {
                DesktopTools.Shortcut(owner.Exe());
                owner.Say("Desktop shortcut created.");
            }

            internal void RemoveShortcut()
            {
                // The shortcut path is shown for confirmation; nothing is removed if the user
                // declines.
                if (owner.Confirm("Remove shortcut", DesktopTools.ShortcutPath))
                {
                    DesktopTools.RemoveShortcut();
                    owner.Say("Owned shortcut removed.");
                }
            }
        }
    }
}
