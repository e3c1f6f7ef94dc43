/*
 * Provides the main window's handlers for connection checks, opening the log folder, drawing-frame
 * settings, selection-based editing and extended drawing input. The connection check and the edit
 * and read actions refuse to run while another task is active. Editing only works in order: read
 * the CAD selection first, which is stored in _editingSelection, then send one edit that refers to
 * that selection's id. UpdateEditingStatus drops the stored selection when the open document
 * changes. The edit and drawing forms are rebuilt whenever the chosen tool changes, and their text
 * boxes are kept in dictionaries by key for later parsing.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Threading;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

public partial class MainWindow : Window
{
    private async void ProbeConnectionsClicked(object sender, RoutedEventArgs e)
    {
        // Refuses to probe while planning, executing or after close, so the probe never competes
        // with a running task for the CAD bridge or the HTTP client.
        if (_planning || _executing || _closed)
        {
            DiagnosticProbeResult.Text = "请先等待当前任务结束或停止，再检查连接。";
            return;
        }
        // The button is disabled during the probe to stop overlapping probes; the finally block
        // turns it back on.
        ProbeConnectionsButton.IsEnabled = false;
        DiagnosticProbeResult.Text = "正在只读检查云入口与CAD桥接……";
        try
        {
            var report = await ReadOnlyConnectionProbe.RunAsync(
                _diagnosticHttp,
                new Uri(Environment.GetEnvironmentVariable("RENVATRO_GATEWAY_URL") ?? "https://api.gateway.example"),
                async ct =>
                {
                    // Uses the known process id, or else discovers one. SingleOrDefault gives null
                    // when no instance is found, and the CAD half then reports no response. It
                    // throws InvalidOperationException when several instances exist, which the
                    // catch below turns into the "check the CAD instance" message.
                    var pid = _processId ?? StatusClient.Discover().Select(i => (int?)i).SingleOrDefault();
                    return pid is null ? null : await _client.ReadConnectionAsync(pid.Value, null, ct);
                },
                _lifetime.Token);
            // Converts milliseconds to seconds with two decimals, so 1234 ms shows as "1.23秒"; a
            // gateway that did not respond shows the failure text instead.
            var gateway = report.Gateway.Responded
                ? $"HTTP {report.Gateway.HttpStatus}，{report.Gateway.Milliseconds / 1000.0:0.00}秒"
                : ProbeFailureText(report.Gateway.Failure);
            // Any readiness other than the three named states falls to the "status not readable
            // yet" text.
            var readiness = report.Cad.Readiness switch
            {
                CadReadiness.Ready => "空闲",
                CadReadiness.Busy => "忙碌",
                CadReadiness.NoDocument => "未打开图纸",
                _ => "状态暂不可读",
            };
            var cad = report.Cad.Responded
                ? $"已响应，{readiness}，{report.Cad.Milliseconds / 1000.0:0.00}秒"
                : ProbeFailureText(report.Cad.Failure);
            // The summary is kept in a field so the copy button can copy exactly what was shown;
            // the copy button is enabled only after a probe completes.
            _lastProbeSummary = $"检查编号：{report.Id}\n云入口：{gateway}\nCAD桥接：{cad}\n仅检查连通性，未测试模型推理，未绘图。";
            DiagnosticProbeResult.Text = _lastProbeSummary;
            CopyProbeButton.IsEnabled = true;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException)
        {
            DiagnosticProbeResult.Text = "检查未完成；请核对CAD实例后重试。";
        }
        finally
        {
            // After the window closes the button is left alone, so a late probe does not re-enable
            // controls on a closed window.
            if (!_closed)
                ProbeConnectionsButton.IsEnabled = true;
        }
    }

    private void OpenDiagnosticsClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first means the shell always has a folder to open, even before
            // any journal has been written.
            Directory.CreateDirectory(OperationJournalStore.DefaultDirectory);
            // UseShellExecute must be true to open a folder path through the shell; with it false,
            // .NET tries to run the path as an executable.
            Process.Start(new ProcessStartInfo(OperationJournalStore.DefaultDirectory) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            DiagnosticProbeResult.Text = "日志目录暂时无法打开。";
        }
    }

    private async void CopyProbeClicked(object sender, RoutedEventArgs e)
    {
        if (_lastProbeSummary is not null && sender is Button button)
            await MessageCopy.CopyAsync(button, _lastProbeSummary, "复制完整消息");
    }

    /// <summary>
    /// Shows a modal frame-settings dialog and, only when the user applies a choice that
    /// FrameCommandDialog accepts, sends it as a "frame_set" control command.
    /// </summary>
    private async Task OpenPartSheetPanel(string paper, string orientation, double scale, bool anchorToMiniBar)
    {
        // Any orientation other than "landscape" is shown as portrait; the scale is turned into
        // its display text so it can match the combo box items.
        string currentOrientation = orientation == "landscape" ? "横向" : "竖向", currentScale = DrawingScale.Text(scale);
        bool rightPanel = anchorToMiniBar && _miniBar?.IsVisible == true;
        var dialog = new Window { Owner = rightPanel ? _miniBar : this, Title = "图框设置", Width = 360, Height = 360,
            WindowStartupLocation = anchorToMiniBar ? WindowStartupLocation.Manual : WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize };
        // Placement next to the mini bar happens only when it is visible; otherwise the dialog is
        // owned by this window.
        if (rightPanel && _miniBar is { IsVisible: true } toolbar)
        {
            Rect barBounds = toolbar.Bounds;
            Rect work = toolbar.WorkArea;
            dialog.Topmost = true;
            // Centres the dialog under the bar, clamped into the work area. The Math.Max keeps the
            // clamp's upper bound at or above the lower bound when the dialog is wider than the
            // work area, since Math.Clamp throws if min exceeds max. Example: a bar at Left 1000
            // and Width 400 gives 1000 + (400 - 360) / 2 = 1020.
            dialog.Left = Math.Clamp(barBounds.Left + (barBounds.Width - dialog.Width) / 2,
                work.Left, Math.Max(work.Left, work.Right - dialog.Width));
            // Puts the dialog 12 units below the bar when at least 372 units remain below it;
            // otherwise it goes above the bar, clamped inside the work area.
            dialog.Top = work.Bottom - barBounds.Bottom >= dialog.Height + 12
                ? barBounds.Bottom + 12
                : Math.Clamp(barBounds.Top - dialog.Height - 130, work.Top, Math.Max(work.Top, work.Bottom - dialog.Height));
        }
        DialogUiBehavior.CloseOnEscape(dialog);
        var panel = new StackPanel { Margin = new Thickness(18) };
        dialog.Content = panel;
        panel.Children.Add(new TextBlock
        {
            Text = "这张零件图由程序生成：改图幅或比例会原位重画，标题栏已填写的内容保留。选“自动”由程序选择。",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
        });
        // Adds a label, then a combo box, to the panel, so the fields appear in the order of the
        // calls below.
        ComboBox PaperBox(string label, string[] values, string chosen, bool editable = false)
        {
            AddField(panel, label);
            var box = new ComboBox { ItemsSource = values, SelectedItem = chosen, IsEditable = editable, Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(box);
            return box;
        }
        var paperBox = PaperBox("图幅", ["自动", .. FrameTools.Papers.Select(p => p.Id)], paper);
        var orientationBox = PaperBox("方向", ["自动", "横向", "竖向"], currentOrientation);
        var scaleBox = PaperBox("比例（如 1:2、2:1）", ["自动", "1:1", "1:2", "1:5", "1:10", "2:1", "5:1"], currentScale, true);
        var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
        panel.Children.Add(errorText);
        var add = new Button { Content = "应用", Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(add);
        // The dialog's closure state and its Confirm handler live in FrameCommandDialog, which
        // turns the choices into a FrameCommand.
        var form = new FrameCommandDialog { panel = panel, paperBox = paperBox, orientationBox = orientationBox, scaleBox = scaleBox, errorText = errorText, dialog = dialog, currentScale = currentScale, paper = paper, currentOrientation = currentOrientation };
        add.Click += form.Confirm;
        if (dialog.ShowDialog() != true || form.chosen is null) return;
        await FrameControlAsync("frame_set", form.chosen.Encode(), anchorToMiniBar);
    }

    private async void DraftTitleClicked(object sender, RoutedEventArgs e) => await OpenDraftTitlePanel();

    /// <summary>
    /// Asks the CAD process to read the frame geometry with an empty argument object. It returns
    /// null when the tool fails or returns no data, so callers must handle the absence of a frame.
    /// </summary>
    private async Task<FrameSnapshot?> ReadCurrentFrame(CadStatus target)
    {
        // Each invocation gets a fresh GUID in "N" format (32 hex digits, no hyphens) and is tied
        // to the target's session and document ids.
        var invocation = new ToolInvocation(1, Guid.NewGuid().ToString("N"), "frame.geometry.read",
            target.SessionId, target.Document.Id, FrameTools.Encode(new { }));
        var result = await _tools.ExecuteAsync(target.ProcessId, invocation, _lifetime.Token);
        return result.Success && result.Data is { } data ? JsonSerializer.Deserialize<FrameSnapshot>(data) : null;
    }

    private void InitializeEditing()
    {
        EditChoice.ItemsSource = EditingTools.Definitions.Select(item => new EditItem(item.Id, item.Label));
        EditChoice.SelectedIndex = 0;
    }

    private void UpdateEditingStatus(CadStatus status)
    {
        // A selection read from another document, or from none, is discarded, so edits cannot
        // reach objects in a drawing that is no longer open.
        if (_editingSelection is not null && status.Document?.Id != _editingSelection.DocumentId)
            ClearEditingSelection();
        ReadSelectionButton.IsEnabled = status.Readiness == CadReadiness.Ready;
        // Editing needs a ready CAD, a non-empty stored selection and every selected object marked
        // editable; one locked object disables the whole edit.
        EditButton.IsEnabled = status.Readiness == CadReadiness.Ready
            && _editingSelection is { Objects.Length: > 0 } && _editingSelection.Objects.All(item => item.Editable);
    }

    private void ClearEditingSelection()
    {
        _editingSelection = null;
        // Both buttons are disabled here; the read button comes back only when UpdateEditingStatus
        // sees a Ready status.
        ReadSelectionButton.IsEnabled = EditButton.IsEnabled = false;
        SelectionSummary.Text = "先在 CAD 中选中对象，再读取并核对。";
        SelectionDetails.Text = "";
        if (SidebarSelection is not null) SidebarSelection.Text = "选择：尚未读取";
    }

    private async void ReadSelectionClicked(object sender, RoutedEventArgs e)
    {
        if (_executing || _reading || _closed || _status is not { } target) return;
        // The old selection is cleared before reading, so a failed read leaves nothing stale to
        // edit.
        ClearEditingSelection();
        await SubmitAsync(target, "读取选择", async token =>
        {
            var result = await _tools.ReadSelectionAsync(target, token);
            // The selection is shown only on success and while the window is open; the raw result
            // is still returned to SubmitAsync.
            if (result.Success && !_closed) PresentSelection(ToolClient.DecodeSelection(result));
            return result;
        }, false);
    }

    private void PresentSelection(CadSelectionSnapshot selection)
    {
        _editingSelection = selection;
        // Counts objects per type. For example, three objects of one type and one of another give
        // "A 3、B 1"; an empty selection adds nothing to the summary.
        var types = string.Join("、", selection.Objects.GroupBy(item => item.Type).Select(group => $"{group.Key} {group.Count()}"));
        SelectionSummary.Text = $"已选 {selection.Objects.Length} 项 · 当前图层 {selection.CurrentLayer}（共 {selection.LayerCount} 层）"
            + (types.Length == 0 ? "" : " · " + types);
        SelectionDetails.Text = string.Join("\n", selection.Objects.Select(item => item.Handle + " · "
            + item.Type + " · " + (item.Editable ? "可修改" : Reason(item.Reason))));
        if (SidebarSelection is not null)
            SidebarSelection.Text = $"选择：已读取 {selection.Objects.Length} 项\n图层：{selection.CurrentLayer}";
    }

    /// <summary>
    /// Maps the CAD side's refusal codes to short labels; null or an unknown code gets the generic
    /// "not supported" text.
    /// </summary>
    private static string Reason(string? reason) => reason switch
    {
        "layer_locked" => "图层锁定",
        "linked_entity" => "有关联数据，暂不修改",
        "unsupported_owner" => "不是模型空间直接实体",
        _ => "暂不支持此对象",
    };

    private void EditChoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early when the field panel does not exist yet or nothing is selected, because
        // the handler can fire before the form is built.
        if (EditFields is null || EditChoice.SelectedItem is not EditItem choice) return;
        EditFields.Children.Clear();
        // The key dictionary must be cleared with the panel; Dictionary.Add in Field would throw
        // on a key left over from the previous tool.
        _editFields.Clear();
        EditHelp.Text = "世界坐标 XY，毫米。整组选中对象统一事务，成功后需重新读取选择。";
        // Builds one label and text box row, and registers the box under the key that EditClicked
        // later reads.
        void Field(string key, string name, string value)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
            var input = new TextBox { Text = value, MinHeight = 25 };
            Grid.SetColumn(input, 1);
            grid.Children.Add(input);
            EditFields.Children.Add(grid);
            _editFields.Add(key, input);
        }
        switch (choice.Id)
        {
            case "edit.move" or "edit.copy":
                Field("base", "基点 X,Y", "0,0"); Field("destination", "目标点 X,Y", "20,10"); break;
            case "edit.rotate":
                Field("center", "旋转中心 X,Y", "0,0"); Field("degrees", "角度 °（正=逆时针）", "90"); break;
            case "edit.scale":
                Field("center", "缩放中心 X,Y", "0,0"); Field("factor", "统一缩放比例", "2"); break;
            case "edit.mirror":
                Field("start", "镜像轴起点 X,Y", "0,0"); Field("end", "镜像轴终点 X,Y", "100,0");
                Field("keep", "保留原对象 true/false", "true");
                // Mirror adds to the shared help text, while delete, trim, extend and corner tools
                // replace it entirely.
                EditHelp.Text += "镜像按原生几何反射处理。"; break;
            case "edit.delete":
                EditHelp.Text = "将删除上面核对过的全部选中对象，支持 U 撤销。选择变化时拒绝，不替你选择其他对象。"; break;
            case "edit.trim":
                Field("target", "目标直线句柄", ""); Field("boundary", "边界直线句柄", "");
                Field("keepStart", "保留目标线起点段 true/false", "true");
                EditHelp.Text = "先在 CAD 中仅选中两条相交直线并读取选择；从上方详情复制句柄。只修剪目标线，边界线保持原样，交点须位于两条线段上。";
                break;
            case "edit.extend":
                Field("target", "目标直线句柄", ""); Field("boundary", "边界直线句柄", "");
                Field("extendStart", "延伸目标线起点 true/false", "false");
                EditHelp.Text = "先在 CAD 中仅选中两条直线并读取选择；边界须在目标线指定端的延长线上。只延伸目标线，边界线保持原样。";
                break;
            case "edit.fillet" or "edit.chamfer":
                Field("first", "第一条直线句柄", ""); Field("second", "第二条直线句柄", "");
                Field("size", choice.Id == "edit.fillet" ? "圆角半径 mm" : "两边等距倒角 mm", "5");
                EditHelp.Text = "先在 CAD 中仅选中两条同层、恰好共享一个端点的普通直线；本操作会缩短两线，并增加一条倒角线或圆弧。";
                break;
        }
        // Delete gets its own button text because it acts on the whole checked selection with no
        // parameters.
        EditButton.Content = choice.Id == "edit.delete" ? "删除上方选中对象" : "执行选中对象修改";
    }

    private async void EditClicked(object sender, RoutedEventArgs e)
    {
        // All preconditions must hold at once: no active read or execution, a known CAD status, a
        // stored selection and a chosen tool.
        if (_executing || _reading || _closed || _status is not { } target || _editingSelection is not { } selection
            || EditChoice.SelectedItem is not EditItem choice) return;
        try
        {
            // Every argument record carries the selection id, so the CAD side edits exactly the
            // objects that were read. A parse failure in any field throws FormatException before
            // anything is sent.
            var arguments = choice.Id switch
            {
                "edit.move" or "edit.copy" => (EditingArguments)new MoveArguments(selection.SelectionId, Point("base"), Point("destination")),
                "edit.rotate" => new RotateArguments(selection.SelectionId, Point("center"), Number("degrees")),
                "edit.scale" => new ScaleArguments(selection.SelectionId, Point("center"), Number("factor")),
                "edit.mirror" => new MirrorArguments(selection.SelectionId, Point("start"), Point("end"),
                    Boolean("keep", "保留原对象请输入 true 或 false。")),
                "edit.delete" => new DeleteArguments(selection.SelectionId),
                "edit.trim" => new TrimArguments(selection.SelectionId, _editFields["target"].Text, _editFields["boundary"].Text,
                    Boolean("keepStart", "保留起点段请输入 true 或 false。")),
                "edit.extend" => new ExtendArguments(selection.SelectionId, _editFields["target"].Text, _editFields["boundary"].Text,
                    Boolean("extendStart", "延伸起点请输入 true 或 false。")),
                "edit.fillet" or "edit.chamfer" => new CornerArguments(selection.SelectionId,
                    _editFields["first"].Text, _editFields["second"].Text, Number("size")),
                _ => throw new FormatException("请选择修改工具。"),
            };
            var validation = EditingTools.Validate(choice.Id, arguments);
            // A failed validation is only logged, and no request reaches CAD.
            if (!validation.Valid) { AddLog(validation.Message); return; }
            await SubmitAsync(target, choice.Name, ct => _tools.EditSelectionAsync(target, choice.Id, arguments, ct), false);
        }
        catch (FormatException error) { AddLog(error.Message); }
        CadPoint Point(string key)
        {
            // Expects exactly two comma-separated numbers, so "20,10" gives (20, 10). "20" or
            // "1,2,3" throws the coordinate format message.
            var parts = _editFields[key].Text.Split(',');
            return parts.Length == 2 && double.TryParse(parts[0], out var x) && double.TryParse(parts[1], out var y)
                ? new CadPoint(x, y) : throw new FormatException("请输入坐标 X,Y。");
        }
        // Parsing uses the current culture's number format.
        double Number(string key) => double.TryParse(_editFields[key].Text, out var value) ? value
            : throw new FormatException("请输入数字。");
        bool Boolean(string key, string message) => bool.TryParse(_editFields[key].Text, out var value) ? value
            : throw new FormatException(message);
    }

    private void InitializeExtendedDrawing()
    {
        ExtendedChoice.ItemsSource = ExtendedDrawingTools.Definitions.Select(item => new DrawingChoice(item.Id, item.DisplayName));
        ExtendedChoice.SelectedIndex = 0;
    }

    private void ExtendedChoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same rebuild pattern as the edit form: it waits until the panel exists, then clears both
        // the controls and the key dictionary before adding new fields.
        if (ExtendedFields is null || ExtendedChoice.SelectedItem is not DrawingChoice choice) return;
        ExtendedFields.Children.Clear();
        _drawingFields.Clear();
        ExtendedHelp.Text = "世界坐标 XY · 毫米。点格式 X,Y，点序列每行一组。先初始化 GB 图层。";
        switch (choice.Id)
        {
            case "draw.point": Text("position", "位置 X,Y", "20,20"); break;
            case "draw.xline":
                Text("first", "经过点 X,Y", "0,0"); Text("through", "方向经过点 X,Y", "100,0"); break;
            case "draw.ellipse":
                Text("center", "圆心 X,Y", "60,40"); Text("major", "长轴完整长度", "60");
                Text("minor", "短轴完整长度", "30"); Text("rotation", "旋转角 °", "0"); break;
            case "draw.spline":
                Text("points", "拟合点（每行 X,Y）", "0,0\n30,20\n60,0\n90,30", wide: true);
                Text("closed", "闭合：true / false", "false"); break;
            case "draw.donut":
                Text("center", "圆心 X,Y", "60,40"); Text("inner", "内径", "10"); Text("outer", "外径", "20"); break;
            case "draw.hatch":
                Text("points", "边界（不重复首点）", "0,0\n40,0\n40,30\n0,30", wide: true);
                Text("pattern", "本机预定义图案", "SOLID"); Text("scale", "图案比例", "1"); break;
            case "draw.mtext" or "draw.text":
                Text("position", "位置 X,Y", "0,90"); Text("content", "文字内容", "机械制图测试", choice.Id == "draw.mtext");
                Text("height", "字高 mm", "2.5"); Text("rotation", "旋转角 °", "0");
                ExtendedHelp.Text += "文字自动落文字层，使用 GB-汉字样式；字体缺失会拒绝。";
                break;
            case "draw.parallel" or "draw.perpendicular":
                Text("handle", "参考直线句柄（可空）", ""); Text("start", "或参考起点 X,Y", "");
                Text("end", "或参考终点 X,Y", "");
                // Parallel lines take a distance; perpendicular lines instead take an optional
                // foot point and length, which may be left empty.
                if (choice.Id == "draw.parallel") Text("distance", "距离 mm", "10");
                else { Text("foot", "垂足 X,Y（空=中点）", ""); Text("length", "长度（空=参考线长）", ""); }
                Text("side", "侧：left/right/both", "left");
                ExtendedHelp.Text += "参考可全留空：优先 CAD 选中的单条直线，其次助手最近直线；没有时需明确参考。"
                    + "左/右按起点→终点方向。";
                break;
            case "draw.offset":
                Text("handle", "当前图纸对象句柄", ""); Text("distance", "距离（正=左、负=右）", "10");
                ExtendedHelp.Text += "原生偏移直线、圆、弧、多段线；闭合圆正值为向内。"; break;
        }
        // Every tool except the two text tools gets a layer field, with a default layer chosen per
        // tool.
        if (choice.Id is not ("draw.text" or "draw.mtext"))
            Text("layer", "图层（可留空）", choice.Id switch
            {
                "draw.xline" => "Defpoints",
                "draw.hatch" => "5剖面线层",
                _ => "1轮廓实线层",
            });
    }
}
