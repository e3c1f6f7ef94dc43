/*
 * Partial MainWindow code that runs the shell's interactive chrome: an activity log capped at 60
 * timestamped lines, sidebar and drawer toggles that widen the window when opened, keyboard
 * shortcuts, a connection menu built on demand from discovered CAD instances, light and dark
 * theming through application-wide brush resources, and the bridge to the mini bar. PlanInput is
 * the single shared draft: the mini bar pushes edits in through UpdateMiniDraft, submits through
 * SubmitFromMiniBar and is cleared through ConsumeSubmittedDraft. The flags _executing, _planning
 * and WorkflowBusy decide what menus and submissions may do. OnClosed sets _closed before
 * teardown, so async handlers that resume later stop touching the UI. Placement restore and
 * onboarding setup run only when _initializeServices is set.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

public partial class MainWindow
{
        private void AddLog(string message)
        {
            // Each entry is prefixed with local wall-clock time, so a 14:05:09 message reads
            // "14:05:09  message" with two spaces before the text.
            _activityLines.Add($"{DateTime.Now:HH:mm:ss}  {message}");
            while (_activityLines.Count > 60) _activityLines.RemoveAt(0);
            if (_activityLines.Count > 0)
                ActivityLog.ScrollIntoView(_activityLines[^1]);
        }

        private void ToggleSidebarClicked(object sender, RoutedEventArgs e)
        {
            SidebarPanel.Visibility = SidebarPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            // Opening a panel may widen the window to fit it. Closing a panel never shrinks the
            // window back.
            if (SidebarPanel.Visibility == Visibility.Visible) MakeRoomForSidePanels();
        }

        private void ToggleDrawerClicked(object sender, RoutedEventArgs e)
        {
            DrawerPanel.Visibility = DrawerPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            if (DrawerPanel.Visibility == Visibility.Visible) MakeRoomForSidePanels();
            // The arrow glyph and the tooltip both follow the drawer's new visibility, so they
            // always describe the next click.
            DrawerToggleButton.Content = DrawerPanel.Visibility == Visibility.Visible ? "›" : "‹";
            DrawerToggleButton.ToolTip = DrawerPanel.Visibility == Visibility.Visible ? "收起功能抽屉" : "展开功能抽屉";
        }

        private void FocusTaskInputClicked(object sender, RoutedEventArgs e)
        {
            WorkspaceTabs.SelectedIndex = 0;
            PlanInput.Focus();
        }

        private void FocusActivityFeedClicked(object sender, RoutedEventArgs e)
        {
            ActivityPanel.Visibility = ActivityPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            if (_activityLines.Count > 0) ActivityLog.ScrollIntoView(_activityLines[^1]);
            ActivityLog.Focus();
        }

        private async void ToggleConnectionPanelClicked(object sender, RoutedEventArgs e)
        {
            // The menu is anchored to the clicked button, so any other sender is ignored. A window
            // that is already closed builds nothing.
            if (_closed || sender is not Button button) return;
            // Any running execution, planning or workflow disables plugin installation and skips
            // instance discovery below.
            var blocked = _executing || _planning || WorkflowBusy;
            var menu = new ContextMenu { PlacementTarget = button };
            // Forces the activity panel open so the probe's results appear where the user can see
            // them.
            var diagnostics = new MenuItem { Header = "检查连接 / 运行诊断" }; diagnostics.Click += (_, _) => { ActivityPanel.Visibility = Visibility.Visible; ProbeConnectionsClicked(this, new RoutedEventArgs()); }; menu.Items.Add(diagnostics);
            var logs = new MenuItem { Header = "打开日志文件夹" }; logs.Click += OpenDiagnosticsClicked; menu.Items.Add(logs);
            menu.Items.Add(new Separator());
            var install = new MenuItem { Header = "安装 / 更新自动加载插件…", IsEnabled = !blocked }; install.Click += InstallPluginClicked; menu.Items.Add(install);
            menu.Items.Add(new Separator());
            // This disabled entry only shows the current document name, or a waiting label when no
            // status has been read yet.
            var current = new MenuItem { Header = _status?.Document?.Name ?? "正在等待 AutoCAD", IsEnabled = false }; menu.Items.Add(current);
            // While a read is in progress or work is blocked, the menu opens with only the fixed
            // entries and no instance list.
            if (_reading | blocked) { button.ContextMenu = menu; menu.IsOpen = true; return; }
            try
            {
                var ids = DiscoverCadInstances();
                // When exactly one instance is found and nothing is connected yet, it connects
                // automatically before the list is built. As a result, that entry is shown already
                // checked.
                if (ids.Count == 1 && !_processId.HasValue) await ConnectInstanceAsync(ids[0]);
                foreach (var id in ids)
                {
                    if (_closed) return;
                    var label = $"CAD 实例 {id}";
                    // The label becomes the instance's active document name, or a
                    // no-active-drawing text when the instance reports none. If the read fails
                    // with one of the listed errors, the id-based label is kept with an
                    // unavailable suffix.
                    try { label = (await _client!.ReadAsync(id, null, _lifetime.Token)).Document?.Name ?? "无活动图纸"; }
                    catch (Exception error) when (error is IOException or InvalidDataException or OperationCanceledException or UnauthorizedAccessException or JsonException) { label += "（暂不可用）"; }
                    var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = id == _processId };
                    // Each item captures its own id, so clicking an entry connects to that
                    // specific process.
                    item.Click += async (_, _) => await ConnectInstanceAsync(id);
                    menu.Items.Add(item);
                }
                if (ids.Count == 0) menu.Items.Add(new MenuItem { Header = "安装插件后打开 AutoCAD，即可自动连接", IsEnabled = false });
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { menu.Items.Add(new MenuItem { Header = "正在后台恢复连接", IsEnabled = false }); }
            // The awaits above can outlast the window, so the menu opens only if the window has
            // not closed in the meantime.
            if (!_closed) { button.ContextMenu = menu; menu.IsOpen = true; }
        }

        private void OnWorkspaceKeyDown(object sender, KeyEventArgs e)
        {
            // F4 is checked before the Ctrl test and only counts with no modifiers, so Shift+F4
            // does nothing here.
            if (e.Key == Key.F4 && Keyboard.Modifiers == ModifierKeys.None)
            {
                ToggleMiniBar();
                e.Handled = true;
                return;
            }
            // HasFlag accepts any combination that includes Ctrl, so Ctrl+Shift+B toggles the
            // sidebar just as Ctrl+B does.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            if (e.Key == Key.B) { ToggleSidebarClicked(sender, e); e.Handled = true; }
            if (e.Key == Key.N) { NewTaskClicked(sender, e); e.Handled = true; }
        }

        private void ToggleMiniBar()
        {
            if (_miniBar is null) return;
            // Three cases: a visible mini bar hands control back to the main window, a visible
            // main window switches to the mini bar, and when both are hidden the assistant is
            // restored.
            if (_miniBar.IsVisible) ShowFromMiniBar();
            else if (IsVisible) ShowMiniFromTray();
            else RestoreAssistant();
        }

        private void ToggleThemeClicked(object sender, RoutedEventArgs e)
        {
            ApplyTheme(_theme == "dark" ? "light" : "dark");
            // ApplyTheme has already normalized _theme, so only "light" or "dark" is ever
            // persisted.
            DesktopUiPreferencesStore.Save(1d, _theme);
        }

        private void MinimizeWindowClicked(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);

        private void MaximizeWindowClicked(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
            else SystemCommands.MaximizeWindow(this);
        }

        private void CloseWindowClicked(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);

        private void ApplyTheme(string theme)
        {
            // Any value other than "light", including null or a mistyped name, falls back to dark.
            _theme = theme == "light" ? "light" : "dark";
            var colors = _theme == "light"
                ? new Dictionary<string, Color>
                {
                        ["AppBackgroundBrush"] = Color.FromRgb(0xF4, 0xF7, 0xFB), ["AppShellBrush"] = Color.FromRgb(0xEA, 0xF0, 0xF7),
                        ["AppCardBrush"] = Color.FromRgb(0xFF, 0xFF, 0xFF), ["AppForegroundBrush"] = Color.FromRgb(0x1D, 0x2A, 0x39),
                        ["AppMutedBrush"] = Color.FromRgb(0x4F, 0x62, 0x78), ["AppSecondaryTextBrush"] = Color.FromRgb(0x3B, 0x4D, 0x62),
                        ["AppQuietTextBrush"] = Color.FromRgb(0x63, 0x75, 0x8A), ["AppBorderBrush"] = Color.FromRgb(0xBE, 0xCC, 0xDA),
                        ["AppInputBorderBrush"] = Color.FromRgb(0x91, 0xA5, 0xBA), ["AppAccentBrush"] = Color.FromRgb(0x19, 0x70, 0xA8),
                        ["AppButtonBrush"] = Color.FromRgb(0xDC, 0xE7, 0xF1), ["AppButtonTextBrush"] = Color.FromRgb(0x1D, 0x2A, 0x39),
                        ["AppButtonHoverBrush"] = Color.FromRgb(0xCA, 0xDC, 0xEC), ["AppPrimaryBrush"] = Color.FromRgb(0x1E, 0x77, 0xB8),
                        ["AppPrimaryHoverBrush"] = Color.FromRgb(0x14, 0x66, 0xA3), ["AppTabBrush"] = Color.FromRgb(0xEA, 0xF0, 0xF7),
                        ["AppTabSelectedBrush"] = Color.FromRgb(0xFF, 0xFF, 0xFF), ["AppTabTextBrush"] = Color.FromRgb(0x4F, 0x62, 0x78),
                        ["AppSuccessBrush"] = Color.FromRgb(0x1E, 0x7D, 0x3A), ["AppDangerBrush"] = Color.FromRgb(0xC6, 0x28, 0x28),
                        ["AppWarningBrush"] = Color.FromRgb(0xA8, 0x62, 0x00), ["AppUserBubbleBrush"] = Color.FromRgb(0xDC, 0xEB, 0xF8)
                }
                : new Dictionary<string, Color>
                {
                        ["AppBackgroundBrush"] = Color.FromRgb(0x11, 0x19, 0x23), ["AppShellBrush"] = Color.FromRgb(0x15, 0x21, 0x31),
                        ["AppCardBrush"] = Color.FromRgb(0x1A, 0x26, 0x34), ["AppForegroundBrush"] = Color.FromRgb(0xE7, 0xED, 0xF5),
                        ["AppMutedBrush"] = Color.FromRgb(0x9C, 0xAF, 0xC4), ["AppSecondaryTextBrush"] = Color.FromRgb(0xB6, 0xC6, 0xD9),
                        ["AppQuietTextBrush"] = Color.FromRgb(0x7F, 0x95, 0xAC), ["AppBorderBrush"] = Color.FromRgb(0x2B, 0x40, 0x56),
                        ["AppInputBorderBrush"] = Color.FromRgb(0x52, 0x67, 0x80), ["AppAccentBrush"] = Color.FromRgb(0x77, 0xC8, 0xFF),
                        ["AppButtonBrush"] = Color.FromRgb(0x26, 0x35, 0x47), ["AppButtonTextBrush"] = Color.FromRgb(0xED, 0xF2, 0xF7),
                        ["AppButtonHoverBrush"] = Color.FromRgb(0x34, 0x4A, 0x63), ["AppPrimaryBrush"] = Color.FromRgb(0x3A, 0x9B, 0xFF),
                        ["AppPrimaryHoverBrush"] = Color.FromRgb(0x5A, 0xAB, 0xFF), ["AppTabBrush"] = Color.FromRgb(0x1A, 0x26, 0x34),
                        ["AppTabSelectedBrush"] = Color.FromRgb(0x26, 0x3C, 0x55), ["AppTabTextBrush"] = Color.FromRgb(0xB6, 0xC6, 0xD9),
                        ["AppSuccessBrush"] = Color.FromRgb(0x7B, 0xD8, 0x8F), ["AppDangerBrush"] = Color.FromRgb(0xFF, 0x8A, 0x80),
                        ["AppWarningBrush"] = Color.FromRgb(0xF0, 0xB4, 0x55), ["AppUserBubbleBrush"] = Color.FromRgb(0x22, 0x40, 0x5E)
                };
            // Each key gets a fresh brush in the application resources. Elements that bind through
            // resource references, such as the onboarding card, recolor immediately.
            foreach (var (key, color) in colors) Application.Current.Resources[key] = new SolidColorBrush(color);
            var assetBrand = _theme == "light" ? "autocad_agent_light" : "autocad_agent";
            // The product icon and the window icon both point at the same 256-pixel image for the
            // theme.
            Application.Current.Resources["AppProductIconSource"] = new BitmapImage(new Uri($"pack://application:,,,/RenvaTro.Desktop;component/Assets/Brand/{assetBrand}_256.png"));
            Application.Current.Resources["AppWindowIconSource"] = new BitmapImage(new Uri($"pack://application:,,,/RenvaTro.Desktop;component/Assets/Brand/{assetBrand}_256.png"));
            _tray?.SetTheme(_theme == "light");
            ThemeToggleButton.Content = _theme == "dark" ? "☀" : "☾";
            ThemeToggleButton.ToolTip = _theme == "dark" ? "切换为浅色模式" : "切换为深色模式";
            // Applies the native window theme to every open window, not just this one, so the mini
            // bar and any dialogs follow the switch.
            foreach (Window window in Application.Current.Windows) NativeWindowTheme.Apply(window, _theme == "dark");
        }
        private void OnClosed(object? sender, EventArgs args)
        {
            // Set first, so any async handler that resumes during or after teardown sees the
            // window as closed.
            _closed = true;
            // Static events would otherwise keep calling into this closed window and keep it
            // reachable.
            OperationTrace.Recorded -= RecordOperation;
            ToolClient.Rejected -= RecordToolRejection;
            _restartServer?.Dispose();
            _tray?.Dispose();
            // The periodic save timer stops before the final save, so the two cannot overlap.
            _workspaceSaveTimer.Stop();
            SaveLocalWorkspace();
            _miniBar?.Close();
            _cadForegroundHotkey?.Dispose();
            _timer.Stop();
            // Each watcher is disposed before the dictionary is cleared, so none is left running
            // without a reference.
            foreach (var watcher in _updateCadWatchers.Values) watcher.Dispose();
            _updateCadWatchers.Clear();
            // Tokens are cancelled before _lifetime is disposed, so pending operations observe the
            // cancellation rather than a disposed source.
            _lifetime.Cancel();
            _conversation.Cancel();
            _lifetime.Dispose();
            CloseAccount();
            _planningHttp.Dispose();
            _diagnosticHttp.Dispose();
        }

        private void RestoreMainWindowPlacement()
        {
            if (!_initializeServices) return;
            var saved = MainWindowPlacementStore.Load();
            if (saved is not null)
            {
                // The window always owns its position. WindowStartupLocation
                // would otherwise override this computed point during restore.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = saved.Left;
                Top = saved.Top;
                // Saved sizes below the minimum are raised to it. For example, with a MinWidth of
                // 900, a saved width of 700 restores as 900.
                Width = Math.Max(MinWidth, saved.Width);
                Height = Math.Max(MinHeight, saved.Height);
            }
            // Runs even when nothing was saved, keeping the window inside the current screen after
            // monitor changes.
            WindowPresentation.FitToScreen(this);
            // Placement is saved on every close through this handler, which is added once per call
            // of this method.
            Closing += (_, _) => MainWindowPlacementStore.Save(this);
        }

        private void MakeRoomForSidePanels()
        {
            // Maximized or minimized windows are left alone, since their width is not
            // user-controlled.
            if (WindowState != WindowState.Normal) return;
            // The width needed is 760 plus the width of each visible panel. For example, a
            // 240-wide sidebar and a 320-wide drawer give 1320.
            var required = 760 + (SidebarPanel.Visibility == Visibility.Visible ? SidebarPanel.Width : 0) + (DrawerPanel.Visibility == Visibility.Visible ? DrawerPanel.Width : 0);
            var area = MiniBarWindow.CurrentWorkArea(this);
            // The window only ever grows here, and the growth is capped 32 below the work-area
            // width. On a 1280-wide work area, that 1320 becomes 1248.
            if (Width < required) Width = Math.Min(required, area.Width - 32);
            WindowPresentation.FitToScreen(this);
        }

        private void InitializeMiniBar()
        {
            _miniBar = new MiniBarWindow(this);
            _miniBar.SyncDraft(PlanInput.Text);
            // Passes the document name, whether CAD is ready, and whether any status exists yet,
            // so the mini bar can tell "not connected" apart from "not ready".
            _miniBar.SetConnection(_status?.Document?.Name, _status?.Readiness == CadReadiness.Ready, _status is not null);
        }

        /// <summary>
        /// Hides the mini bar, records the main view as the last one shown, un-minimizes the
        /// window, then shows, activates and focuses the draft box.
        /// </summary>
        internal void ShowFromMiniBar() { _miniBar?.Hide(); _lastAssistantView = "main"; if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Show(); Activate(); PlanInput.Focus(); }
        private void ShowMiniBarClicked(object sender, RoutedEventArgs e) { if (_miniBar is null) return; ShowMiniFromTray(); }
        internal void OpenFromMiniBar(string slashCommand)
        {
            // "/tk" is handled by the mini bar's frame-fitting path without bringing the main
            // window forward. Every other command first shows the main window.
            if (slashCommand == "/tk") { FitFrameFromMiniBar(); return; }
            ShowFromMiniBar();
            SubmitFromMiniBar(slashCommand); }
        internal async void OpenDraftFrameFromMiniBar() => await ToggleFrameAsync(true);
        internal void OpenStandardPartLibraryFromMiniBar() { ShowFromMiniBar(); StandardPartLibraryClicked(this, new RoutedEventArgs()); }
        // True only when this input was handed to the shared prepare action and is
        // about to land in the one visible draft box. Empty text and any busy state
        // leave the draft untouched so the caller can keep it.
        internal bool SubmitFromMiniBar(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;
            // Any busy flag, or a submission already pending, rejects the input, so two
            // submissions can never overlap.
            if (_executing || _planning || _submissionPending || WorkflowBusy) return false;
            PlanInput.Text = input;
            PreparePlanClicked(this, new RoutedEventArgs());
            return true;
        }

        // Mini-bar edits land here rather than the other way round: the Window
        // stays mounted while hidden, so this box is always the single draft.
        internal void UpdateMiniDraft(string input)
        {
            if (PlanInput.Text != input) PlanInput.Text = input;
        }

        // Clears the shared draft, but only when it still holds what the caller
        // just handed off. A draft edited while that hand-off was processing is
        // newer than the submission and must survive.
        internal void ConsumeSubmittedDraft(string submitted)
        {
            // Compares against the exact handed-off text. If "draw a bolt" was submitted and the
            // draft now reads "draw a bolt M8", nothing is cleared.
            if (PlanInput.Text != submitted) return;
            PlanInput.Clear();
            // The mini bar is reset as well, so both views show the same empty draft.
            _miniBar?.SyncDraft("");
        }

        private void InitializeOnboarding()
        {
            if (!_initializeServices) return;
            // The stored onboarding state is loaded before the card is built, so RefreshOnboarding
            // can reflect steps that are already done.
            _onboarding = _onboardingStore.Load();
            var heading = new TextBlock { Text = "上手三步", FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            _onboardingProgress = new TextBlock { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // Uses a resource reference rather than a fixed brush, so a later theme switch
            // recolors this text.
            _onboardingProgress.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedBrush");
            var close = new Button { Content = "×", Width = 26, Height = 26, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), ToolTip = "关闭引导（可从标题栏“?”重新打开）" };
            close.Click += (_, _) => DismissOnboarding();
            var header = new DockPanel { LastChildFill = false };
            // With LastChildFill off, the close button is docked right and added first, while the
            // heading and progress flow left to right.
            DockPanel.SetDock(close, Dock.Right); header.Children.Add(close); header.Children.Add(heading); header.Children.Add(_onboardingProgress);
            _onboardingRows = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var contentPanel = new StackPanel();
            contentPanel.Children.Add(header); contentPanel.Children.Add(_onboardingRows);
            _onboardingCard = new Border
            {
                Child = contentPanel,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 10, 12),
                Margin = new Thickness(0, 0, 0, 14)
            };
            // The card's colors come from theme resources, so it follows theme switches without
            // being rebuilt.
            _onboardingCard.SetResourceReference(Border.BackgroundProperty, "AppCardBrush");
            _onboardingCard.SetResourceReference(Border.BorderBrushProperty, "AppAccentBrush");
            AutomationPropertiesName(_onboardingCard, "新手引导：上手三步");
            // Inserted at index 0, so the card sits above the existing chat content.
            ChatContent.Children.Insert(0, _onboardingCard);
            // Fills the step rows and the progress text once the card exists.
            RefreshOnboarding();
        }

        /// <summary>
        /// Sets the accessible name that assistive technologies announce for the element.
        /// </summary>
        private static void AutomationPropertiesName(DependencyObject element, string name) => AutomationProperties.SetName(element, name);
    }
