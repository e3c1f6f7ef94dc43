/*
 * Runs the main window's start-up checklist, intro animation and help menu, and carries typed or
 * form input through to a prepared plan. RefreshOnboarding rebuilds the checklist from the saved
 * onboarding record, the sign-in state, CAD readiness and the drawing task. DismissOnboarding and
 * ShowOnboarding save their change, reset the cached view and then call it again. Typed input
 * flows from PlanInputChanged, which drops any pending plan, to PreparePlanClicked, then
 * WaitForStatusReadAsync, RequirePluginReady and PrepareInputAsync; form tools go through
 * RunFormToolAsync, which also checks the target drawing before it prepares and executes. Every
 * entry point first checks the shared flags _executing, _planning, _submissionPending and _closed,
 * and UpdatePlanningStatus voids the pending plan when the CAD session or document changes or the
 * confirmation window runs out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Media;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using Forms = System.Windows.Forms;

namespace RenvaTro.Desktop;

public partial class MainWindow
{
    private void RefreshOnboarding()
    {
        // Nothing to build when the card or its row panel is absent, as on the welcome page, or
        // once the window has closed.
        if (_onboardingCard is null || _onboardingRows is null || _closed) return;

        // Marks the first drawing as done only once: the flag must still be false, the task must
        // have geometry and its status must be Completed. It is saved at once and runs before the
        // dismissed check, so a completion is recorded even while the checklist is hidden.
        if (!_onboarding.FirstDrawingDone && _hasTaskGeometry &&
            _drawingTask?.Snapshot.Status == DrawingTaskStatus.Succeeded)
        {
            _onboarding = _onboarding with { FirstDrawingDone = true };
            _onboardingStore.Save(_onboarding);
        }

        _onboardingCard.Visibility = _onboarding.ChecklistDismissed ? Visibility.Collapsed : Visibility.Visible;
        if (_onboarding.ChecklistDismissed) return;

        var signedIn = _account?.Snapshot.CanWrite ?? false;
        var cadReady = _status is not null && PluginReady;
        var shown = new OnboardingView(signedIn, cadReady, _onboarding.FirstDrawingDone);
        // If the new view equals the last one shown, the rows are left as they are rather than
        // rebuilt on every refresh; callers that must force a rebuild set _onboardingShown to null
        // first.
        if (shown == _onboardingShown) return;
        _onboardingShown = shown;

        _onboardingProgress!.Text = $"已完成 {shown.CompletedCount}/3";
        _onboardingRows.Children.Clear();
        var allDone = shown.Current == OnboardingStep.Done;
        // Step rows appear while any step is still open, or in review mode; once all steps are
        // done outside review, only the completion hint and the next-prompt button remain.
        if (!allDone || _onboardingReview)
        {
            // 每步都带一个动作按钮：未完成的必须点（登录/连接/示例），已完成的也能复查，否则只能靠猜下一步该点什么
            AddStep(1, "登录账号", "登录后才能在 AutoCAD 中绘图。", shown.SignedIn,
                shown.Current == OnboardingStep.SignIn, shown.SignedIn ? "账号" : "登录",
                () => OpenAccountClicked(this, new RoutedEventArgs()));
            AddStep(2, "连接 AutoCAD 2026", "打开 AutoCAD 2026 并新建一张图纸，助手会自动连接并核验插件。", shown.CadReady,
                shown.Current == OnboardingStep.ConnectCad, "查看 CAD 状态", () => ToggleConnectionPanelClicked(CadStatusButton, new RoutedEventArgs()));
            AddStep(3, "画出第一张图",
                "点“试试示例”填入一句话“设计一根减速器输出轴……”，再点“发送”：程序按国标规则算出各段尺寸、公差、键槽和技术要求，画出带图框和标题栏的零件图；不调用大模型。",
                shown.FirstDrawingDone, shown.Current == OnboardingStep.FirstDrawing, "试试示例", TryOnboardingExample);
        }

        if (!allDone) return;
        var doneHint = OnboardingText("✓ 全部完成！不满意可点结果下方的“撤销本次全部”回退。", 13, true);
        // The extra top margin is needed only in review, when the three step rows sit above the
        // hint.
        if (_onboardingReview) doneHint.Margin = new Thickness(0, 12, 0, 0);
        _onboardingRows.Children.Add(doneHint);
        _onboardingRows.Children.Add(OnboardingText("接下来，试试用自己的话描述（需要 AI 规划，会消耗额度）：", 12, muted: true));
        var example = new Button
        {
            Content = OnboardingNextPrompt + "  →",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(10, 5, 10, 5),
            ToolTip = "填入输入框，再点“执行”。",
        };
        // Clicking fills the input; outside review it also dismisses the checklist for good,
        // because the dismissal is saved.
        example.Click += (_, _) =>
        {
            FillPlanInput(OnboardingNextPrompt);
            if (!_onboardingReview) DismissOnboarding();
        };
        _onboardingRows.Children.Add(example);
    }

    /// <summary>
    /// Builds one three-column row (badge, title with optional hint, optional action button) and
    /// appends it to _onboardingRows, so the caller must clear that panel first.
    /// </summary>
    private void AddStep(int number, string title, string hint, bool done, bool current, string action, Action onAction)
    {
        // 每步都带一个动作按钮：未完成的必须点（登录/连接/示例），已完成的也能复查，
        // 否则只能靠猜下一步该点什么。
        // 只有当前这一步（或复查时）才展开标题下的灰色说明和动作按钮。
        var interactive = current || _onboardingReview;
        var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var badge = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1.5), Margin = new Thickness(0, 1, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        var mark = new TextBlock
        {
            Text = done ? "✓" : number.ToString(), FontSize = 11, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // A done step gets a filled primary badge with a white check, the current step an accent
        // outline and number, and any other step a muted border. SetResourceReference makes these
        // colours follow the app's resources.
        if (done)
        {
            badge.SetResourceReference(Border.BackgroundProperty, "AppPrimaryBrush");
            badge.SetResourceReference(Border.BorderBrushProperty, "AppPrimaryBrush");
            mark.Foreground = Brushes.White;
        }
        else
        {
            badge.SetResourceReference(Border.BorderBrushProperty, current ? "AppAccentBrush" : "AppBorderBrush");
            mark.SetResourceReference(TextBlock.ForegroundProperty, current ? "AppAccentBrush" : "AppMutedBrush");
        }
        badge.Child = mark;
        row.Children.Add(badge);

        var text = new StackPanel();
        // The bold and muted flags come from position: for example, the current step has
        // current=true and done=false, so its title is bold and not muted, while a finished step's
        // title is muted.
        text.Children.Add(OnboardingText(title, 13, current, done));
        if (interactive) text.Children.Add(OnboardingText(hint, 12, muted: true));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        if (interactive)
        {
            var button = new Button
            {
                Content = action,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // 只把下一步那格涂成主色；其余已完成、但可复查的格不必跟着主色
            if (current && TryFindResource("PrimaryButton") is Style style) button.Style = style;
            button.Click += (_, _) => onAction();
            Grid.SetColumn(button, 2);
            row.Children.Add(button);
        }
        _onboardingRows.Children.Add(row);
    }

    /// <summary>
    /// With muted false the text keeps the inherited foreground; bold only switches the weight to
    /// SemiBold.
    /// </summary>
    private static TextBlock OnboardingText(string text, double size, bool bold = false, bool muted = false)
    {
        var block = new TextBlock
        {
            Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(0, 2, 0, 0),
        };
        if (muted) block.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedBrush");
        return block;
    }

    private void FillPlanInput(string text)
    {
        // Ignored while a plan is executing or after close. Setting Text raises PlanInputChanged,
        // which drops any pending plan, and the caret is then moved to the end.
        if (_executing || _closed) return;
        WorkspaceTabs.SelectedIndex = 0;
        PlanInput.Text = text;
        PlanInput.Focus();
        PlanInput.CaretIndex = PlanInput.Text.Length;
    }

    private void TryOnboardingExample() => FillPlanInput(WelcomeExamples.Shaft.Prompt);

    private void DismissOnboarding()
    {
        // The dismissal is saved first. Review mode and the cached view are reset so that
        // RefreshOnboarding does not skip and can collapse the card.
        _onboarding = _onboarding with { ChecklistDismissed = true };
        _onboardingStore.Save(_onboarding);
        _onboardingReview = false;
        _onboardingShown = null;
        RefreshOnboarding();
    }

    private void ShowOnboarding()
    {
        if (_onboardingCard is null)
        {
            // 欢迎页没有条目面板和这张清单，唯一的重开入口就在菜单里
            return;
        }
        // Reopening turns on review mode, which makes every step interactive and keeps the step
        // rows visible even after all three are done.
        _onboarding = _onboarding with { ChecklistDismissed = false };
        _onboardingStore.Save(_onboarding);
        _onboardingReview = true;
        _onboardingShown = null;
        RefreshOnboarding();
        WorkspaceTabs.SelectedIndex = 0;
        TaskChatScroll.ScrollToTop();
    }

    // 首次启动自动播放一次，之后可在“帮助”里重播。
    // 尊重系统「动画效果」：关掉时什么都不播。动画层覆盖窗口，播完即摘掉。
    private void PlayIntro(bool force)
    {
        // Only one overlay can run at a time; a second request while _intro is set is ignored.
        if (!_initializeServices || _intro is not null || _closed) return;
        if (!force && _onboarding.IntroSeen) return;    // 要播就在“帮助”里重播
        // IntroSeen is saved before the system animation setting is checked, so a first launch
        // with animations off still counts as seen and will not try again.
        if (!_onboarding.IntroSeen)
        {
            _onboarding = _onboarding with { IntroSeen = true };
            _onboardingStore.Save(_onboarding);
        }
        if (!SystemParameters.ClientAreaAnimation) return;

        var intro = new IntroOverlay(TryFindResource("AppProductIconSource") as System.Windows.Media.ImageSource);
        Grid.SetRowSpan(intro, 2);
        Panel.SetZIndex(intro, 1000);
        // Finished removes the overlay. _intro is cleared only if it still refers to this
        // instance, so a later overlay's reference is kept.
        intro.Finished += (_, _) =>
        {
            WorkspaceRoot.Children.Remove(intro);
            if (ReferenceEquals(_intro, intro)) _intro = null;
        };
        _intro = intro;
        WorkspaceRoot.Children.Add(intro);
        intro.Play();
    }

    private void HelpClicked(object sender, RoutedEventArgs e)
    {
        MenuItem Item(string header, Action action)
        {
            var menuItem = new MenuItem { Header = header };
            menuItem.Click += (_, _) => action();
            return menuItem;
        }

        var menu = new ContextMenu { PlacementTarget = sender as UIElement, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(Item("显示上手三步", ShowOnboarding));
        menu.Items.Add(Item("重播启动动画", () => PlayIntro(true)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("标准件库使用说明", () => OpenStandardPartGuide(this, new RoutedEventArgs())));
        menu.IsOpen = true;
    }
    /// <summary>
    /// The closing list of tool ids is built from ToolCatalog.Definitions on every read, so it
    /// follows the catalog.
    /// </summary>
    private static string PlanHelp => "简明输入：/直线 0,0 100,50；/圆 50,50 20；/矩形 0,0 100,50\n"
        + "/导出pdf 把图纸里全部图框导出为一份 PDF，保存在 DWG 同一文件夹。\n"
        + "/国标图纸 用国标模板 RenvaTro-GB.dwt 新建一张图纸（图层、文字、标注、引线样式都是国标）。\n"
        + "/文字 在 CAD 里写文字（同 CAD 命令 WZ），字高按图框比例，双击可改。\n"
        + "/引线 在 CAD 里画引线标注（同 CAD 命令 YX），末端箭头/圆点/无，双击可改。\n"
        + "/技术要求 在 CAD 里写技术要求（同 CAD 命令 TJ），常用条目双击加入，双击可改。\n"
        + "/移动 0,0 20,10；/复制 0,0 100,0；/旋转 0,0 90；/缩放 0,0 2；/镜像 0,0 100,0 true；/删除\n"
        + "/点 10,10；/圆弧 0,0 20 0 90；/构造线 0,0 100,0；/多段线 0,0 10,10 20,0；/闭合多段线 0,0 10,10 20,0\n"
        + "/图层 初始化GB图层；构造线等用途图层工具需先初始化。/选择 读取选择。每次只写一条，不在参数后添加说明或单位。\n"
        + "/标注样式 初始化GB图层与标注样式；/线性标注 0,0 30,40 [0,50]（最后位置可省略，输入时不用方括号）。\n"
        + "标注默认对齐、纸面字高3.5mm；/tool dim.linear 支持 mode=aligned/horizontal/vertical、scale=1:N的N、textHeight。测量比例恒为1。\n"
        + "/选中标注 auto（或linear/radius/diameter/angle），先在CAD手动选择。预览绑定本次选择，跳过对象会如实报告；角度为两线较小夹角。\n"
        + "/图框 打开图框设置窗口；/图框 A3、/图框 1:2、/图框 A2 1:1 横向 直接改（程序画的零件图会原位重画）；/图框 自动 重新选图幅和比例；/图框 开|关 画图后自动配图框。/读取图框。\n"
        + "/草案图框 A3 创建待审核标题栏；/标题栏 打开字段编辑表单；/读取标题栏。\n"
        + "/mxb 打开明细表编辑器；保存会先生成单步预览计划，再由你执行。序号使用不补零的唯一正整数。\n"
        + "标题栏表单只生成预览计划，须再按“执行上方计划”才写入；也可用 /tool title.draft.write {\"values\":{\"DWG_CODE\":\"A-001\"}}。\n"
        + "/带孔板：100×60矩形、四个Ø10孔、中心Ø30孔，分六组绘制。/带孔板 远处：原点(5000,5000)。原创固定示例，不是标准零件。\n"
        + "完整参数：/tool draw.line {\"start\":{\"x\":0,\"y\":0},\"end\":{\"x\":100,\"y\":50}}\n"
        + "/tool draw.circle {\"center\":{\"x\":50,\"y\":50},\"radius\":20}\n"
        + "/tool edit.move {\"base\":{\"x\":0,\"y\":0},\"destination\":{\"x\":20,\"y\":10}}\n"
        + "编辑前在 CAD 选中对象；准备时读取并预览，不修改图纸。计划30秒内有效。\n"
        + "/schema 工具ID 查看参数结构。现有工具：\n"
        + string.Join("、", ToolCatalog.Definitions.Select(item => item.Id));

    private void PlanInputChanged(object sender, TextChangedEventArgs e)
    {
        // The mini bar draft mirrors every edit, including those made during execution or
        // planning.
        _miniBar?.SyncDraft(PlanInput.Text);
        // ExecutePlanButton can still be null while the XAML is loading, and the steps below rely
        // on it.
        if (ExecutePlanButton is null) return;
        // While a plan is executing or being planned, edits only schedule a draft save; they do
        // not cancel that plan.
        if (_executing || _planning)
        {
            ScheduleLocalWorkspaceSave();
            return;
        }
        _outcomeUnknown = false;
        ScheduleLocalWorkspaceSave();
        // 输入变了，之前的话不成立：把挂起的对话取消、表单写入的暂存预览失效；
        // 确认/执行按钮也锁回待准备。否则旧计划还能被「执行上方计划」按掉。
        if (_conversationPlanId is not null)
        {
            _conversation.Cancel();
            RefreshConversationRecords();
        }
        ClearPendingPlan("输入已变化，请重新准备计划。");
        if (PreparePlanButton is not null)
        {
            // For example, "/圆 50,50 20" (after leading spaces are trimmed) or text that resolves
            // to a welcome example gets the execute label; any other text gets the send label.
            PreparePlanButton.Content = WelcomeExamples.Resolve(PlanInput.Text) is not null || PlanInput.Text.TrimStart().StartsWith('/')
                ? "执行" : "发送";
        }
        SetTaskState("待准备");
    }

    private void GoHomeClicked(object sender, RoutedEventArgs e)
    {
        // With the welcome page showing and no chat messages there is nothing to reset, so only
        // the tab changes; otherwise this acts like starting a new task.
        if (WelcomeSection.Visibility == Visibility.Visible && (ChatMessages.ItemsSource is null || !ChatMessages.HasItems))
        {
            WorkspaceTabs.SelectedIndex = 0;
            return;
        }
        NewTaskClicked(sender, e);
    }

    private void NewTaskClicked(object sender, RoutedEventArgs e)
    {
        if (_executing)
        {
            AddLog("正在执行CAD操作，请等待结果后新建对话。");
            return;
        }
        WorkspaceTabs.SelectedIndex = 0;
        ResetConversationView();
        // The number is raised before the new conversation and the log entry, so both show the new
        // task number.
        _currentTaskNumber++;
        BeginNewLocalConversation();
        PlanInput.Clear();
        ClearPendingPlan("已开始新任务。输入明确指令后准备计划；此操作没有修改图纸。");
        SetTaskState("待准备");
        AddLog($"开始任务 {_currentTaskNumber}。未修改图纸。");
        PlanResultPanel.Visibility = Visibility.Collapsed;
        PlanInput.Focus();
    }

    private void SetTaskState(string state)
    {
        if (TaskIndicator is not null) TaskIndicator.Text = $"任务 {_currentTaskNumber} · {state}";
    }

    private void QuickTaskClicked(object sender, RoutedEventArgs e)
    {
        if (_executing || _closed) return;
        if (sender is not Button button || button.Tag is not string task) return;
        PlanInput.Text = task;
        PlanInput.Focus();
    }

    private void DrawerExampleClicked(object sender, RoutedEventArgs e)
    {
        if (_executing || _planning || _closed) return;
        if (sender is not Button button || button.Tag is not string tag) return;
        WorkspaceTabs.SelectedIndex = 0;
        PlanInput.Text = tag;
        // The zero-cost test comes first, so a slash command or a resolved welcome example is
        // labelled local even if IsDesigned would also match. Unlike PlanInputChanged, the slash
        // check here does not trim leading spaces.
        var zeroCost = WelcomeExamples.Resolve(PlanInput.Text) is not null || PlanInput.Text.StartsWith('/');
        var local = WelcomeExamples.IsDesigned(PlanInput.Text);
        SetPlanningMode(
            zeroCost ? "本地示例 · 不扣 AI 次数" : local ? "按国标规则设计 · 不调用大模型" : "自然语言示例 · 云端 AI",
            zeroCost ? "仅填入示例；点击执行即可绘制，不调用 AI。"
                : local ? "仅填入文字；发送后由程序按国标规则设计并出图，不调用大模型。"
                : "仅填入文字，尚未调用 AI；发送后请求云端，按任务计费。可先修改尺寸和位置。");
        PlanInput.Focus();
    }

    private async void DrawerFrameClicked(object sender, RoutedEventArgs e)
        => await ToggleFrameAsync(false);

    private void DrawerEditingClicked(object sender, RoutedEventArgs e)
        => WorkspaceTabs.SelectedIndex = 8;

    private void PlanInputKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter 换行，回车直接准备计划
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        e.Handled = true;
        PreparePlanClicked(sender, new RoutedEventArgs());
    }

    /// <summary>
    /// Clears both the conversation plan id and the pending plan, and hides the execute button and
    /// every bubble's confirmation. With a null message the preview text is left as it is.
    /// </summary>
    private void ClearPendingPlan(string? message = null)
    {
        _conversationPlanId = null;
        _pendingPlan = null;
        ExecutePlanButton.IsEnabled = false;
        ExecutePlanButton.Visibility = Visibility.Collapsed;
        foreach (var bubble in _chatViews) bubble.ClearConfirmation();
        PlanDiagnostics.Clear();
        PlanDiagnosticsExpander.IsExpanded = false;
        if (message is not null) PlanPreview.Text = message;
    }

    private void UpdatePlanningStatus(CadStatus status)
    {
        // The plan is tied to the process, session and document it was prepared against; any
        // mismatch voids it.
        var pluginChanged = _pendingPlan is not null &&
            (status.ProcessId != _pendingPlan.ProcessId || status.SessionId != _pendingPlan.SessionId || status.Document?.Id != _pendingPlan.DocumentId);
        if (_pendingPlan is not null &&
            (pluginChanged || DateTimeOffset.UtcNow - _pendingPlan.CreatedAtUtc > ToolPlanFactory.ConfirmationWindow))
        {
            // Read before ClearPendingPlan, so the attention card appears only if the compact view
            // was showing this confirmation.
            var wasRequest = _compactState?.Kind == CompactTaskKind.Confirmation;
            var expiredReason = pluginChanged
                ? "换了图纸或 CAD 会话，这次确认已作废，请在当前图纸重新发一次。尚未修改图纸。"
                : $"超过 {ToolPlanFactory.ConfirmationWindow.TotalMinutes:0} 分钟没有确认，这次确认已作废，请重新发一次。尚未修改图纸。";
            if (_conversationPlanId is not null)                    // 清掉草案/暂存区，别让人照着过期确认去点
            {
                _conversation.Cancel();
                RefreshConversationRecords();
            }
            ClearPendingPlan(expiredReason);
            if (wasRequest) ShowCompactTask(new CompactTaskState(
                CompactTaskKind.Attention, "确认已过期", expiredReason, expiredReason, false, null, false, null, null, false, false, null, 0, 0, 0, false), true);
        }
        // Runs on every status update: execution is allowed only with a pending plan and the CAD
        // readiness at Ready.
        ExecutePlanButton.IsEnabled = _pendingPlan is not null && status.Readiness == CadReadiness.Ready;
    }

    private async void PreparePlanClicked(object sender, RoutedEventArgs e)
    {
        if (_closed || _executing || _planning || _submissionPending || WorkflowBusy) return;
        var input = PlanInput.Text;
        // Set before the first await, so a repeated click or Enter during the wait returns at the
        // guard above.
        _submissionPending = true;
        if (!string.IsNullOrWhiteSpace(input)) BeginCompactTask(input);
        using var operationScope = OperationTrace.Begin(_taskChatId);
        PreparePlanButton.IsEnabled = false;
        try
        {
            if (!await WaitForStatusReadAsync()) return;
            // State is checked again after the wait; if the user edited the input meanwhile, this
            // submission is dropped.
            if (_closed || _executing || _planning || PlanInput.Text != input) return;
            if (!RequirePluginReady()) return;                      // 准备阶段待核验就不读 CAD/标准件/AI
            await PrepareInputAsync();
        }
        finally
        {
            _submissionPending = false;
            if (!_closed) PreparePlanButton.IsEnabled = !_executing && !_planning;
            CompleteCompactSubmission();
        }
    }

    // 表单（配置轴等）产出的工具计划：必须先等当前状态读完再核对目标图纸，
    // 否则目标图纸在表单打开期间变了，草案会写进另一张图纸。
    private async Task RunFormToolAsync(CadStatus target, string tool, JsonElement parameters, string summary)
    {
        if (_closed || _executing || _planning || WorkflowBusy) return;
        // A call made while another submission is pending does not take ownership, so it leaves
        // _submissionPending and the compact submission to that caller's finally.
        var owner = !_submissionPending;
        if (owner)
        {
            _submissionPending = true;
            BeginCompactTask(summary);
        }
        using var operationScope = OperationTrace.Begin(_taskChatId);
        PreparePlanButton.IsEnabled = false;
        try
        {
            if (!await WaitForStatusReadAsync()) return;
            if (_closed || _executing || _planning || !RequirePluginReady()) return;
            PlanResultPanel.Visibility = Visibility.Visible;
            if (_conversationPlanId is not null)
            {
                _conversation.Cancel();
                RefreshConversationRecords();
            }
            ClearPendingPlan();
            // Done before the plan is prepared, because this change runs PlanInputChanged, which
            // clears any pending plan.
            if (PlanInput.Text.TrimStart().StartsWith('/')) PlanInput.Text = "";
            // 等状态真正回来再核：读取中（切标签页等）也要防目标窗口换了后草案误写到新窗口
            var idle = Stopwatch.StartNew();
            // Polls every 100 ms for up to 3 s while a status exists whose readiness is not
            // Ready. A null status ends the wait at once and then fails the check below.
            while (!_closed && _status is { Readiness: not CadReadiness.Ready } && idle.Elapsed < TimeSpan.FromSeconds(3))
                await Task.Delay(100);
            var current = _status;
            // Only the session and document ids are compared with the target captured when the
            // form opened.
            if (current is null || current.SessionId != target.SessionId || current.Document?.Id != target.Document?.Id)
            {
                PlanPreview.Text = "表单打开期间目标图纸已变化，请重新打开。";
                return;
            }
            var prepared = ToolPlanFactory.Prepare(current, tool, parameters);
            ShowPreparedPlan(prepared, null, true, "本地工具", summary, true);
            // Execution follows straight away only when preparation reports Ready; otherwise the
            // preview shows why.
            if (prepared.Ready) await ExecutePendingPlanAsync();
        }
        finally
        {
            if (owner)
            {
                _submissionPending = false;
                CompleteCompactSubmission();
            }
            if (!_closed) PreparePlanButton.IsEnabled = !_executing && !_planning;
        }
    }

    // 表单工具必须等读状态请求回来再拿“最新状态”核目标；
    // 8 秒仍未结束就不再等（尚未提交绘图，可安全重试）
    private async Task<bool> WaitForStatusReadAsync()
    {
        // Polls every 20 ms for up to 8 s. It returns false if the window closed or a read is
        // still in progress, and true once no read is pending.
        var timeout = Stopwatch.StartNew();
        while (_reading && !_closed && timeout.Elapsed < TimeSpan.FromSeconds(8)) await Task.Delay(20);
        if (_closed) return false;
        if (_reading)
        {
            PlanPreview.Text = "CAD 状态读取超时，请稍后重试。尚未提交绘图。";
            return false;
        }
        return true;
    }

    private async Task CompleteLocalPreparationAsync(PlanPreparation prepared)
    {
        ShowPreparedPlan(prepared, null, true, "本地工具", null, false);
        // Runs automatically only for a ready single-step plan whose tool LocalInteractionPolicy
        // marks for immediate execution; every other plan waits for the user to confirm.
        if (prepared.Ready && prepared.Plan.Steps.Count == 1 &&
            LocalInteractionPolicy.ExecuteImmediately(prepared.Plan.Step.ToolId))
            await ExecutePendingPlanAsync();
    }
}
