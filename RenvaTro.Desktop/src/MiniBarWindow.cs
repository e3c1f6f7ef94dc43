/*
 * The compact command bar that floats beside AutoCAD. It is built in code like the other small
 * windows: a draggable strip with the connection state, the draft box, and buttons for the frame
 * (fit, auto, settings), the standard-part drawer and the main window; under it a task card that
 * mirrors the compact task state with stop, confirm, resume, view and undo. The draft box is a
 * mirror of the main window's PlanInput: edits go out through UpdateMiniDraft, Enter submits
 * through SubmitFromMiniBar (the main window clears the draft once the task has it), and
 * SyncDraft brings outside changes in. Closing only hides the bar until the main window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace RenvaTro.Desktop;

/// <summary>
/// The bar owns no task logic of its own. Every button, checkbox click and draft edit is forwarded
/// to the owning main window, and that window pushes state back through the internal Show, Set and
/// Sync methods.
/// </summary>
internal sealed class MiniBarWindow : Window
{
    private readonly MainWindow _owner;
    /// <summary>
    /// The input is added last to a DockPanel with LastChildFill, so it takes whatever width the
    /// connection label and the right-hand button group leave, within 320 to 520 units.
    /// </summary>
    private readonly TextBox _input = new() { MinWidth = 320, MaxWidth = 520, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 4, 6, 4) };
    private readonly TextBlock _connection = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), MaxWidth = 160, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _version = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Opacity = 0.7 };
    private readonly CheckBox _autoFrame = new() { Content = "自动图框", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
    private readonly Border _card = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(10), Margin = new Thickness(0, 6, 0, 0), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) };
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), MaxWidth = 640 };
    private readonly TextBlock _steps = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), MaxWidth = 640, Opacity = 0.85 };
    private readonly WrapPanel _choices = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly Button _stop = new() { Content = "停止" };
    private readonly Button _confirm = new() { Content = "确认执行" };
    private readonly Button _resume = new() { Content = "继续" };
    private readonly Button _follow = new() { Content = "查看本次成果" };
    private readonly Button _undo = new() { Content = "撤销本次全部" };
    /// <summary>
    /// This is a one-shot timer: its Tick stops it before collapsing the card. Every Show and Begin
    /// call stops it first, so a pending fold cannot hide a card that was refreshed during the
    /// three-second pause.
    /// </summary>
    private readonly DispatcherTimer _dismiss = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// This flag is true only while SyncDraft writes the text, so the TextChanged handler does not
    /// echo an incoming draft back through UpdateMiniDraft.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// This flag is set on the first placement, so later shows keep the position the user dragged
    /// the bar to instead of snapping back to the bottom.
    /// </summary>
    private bool _placed;

    public MiniBarWindow(MainWindow owner)
    {
        _owner = owner;
        Title = "RenvaTro 小窗口";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // SizeToContent on both axes lets the window grow when the task card appears and shrink
        // when it collapses.
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = true;
        // These are dynamic resource references rather than fixed brushes, so the bar picks up new
        // brushes when those resource keys are replaced.
        SetResourceReference(BackgroundProperty, "AppShellBrush");
        SetResourceReference(ForegroundProperty, "AppForegroundBrush");
        SetResourceReference(BorderBrushProperty, "AppBorderBrush");
        BorderThickness = new Thickness(1);
        _card.SetResourceReference(Border.BackgroundProperty, "AppCardBrush");
        _card.SetResourceReference(Border.BorderBrushProperty, "AppBorderBrush");

        var bar = new DockPanel { LastChildFill = true };
        var grip = new TextBlock { Text = "⠿", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.SizeAll, ToolTip = "拖动" };
        // A borderless window has no title bar, so this grip is the only way to move the bar;
        // DragMove is called on the left-button press.
        grip.MouseLeftButtonDown += (_, _) => DragMove();
        DockPanel.SetDock(grip, Dock.Left);
        bar.Children.Add(grip);
        DockPanel.SetDock(_connection, Dock.Left);
        bar.Children.Add(_connection);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
        right.Children.Add(BarButton("发送", "发送（Enter）", Submit));
        right.Children.Add(BarButton("图框", "设置图框", () => _owner.OpenDraftFrameFromMiniBar()));
        right.Children.Add(BarButton("适配", "图框适配当前图形（/tk）", () => _owner.OpenFromMiniBar("/tk")));
        // The state is read once here and again whenever the bar becomes visible. Only Click is
        // handled, and that event comes from the user, so setting IsChecked in code does not call
        // SetAutoFrameFromMiniBar back.
        _autoFrame.IsChecked = _owner.AutoFrameEnabled;
        _autoFrame.Click += (_, _) => _owner.SetAutoFrameFromMiniBar(_autoFrame.IsChecked == true);
        right.Children.Add(_autoFrame);
        right.Children.Add(BarButton("标准件", "打开标准件库", () => _owner.OpenStandardPartLibraryFromMiniBar()));
        right.Children.Add(BarButton("主窗口", "回到主窗口（F4）", () => _owner.ShowFromMiniBar()));
        right.Children.Add(_version);
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(right);
        bar.Children.Add(_input);

        // Edits made while SyncDraft is writing are skipped; every other change is sent to the
        // main window as the shared draft.
        _input.TextChanged += (_, _) => { if (!_syncing) _owner.UpdateMiniDraft(_input.Text); };
        // The preview event is used so Enter, F4 and Escape are handled before the TextBox
        // processes the key.
        _input.PreviewKeyDown += OnInputKeyDown;

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Each card button is paired with its owner action and given the same spacing. The three
        // routed handlers receive this window as the sender and a new RoutedEventArgs.
        foreach (var (button, action) in new (Button, Action)[]
                 {
                     (_stop, () => _owner.StopCompactTask()),
                     (_confirm, () => _owner.ConfirmCompactTask()),
                     (_resume, () => _owner.ResumeSheetWorkflowClicked(this, new RoutedEventArgs())),
                     (_follow, () => _owner.ToggleViewFollowClicked(this, new RoutedEventArgs())),
                     (_undo, () => _owner.OnPlanUndoClick(this, new RoutedEventArgs())),
                 })
        {
            button.Margin = new Thickness(0, 0, 6, 0);
            button.Padding = new Thickness(10, 3, 10, 3);
            button.Click += (_, _) => action();
            actions.Children.Add(button);
        }
        var cardContent = new StackPanel();
        cardContent.Children.Add(_title);
        cardContent.Children.Add(_summary);
        cardContent.Children.Add(_steps);
        cardContent.Children.Add(_choices);
        cardContent.Children.Add(actions);
        _card.Child = cardContent;

        var root = new StackPanel { Margin = new Thickness(8) };
        root.Children.Add(bar);
        root.Children.Add(_card);
        Content = root;
        _dismiss.Tick += (_, _) => { _dismiss.Stop(); _card.Visibility = Visibility.Collapsed; };
        // Auto framing may have changed in the main window while the bar was hidden, so the
        // checkbox is refreshed on every show. Placement at the bottom happens only on the first
        // show.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) _autoFrame.IsChecked = _owner.AutoFrameEnabled;
            if (IsVisible && !_placed) PlaceAtBottom();
        };
    }

    /// <summary>The work area of the monitor the window is on, in WPF units.</summary>
    internal static Rect CurrentWorkArea(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Before the window has a handle there is no screen to ask, so the primary work area from
        // SystemParameters is used instead.
        if (handle == IntPtr.Zero) return SystemParameters.WorkArea;
        var area = Forms.Screen.FromHandle(handle).WorkingArea;
        var source = PresentationSource.FromVisual(window);
        // Screen.WorkingArea is in device pixels, and TransformFromDevice converts it to WPF
        // units. At 150% scaling, a 1920-pixel-wide area becomes 1280 units. Without a
        // presentation source the identity matrix leaves the values unchanged.
        var toDevice = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        var topLeft = toDevice.Transform(new Point(area.Left, area.Top));
        var bottomRight = toDevice.Transform(new Point(area.Right, area.Bottom));
        return new Rect(topLeft, bottomRight);
    }

    internal Rect Bounds => new(Left, Top, ActualWidth, ActualHeight);

    internal Rect WorkArea => CurrentWorkArea(this);

    internal void SyncDraft(string text)
    {
        // Equal text returns early, so the caret is not moved and TextChanged does not fire.
        // Otherwise the caret is placed at the end of the new text.
        if (_input.Text == text) return;
        _syncing = true;
        _input.Text = text;
        _input.CaretIndex = text.Length;
        _syncing = false;
    }

    internal void SetConnection(string? document, bool ready, bool hasStatus)
    {
        // With no status the label shows a hollow circle. A ready CAD shows a filled dot and a CAD
        // that is not ready shows a half dot. A blank document name is shown as CAD.
        _connection.Text = !hasStatus ? "○ 未连接 CAD" : (ready ? "● " : "◐ ") + (string.IsNullOrWhiteSpace(document) ? "CAD" : document);
        _connection.ToolTip = !hasStatus ? "尚未连接 AutoCAD" : ready ? "CAD 已就绪：" + document : "CAD 暂不可写：" + document;
    }

    internal void SetVersion(string version, string toolTip)
    {
        _version.Text = version;
        _version.ToolTip = toolTip;
    }

    /// <summary>A finished frame or undo result: no stop, confirm or resume, undo only on request.</summary>
    internal void ShowResult(string text, string title, bool canUndo = false)
    {
        _dismiss.Stop();
        // A frame result may have switched automatic framing, or refused the switch.
        _autoFrame.IsChecked = _owner.AutoFrameEnabled;
        _title.Text = title;
        _summary.Text = text;
        _steps.Text = "";
        _choices.Children.Clear();
        // Result cards never offer stop, confirm, resume or view. Only undo can appear, and only
        // when canUndo is passed.
        _stop.Visibility = _confirm.Visibility = _resume.Visibility = _follow.Visibility = Visibility.Collapsed;
        _undo.Visibility = canUndo ? Visibility.Visible : Visibility.Collapsed;
        _card.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Mirrors the compact task. A question offers its choices as buttons that are submitted like
    /// typed answers; expand brings the card up even when it was folded away.
    /// </summary>
    internal void ShowTask(CompactTaskState state, bool expand)
    {
        _dismiss.Stop();
        // The progress count is appended only when Total is positive. Completed 2 of Total 5 gives
        // the title followed by （2/5）.
        _title.Text = state.Total > 0 ? $"{state.Title}（{state.Completed}/{state.Total}）" : state.Title;
        // A confirmation shows the Detail text so the user can see what will run; every other kind
        // shows the Summary.
        _summary.Text = state.Kind == CompactTaskKind.Confirmation ? state.Detail : state.Summary;
        _steps.Text = state.Steps is { Count: > 0 } steps ? string.Join("\n", steps) : "";
        _choices.Children.Clear();
        // A null Choices list gives no buttons. Each choice button sends its own text through
        // SubmitFromMiniBar, the same path as a typed answer.
        foreach (var choice in state.Choices ?? [])
        {
            var answer = choice;
            var button = new Button { Content = answer, Margin = new Thickness(0, 0, 6, 4), Padding = new Thickness(8, 2, 8, 2) };
            button.Click += (_, _) => _owner.SubmitFromMiniBar(answer);
            _choices.Children.Add(button);
        }
        _stop.Visibility = state.CanStop ? Visibility.Visible : Visibility.Collapsed;
        _confirm.Visibility = state.Kind == CompactTaskKind.Confirmation ? Visibility.Visible : Visibility.Collapsed;
        _resume.Visibility = state.CanResume ? Visibility.Visible : Visibility.Collapsed;
        _follow.Visibility = state.CanFollow ? Visibility.Visible : Visibility.Collapsed;
        // A null ViewMessage restores the default caption, so a label from an earlier task does
        // not carry over.
        _follow.Content = state.ViewMessage ?? "查看本次成果";
        _undo.Visibility = state.CanUndo ? Visibility.Visible : Visibility.Collapsed;
        // The card is shown when expand is set, when it is already visible, or when the kind is
        // not Running or Progress. A running or progress update therefore never reopens a folded
        // card by itself, and this method never collapses it.
        if (expand || _card.Visibility == Visibility.Visible || state.Kind is not (CompactTaskKind.Running or CompactTaskKind.Progress))
            _card.Visibility = Visibility.Visible;
    }

    internal void BeginTask()
    {
        _dismiss.Stop();
        _choices.Children.Clear();
        _title.Text = "正在准备操作";
        _summary.Text = "";
        _steps.Text = "";
        // Every action button is hidden until the first ShowTask supplies real task state.
        _stop.Visibility = _confirm.Visibility = _resume.Visibility = _follow.Visibility = _undo.Visibility = Visibility.Collapsed;
        _card.Visibility = Visibility.Visible;
    }

    /// <summary>Folds the task card away, at once or after a short pause so a last line can be read.</summary>
    internal void DismissTask(bool immediate)
    {
        _dismiss.Stop();
        // A delayed dismiss restarts the three-second timer from zero.
        if (immediate) _card.Visibility = Visibility.Collapsed;
        else _dismiss.Start();
    }

    internal void FocusInput()
    {
        _input.Focus();
        // Focus alone can leave the caret where it was, so it is moved to the end of the draft.
        _input.CaretIndex = _input.Text.Length;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The bar lives as long as the main window; a close from the keyboard only hides it.
        if (!_owner.IsClosed)
        {
            // Cancelling and hiding keeps this window object alive for the main window to show
            // again; once the owner is closed, the close goes through.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // Enter and F4 act only with no modifier keys held, while Escape hides the bar regardless
        // of modifiers.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            Submit();
            e.Handled = true;
        }
        else if (e.Key == Key.F4 && Keyboard.Modifiers == ModifierKeys.None)
        {
            _owner.ShowFromMiniBar();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Hide();
            e.Handled = true;
        }
    }

    /// <summary>A slash command goes through OpenFromMiniBar; anything else is submitted as the shared draft.</summary>
    private void Submit()
    {
        // The trimmed text is used only for the checks. A single-token slash command such as /tk
        // goes to OpenFromMiniBar trimmed, while "/tk 3" contains a space and is submitted
        // untrimmed as the draft.
        var text = _input.Text.Trim();
        if (text.Length == 0) return;
        if (text.StartsWith('/') && !text.Contains(' ')) _owner.OpenFromMiniBar(text);
        else _owner.SubmitFromMiniBar(_input.Text);
    }

    private void PlaceAtBottom()
    {
        _placed = true;
        // UpdateLayout makes ActualWidth and ActualHeight reflect the content before centering. In
        // a work area 1280 units wide, a 600-unit bar gets Left 340, and its bottom edge sits 24
        // units above the work area's bottom.
        UpdateLayout();
        var area = WorkArea;
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Bottom - ActualHeight - 24;
    }

    private static Button BarButton(string text, string toolTip, Action action)
    {
        // Each bar button runs its action on Click, with a 4-unit left gap from the previous
        // control.
        var button = new Button { Content = text, ToolTip = toolTip, Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(8, 3, 8, 3) };
        button.Click += (_, _) => action();
        return button;
    }
}
