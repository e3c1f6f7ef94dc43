/*
 * Turns the text in the plan input into exactly one outcome: a message in the preview, an opened
 * panel, a CAD command, or a prepared plan. SubmitPlanAsync first cancels any conversation plan
 * and clears the pending plan, then runs a fixed order of checks: welcome examples, edited example
 * text, InputRouter kinds, the frame command, named slash commands, and finally structured or
 * /tool input whose JSON becomes a plan. RouteFrameCommandAsync handles the frame command on its
 * own, and ToggleViewFollowClicked uses a busy flag to switch the view between show, pause and
 * resume.
 */
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using FormsNotifyIcon = System.Windows.Forms.NotifyIcon;

namespace RenvaTro.Desktop;

public partial class MainWindow : Window
{
    private async Task SubmitPlanAsync()
    {
        // The panel is shown before any check, so the message from every early return below is
        // visible.
        PlanResultPanel.Visibility = Visibility.Visible;
        // An active conversation plan is cancelled and the pending plan cleared before routing, so
        // an earlier plan cannot run alongside the new one.
        if (_conversationPlanId is not null) { _conversation.Cancel(); RefreshConversationRecords(); }
        ClearPendingPlan(null);

        var welcome = WelcomeExamples.Resolve(PlanInput.Text);
        if (welcome is not null)
        {
            if (_status is { } status)
            {
                await CompleteLocalPreparationAsync(ToolPlanFactory.Prepare(status, welcome.ToolId, welcome.Arguments));
            }
            else PlanPreview.Text = "请先连接 CAD，再准备示例计划。";
            return;
        }
        // The input starts like an example but did not resolve above, so it was edited. It is
        // rejected rather than run with the example's fixed arguments. This check must stay after
        // Resolve, or exact examples would be rejected too.
        if (PlanInput.Text.TrimStart().StartsWith("绘制法兰二维示例：", StringComparison.Ordinal) ||
            PlanInput.Text.TrimStart().StartsWith("插入内置六角头螺栓二维示例：", StringComparison.Ordinal) ||
            PlanInput.Text.TrimStart().StartsWith("建立A3横向图框示例：", StringComparison.Ordinal) ||
            PlanInput.Text.TrimStart().StartsWith("绘制阶梯轴示例：", StringComparison.Ordinal) ||
            PlanInput.Text.TrimStart().StartsWith("绘制端盖示例：", StringComparison.Ordinal))
        {
            PlanPreview.Text = "示例文字已更改，原固定参数已失效。请重新点击示例，或使用工具/标准件参数面板；不会沿用原参数。";
            return;
        }
        var route = InputRouter.Route(PlanInput.Text);
        if (route.Kind == InputRouteKind.Empty)
        {
            PlanPreview.Text = "";
            return;
        }
        if (route.Kind == InputRouteKind.Invalid)
        {
            PlanPreview.Text = "输入过长或含无效字符，请精简后重试。";
            return;
        }
        if (route.Kind == InputRouteKind.NativeCommand)
        {
            // Native commands are only recognised here and are never started.
            PlanPreview.Text =
                $"识别为原生命令：{route.Command}。PRD 的完整映射及缩放歧义规则待定，本版不直接启动命令。可用已有工具面板或 /tool 输入。";
            return;
        }
        if (route.Kind == InputRouteKind.NaturalLanguage)
        {
            // Only a definite creation request opens the standard-part import panel; anything else
            // goes to natural-language preparation.
            var decision = StandardPartRequest.Classify(route.Text!);
            if (decision.DefiniteCreation)
            {
                OpenStandardPartImportPanel(decision.Name);
                return;
            }
            await PrepareNaturalLanguageAsync(route.Text!);
            return;
        }
        // Returns false only when the command is not the frame command, so every other command
        // falls through to the chain below. A null command is passed as an empty string.
        if (await RouteFrameCommandAsync(route.Command ?? "", route.Payload))
        {
            return;
        }
        else if (route.Command is "title" or "标题栏" or "bt")
        {
            await OpenDraftTitlePanel();
            return;
        }
        else if (route.Command is "mxb" or "明细表") { await OpenBomEditorPanel(); return; }
        // Open the standard-part library.
        else if (route.Command is "bzj" or "标准件")
        {
            StandardPartLibraryClicked(this, new RoutedEventArgs());
            return;
        }
        else if (route.Command == "help") { PlanPreview.Text = PlanHelp; return; }
        else if (route.Command is "国标图纸" or "新建国标图纸" or "gbtz") { await NewGbDrawingCommandAsync(); return; }
        else if (route.Command is "文字" or "wz") { await RunCadCommandAsync("CADTEXT"); return; }
        else if (route.Command is "引线" or "yx") { await RunCadCommandAsync("CADLEADER"); return; }
        else if (route.Command is "技术要求" or "tj") { await RunCadCommandAsync("CADTECH"); return; }
        else if (string.Equals(route.Command, "导出pdf", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(route.Command, "pdf", StringComparison.OrdinalIgnoreCase)) { await ExportPdfCommandAsync(); return; }
        else if (route.Command == "带孔板")
        {
            if (_status is not { } status) { PlanPreview.Text = "请先连接CAD。"; return; }
            var mode = (route.Payload ?? "").Trim();
            // Only an empty payload or that single word is accepted; the word selects the far
            // variant passed to Prepare.
            if (mode is not ("" or "远处")) { PlanPreview.Text = "用法：/带孔板 或 /带孔板 远处。"; return; }
            var plate = PlateDrawingExample.Prepare(status, mode == "远处");
            ShowPreparedPlan(plate, null, archive: true);
            // The plate plan runs straight away, without a separate confirmation, only when it is
            // Ready.
            if (plate.Ready) await ExecutePendingPlanAsync();
            return;
        }
        else if (route.Command == "schema")
        {
            if (!ToolCatalog.Definitions.Any(d => d.Id == route.Payload))
            {
                PlanPreview.Text = "未知工具。输入 /help 查看工具列表。";
                return;
            }
            PlanPreview.Text = JsonSerializer.Serialize(ToolCatalog.Schema(route.Payload), new JsonSerializerOptions
            {
                WriteIndented = true
            });
            return;
        }
        // Three outcomes: true with a null result means recognised but invalid, so structuredError
        // is shown; true with a value supplies the tool id and arguments; false means the input is
        // not structured.
        var structuredRouteParsed = StructuredInputParser.TryParse(route, out var structured, out var structuredError);
        if (structuredRouteParsed && structured is null)
        {
            PlanPreview.Text = structuredError;
            return;
        }

        // Unknown slash commands stop here and never fall back to a CAD command or natural
        // language.
        if (route.Command != "tool" && !structuredRouteParsed)
        {
            PlanPreview.Text =
                "未知斜杠命令，不会转为 CAD 命令或自然语言执行。输入 /help 查看用法。";
            return;
        }

        var payload = route.Payload ?? "";
        // The tool id is the text before the first whitespace. A value of -1 (no whitespace) or 0
        // (empty id) is rejected. For "line {\"x\":1}" the separator is 4, the tool is "line" and
        // the JSON is "{\"x\":1}".
        var separator = payload.IndexOfAny([' ', '\t', '\r', '\n']);
        if (!structuredRouteParsed && separator <= 0)
        {
            PlanPreview.Text = "用法：/tool 工具ID {JSON参数}。输入 /help 查看示例。";
            return;
        }

        var tool = structured?.ToolId ?? payload[..separator];
        if (!ToolCatalog.Definitions.Any(d => d.Id == tool))
        {
            PlanPreview.Text = "未注册的工具，不能执行。输入 /help 查看工具列表。";
            return;
        }

        // The connection is checked after tool validation, so an unknown tool is reported even
        // while disconnected.
        if (_status is not { } target)
        {
            PlanPreview.Text = "请先连接 CAD，再准备计划。";
            return;
        }

        try
        {
            var raw = structured?.Arguments.GetRawText() ?? payload[(separator + 1)..].Trim();
            using var parsed = ToolJsonInput.Parse(raw);
            // The element is cloned because the JsonDocument is disposed when this using scope
            // ends.
            var parameters = parsed.RootElement.Clone();
            if (ToolPlanFactory.RequiresSelection(tool))
            {
                // Tools that need a selection only get a read-only probe of the selection here,
                // not a local plan.
                var probe = new SelectionToolScope { parameters = parameters, scope = new ToolRouteScope { tool = tool, owner = this, target = target } };
                await SubmitAsync(target, "只读选择预览", probe.ReadSelectionAndPrepareAsync);
                return;
            }

            await CompleteLocalPreparationAsync(ToolPlanFactory.Prepare(target, tool, parameters));
        }
        catch (JsonException error)
        {
            PlanPreview.Text = ToolJsonInput.ErrorMessage(error);
        }
    }

    // /图框: open the frame panel, set the frame directly, or let it pick size and scale.
    private async Task<bool> RouteFrameCommandAsync(string command, string? payload, bool fromMiniBar = false)
    {
        if (command != "图框") return false;

        // A null result means the payload could not be parsed; the parser's error is shown, or the
        // usage text when there is none.
        var frame = FrameCommand.Parse(payload, out var error);
        if (frame is null)
        {
            PlanPreview.Text = error ??
                "用法：/图框 打开设置窗口；/图框 A3、/图框 1:2、/图框 A2 1:1 横向 直接改；/图框 自动 重新选图幅和比例（/图框 自动 A2 固定图幅选比例，/图框 自动 1:2 固定比例选图幅）；/图框 开|关 自动配图框。";
            return true;
        }

        // An on/off request for automatic framing takes precedence over size, scale and auto
        // changes.
        if (frame.Follow is { } follow)
        {
            await FrameControlAsync("frame_auto", follow, fromMiniBar);
            return true;
        }

        // Auto mode or explicit changes are encoded into one frame_set request; a bare command
        // opens the panel instead.
        if (frame.Auto || frame.Changes)
        {
            await FrameControlAsync("frame_set", frame.Encode(), fromMiniBar);
            return true;
        }

        await ToggleFrameAsync(fromMiniBar);
        return true;
    }

    internal async void ToggleViewFollowClicked(object sender, RoutedEventArgs e)
    {
        // Falls back to the last view plan when no follow plan is active.
        var plan = _viewFollowPlan ?? _lastViewPlan;
        // The busy flag drops repeated clicks while a request is still awaiting.
        if (plan is null || _viewControlBusy) return;

        _viewControlBusy = true;
        try
        {
            // With no follow plan the view is shown; if it is following it is paused; otherwise it
            // is resumed.
            var action = _viewFollowPlan is null ? "show" : _viewFollowing ? "pause" : "resume";
            var state = await ViewControlAsync(plan, action, _lifetime.Token);
            // The state is applied only if the current plan is still the one that was sent, since
            // it may change during the await.
            if ((_viewFollowPlan ?? _lastViewPlan)?.Id == plan.Id) ApplyViewState(state);
        }
        finally
        {
            // The flag is reset in finally so the button works again even after a failed request.
            _viewControlBusy = false;
        }
    }
}
