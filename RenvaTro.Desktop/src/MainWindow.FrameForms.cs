/*
 * Lets the user create or change the drawing frame of the connected document, or routes the
 * request elsewhere when the document holds sheet frames. It checks the frame state reported by
 * FrameInfoAsync, then reads the existing frame geometry, and fills a modal form from that
 * geometry or from defaults. The form's button turns the user's choices into an anonymous
 * parameter object. After the dialog closes, the object is sent as a create or modify tool call.
 * The status captured at the start is compared again at the end, so the call never targets a
 * document that changed while the form was open.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

public partial class MainWindow
{
    private async Task ToggleFrameAsync(bool anchorToMiniBar = false)
    {
        // Forces the mini-bar anchor whenever the main window is hidden but the mini bar is
        // showing, so dialogs and messages appear next to the visible bar.
        anchorToMiniBar |= !IsVisible && _miniBar?.IsVisible == true;
        // Kept in a local so the check after the dialog can detect that the session or document
        // changed meanwhile.
        var status = _status;
        if (status?.Document is null)
        {
            ShowFrameError("请先连接空闲 CAD。");
            return;
        }
        var current = FrameCommand.ReadInfo(await FrameInfoAsync(status));
        // A "parts" result stops here with a message instead of editing one frame.
        if (current.Item1 == "parts")
        {
            ShowFrameError("图中有多张图框：请双击要改的那张图的标题栏，在“比例”里改；或在对话里说明改哪张。");
            return;
        }
        // A single sheet frame goes to its own panel only when both its identifier and scale are
        // known; a missing orientation falls back to landscape.
        if (current.Item1 == "part" && current.Item2 is not null && current.Item4 is { } partScale)
        {
            await OpenPartSheetPanel(current.Item2, current.Item3 ?? "landscape", partScale, anchorToMiniBar);
            return;
        }
        FrameSnapshot? existing = null;
        try
        {
            // Empty object parameters; a fresh GUID without dashes identifies each invocation.
            var read = await new ToolClient().ExecuteAsync(status.ProcessId, new ToolInvocation(1, Guid.NewGuid().ToString("N"), "frame.geometry.read", status.SessionId, status.Document.Id, FrameTools.Encode(new { })));
            if (read.Success)
            {
                existing = JsonSerializer.Deserialize<FrameSnapshot>(read.Data!.Value);
            }
            else if (read.ErrorCode != "frame_missing")
            {
                ShowFrameError(read.Message);
                return;
            }
        }
        catch (Exception error)
        {
            ShowFrameError($"读取当前图框失败：{error.Message}");
            return;
        }
        // Without a frame, the defaults are A3 landscape at 1:1 at the default origin, with every
        // part on except the additional field.
        var options = existing is null
            ? new FrameOptions("A3", "landscape", 1, default(CadPoint), true, true, true, true, false)
            : new FrameOptions(existing.Paper, existing.Orientation, existing.Scale, new CadPoint(existing.OriginX, existing.OriginY), existing.Binding, existing.Divisions, existing.CenterMarks, existing.DraftTitle, existing.Additional);
        var dialog = new Window
        {
            Owner = anchorToMiniBar && _miniBar?.IsVisible == true ? _miniBar : this,
            Title = existing is null ? "创建图框 · 标题栏布局待审核" : "修改图框 · 标题栏布局待审核",
            Width = 410,
            Height = 580,
            WindowStartupLocation = anchorToMiniBar ? WindowStartupLocation.Manual : WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };
        if (anchorToMiniBar && _miniBar is { IsVisible: true } miniBar)
        {
            var barBounds = miniBar.Bounds;
            var work = miniBar.WorkArea;
            // Centres the dialog horizontally over the bar. For example, a bar at Left 500 and
            // Width 300 gives 500 + (300 − 410) / 2 = 445, which is then clamped into the work
            // area. Math.Max keeps the upper bound at or above the lower bound, so Clamp does not
            // throw when the work area is narrower than the dialog.
            dialog.Left = Math.Clamp(barBounds.Left + (barBounds.Width - dialog.Width) / 2.0, work.Left, Math.Max(work.Left, work.Right - dialog.Width));
            // Places the dialog 12 units above the bar, pushed down to the work area's top if
            // there is no room.
            dialog.Top = Math.Clamp(barBounds.Top - dialog.Height - 12.0, work.Top, Math.Max(work.Top, work.Bottom - dialog.Height));
        }
        DialogUiBehavior.CloseOnEscape(dialog);
        var panel = new StackPanel { Margin = new Thickness(18) };
        dialog.Content = panel;
        panel.Children.Add(new TextBlock { Text = "标题栏采用已授权草案，尚未作为 GB 标准布局验收。填写内容请双击 CAD 属性或用标题栏工具。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = "在这里设置后，图框保持你选的幅面、方向和比例，不再自动调整；输入 /图框 自动 恢复自动。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        var paper = AddChoice("幅面", FrameTools.Papers.Select(p => p.Id).ToArray(), options.Paper);
        var orientation = AddChoice("方向", ["横向", "竖向"], options.Orientation == "landscape" ? "横向" : "竖向");
        panel.Children.Add(new TextBlock { Text = "比例（如 1:2、1:1、2:1、5:1）" });
        TextBox scale = new TextBox { Text = DrawingScale.Text(options.Scale), Margin = new Thickness(0, 3, 0, 8) };
        panel.Children.Add(scale);
        CheckBox binding = AddOption("装订边", options.Binding);
        CheckBox divisions = AddOption("分区", options.Divisions);
        CheckBox centers = AddOption("对中符号", options.CenterMarks);
        CheckBox title = AddOption("标题栏与代号栏（待审核草案）", options.DraftTitle);
        CheckBox additional = AddOption("附加栏（取代左侧分区字母）", options.Additional);
        var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(errorText);
        var button = new Button { Content = existing is null ? "创建图框" : "查看修改", Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(button);
        object? parameters = null;
        var summary = "";
        button.Click += (_, _) =>
        {
            errorText.Text = "";
            try
            {
                // For example, "1:2" splits into 1 and 2 and gives a scale of 2 (1:N is N, as in
                // DrawingScale), which must be one of its standard Reductions or Enlargements. The
                // short-circuit order rejects a zero or negative part
                // before the division runs, so "1:0" never divides by zero.
                var ratio = scale.Text.Trim().Split(':');
                decimal drawingScale = 0;
                if (ratio.Length != 2
                    || !decimal.TryParse(ratio[0].Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var drawn)
                    || !decimal.TryParse(ratio[1].Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var real)
                    || drawn <= 0 || real <= 0
                    || !DrawingScale.Reductions.Concat(DrawingScale.Enlargements).Contains((double)(drawingScale = real / drawn)))
                {
                    errorText.Text = "比例须为 GB/T 14689 标准比例，例如 1:2、1:1、2:1、5:1。";
                    return;
                }
                var selected = paper.SelectedItem?.ToString() ?? "A3";
                // The result is not kept; any exception raised here is caught below and shown in
                // the form.
                FrameTools.Papers.Single(p => p.Id == selected);
                var isLandscape = orientation.SelectedItem?.ToString() == "横向";
                parameters = new
                {
                    paper = selected,
                    orientation = isLandscape ? "landscape" : "portrait",
                    scale = drawingScale,
                    origin = options.Origin,
                    binding = binding.IsChecked == true,
                    divisions = divisions.IsChecked == true,
                    centerMarks = centers.IsChecked == true,
                    draftTitle = title.IsChecked == true,
                    additional = additional.IsChecked == true
                };
                // Names the task on the task card and in the chat.
                summary = $"{(existing is null ? "创建图框" : "修改图框")}：{selected} {(isLandscape ? "横向" : "竖向")} {DrawingScale.Text((double)drawingScale)}";
                // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
                dialog.DialogResult = true;
            }
            catch (Exception error)
            {
                errorText.Text = error.Message;
            }
        };
        if (dialog.ShowDialog() != true || parameters is null)
        {
            return;
        }
        // Both session and document id must still match the captured status before anything is
        // written.
        if (_status?.SessionId != status.SessionId || _status?.Document?.Id != status.Document.Id)
        {
            ShowFrameError("表单打开期间目标图纸已变化，请重新打开。");
            return;
        }
        // Web defaults give camelCase property names, and null values are left out of the payload.
        await RunFormToolAsync(status, existing is null ? "frame.geometry.create" : "frame.geometry.modify", JsonSerializer.SerializeToElement(parameters, parameters.GetType(), new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull }), summary);

        // Uses the same owner choice as the dialog, titled with the main window's title.
        void ShowFrameError(string message)
        {
            Window owner = anchorToMiniBar && _miniBar is { IsVisible: true } bar ? bar : this;
            System.Windows.MessageBox.Show(owner, message, Title);
        }

        // Appends a label and then the box to the panel, so the call order sets the form's layout.
        ComboBox AddChoice(string label, string[] items, string selected)
        {
            panel.Children.Add(new TextBlock { Text = label });
            var box = new ComboBox { ItemsSource = items, SelectedItem = selected, Margin = new Thickness(0, 3, 0, 8) };
            panel.Children.Add(box);
            return box;
        }

        CheckBox AddOption(string label, bool isChecked)
        {
            var box = new CheckBox { Content = label, IsChecked = isChecked, Margin = new Thickness(0, 3, 0, 3) };
            panel.Children.Add(box);
            return box;
        }
    }
}
