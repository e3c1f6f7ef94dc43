/*
 * Lets the user edit the title block of one drawing sheet and change its scale, then writes the
 * result back to the drawing. SheetAt and IsTitleSheet find the sheet. Edit reads the current
 * field values and scale in a short read-only transaction and closes it before the modal
 * TitleDialog opens. After OK, it diffs the dialog's values against what it read, passes the
 * account gate, writes only the changed fields under the document lock, and then regenerates the
 * frame if the scale changed. TitleDialog also hosts the saved-preset chips: every preset action
 * reloads the store from disk, saves the edited copy, and rebuilds all the chips.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using System.Drawing;
using System.Text.Json;
using Encoding = System.Text.Encoding;
using WinForms = System.Windows.Forms;

namespace RenvaTro.AutoCAD;

/// <summary>TITLE-EDIT: open the title-block form for the picked sheet. The dialog writes the title
/// through the same `frame_title` bridge the AI uses; a changed scale regenerates the frame in place.</summary>
public static class TitleEditCommands
{
    /// <summary>
    /// True only when the id belongs to a sheet frame that has a draft title; Edit refuses any
    /// other object with frame_missing.
    /// </summary>
    internal static bool IsTitleSheet(Database db, Transaction tx, ObjectId id) =>
        SheetFrames.WithIds(db, tx).Any(s => s.Id == id && s.Frame.DraftTitle);

    /// <summary>
    /// Returns the first title sheet whose layout Avoid rectangles contain the point, edges
    /// included; for example, (50, 20) falls inside a box with Left 0, Right 100, Bottom 0, Top 30.
    /// Returns the default ObjectId when no sheet matches.
    /// </summary>
    internal static ObjectId SheetAt(Database db, Transaction tx, Point3d point) =>
        SheetFrames.WithIds(db, tx)
            .Where(s => s.Frame.DraftTitle && CompositeLayout.For(s.Frame).Avoid.Any(b =>
                b.Left <= point.X && point.X <= b.Right && b.Bottom <= point.Y && point.Y <= b.Top))
            .Select(s => s.Id).FirstOrDefault();

    /// <summary>
    /// Every failure, including the CadOperationException checks, is caught at the end and shown as
    /// an editor message, so the command never throws. The text write commits in its own
    /// transaction before the scale step starts, so the scale step cannot undo it.
    /// </summary>
    internal static void Edit(Document document, ObjectId sheet)
    {
        var editor = document.Editor;
        try
        {
            Dictionary<string, string> values;
            string sheetScale;
            // This transaction only reads and is disposed without Commit; it ends before the modal
            // dialog opens, so no transaction stays open while the user types.
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                if (!IsTitleSheet(document.Database, transaction, sheet))
                    throw new CadOperationException("frame_missing", "所选对象不是带标题栏的图框。");
                // The tag-to-text map is both the dialog's input and the baseline for the diff
                // after OK; keys compare ordinally.
                values = DraftTitleNative.Values((BlockReference)transaction.GetObject(sheet, OpenMode.ForRead), transaction)
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                // Null when no frame with this id is found, and then the dialog shows no scale
                // row.
                sheetScale = SheetFrames.WithIds(document.Database, transaction)
                    .Where(s => s.Id == sheet).Select(s => DrawingScale.Text(s.Frame.Scale)).FirstOrDefault();
            }
            using var form = new TitleDialog(values, sheetScale);
            if (Application.ShowModalDialog(form) != WinForms.DialogResult.OK) return;
            // Keeps only the fields whose text differs from what was read; for example, baseline
            // {A: x, B: y} and form {A: x, B: z} give {B: z}.
            var changed = form.Values.Where(p => values.GetValueOrDefault(p.Key) != p.Value)
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            var chosenScale = form.ChosenScale;
            // Nothing was edited, so the command returns before the account gate and without
            // touching the drawing.
            if (changed.Count == 0 && chosenScale == null) return;
            // Same account gate as AI-driven edits.
            if (!NativeAccountGate.VerifyForCommand(editor)) return;

            // (1) Text: the shared bridge writes (block-local guard + tid + frame sync), inside the
            // document lock the other title commands use.
            if (changed.Count > 0)
                using (document.LockDocument())
                {
                    // A separate write transaction, opened only after the user confirmed and under
                    // the document lock.
                    using var transaction = document.Database.TransactionManager.StartTransaction();
                    // Only the changed entries are serialised, as one JSON object such as
                    // {"B":"z"}.
                    var result = FrameExecutor.Title(document.Database, transaction,
                        JsonSerializer.SerializeToElement(changed), [sheet]);
                    // Throwing here skips Commit, so the disposed transaction leaves the drawing
                    // unchanged and the outer catch reports the error.
                    if (!result.Success)
                        throw new CadOperationException(result.ErrorCode ?? "title_update_failed", result.Message);
                    transaction.Commit();
                    editor.WriteMessage($"\n标题栏已更新 {changed.Count} 项。\n");
                }

            // (2) Scale: regenerate the frame at the new scale in place.
            // Reached even if the text had no changes, so 'reopen → change scale' still applies.
            if (chosenScale != null)
            {
                // "自动" builds a command with no scale value and the fourth flag set, a parsable
                // ratio builds one that carries that scale, and any other text throws
                // invalid_scale. The dialog's OK handler already rejects unparsable text, so that
                // throw is only a backstop.
                var command = chosenScale == "自动"
                    ? new FrameCommand(null, null, null, true, null, false)
                    : DrawingScale.TryParse(chosenScale, out var value)
                        ? new FrameCommand(null, value, null, false, null, false)
                        : throw new CadOperationException("invalid_scale", "比例请写成 1:N 或 2:1、5:1。");
                // A failed regeneration comes back as a result, not an exception, so it is
                // reported with a prefix and the text changes stay committed.
                var result = AutoFrameFollow.ApplyFrame(document, command, sheet);
                editor.WriteMessage("\n" + (result.Success ? result.Message : "比例未改：" + result.Message) + "\n");
            }
        }
        catch (Exception exception)
        {
            // Single exit for every failure, including the invalid_scale throw and errors from the
            // write transaction.
            editor.WriteMessage("\n标题栏编辑失败，未提交：" + exception.Message + "\n");
        }
    }

    /// <summary>
    /// Modal form that shows one text box per editable field on the sheet, an optional scale box,
    /// and a strip of saved presets. It validates on OK and stays open until the input passes.
    /// </summary>
    private sealed class TitleDialog : WinForms.Form
    {
        /// <summary>
        /// Rebuilt from the live text boxes on every read. Its keys are exactly the tags added in
        /// the constructor, which always exist in the values the dialog received.
        /// </summary>
        public Dictionary<string, string> Values => _fields.ToDictionary(p => p.Key, p => p.Value.Text, StringComparer.Ordinal);
        private readonly Dictionary<string, WinForms.TextBox> _fields = new(StringComparer.Ordinal);
        /// <summary>
        /// Bottom label for every validation, preset and import/export message; each message
        /// replaces the one before.
        /// </summary>
        private readonly WinForms.Label _status = new() { AutoSize = false, Height = 34, Dock = WinForms.DockStyle.Bottom, ForeColor = Color.DimGray };
        private readonly WinForms.FlowLayoutPanel _presets;
        private readonly List<IDisposable> _chipParts = new();
        private WinForms.ComboBox? _scale;
        /// <summary>
        /// Baseline for ChosenScale. It stays empty when the sheet has no scale, but then _scale is
        /// null and ChosenScale is null anyway.
        /// </summary>
        private string _scaleBefore = "";
        /// <summary>The scale the user chose (normalised "1:N" / "自动"), or null when it wasn't touched.</summary>
        public string? ChosenScale => _scale == null || _scale.Text.Trim().Replace('：', ':') == _scaleBefore
            ? null : _scale.Text.Trim().Replace('：', ':');

        public TitleDialog(IReadOnlyDictionary<string, string> values, string? sheetScale)
        {
            Text = "标题栏";
            Width = 560; Height = 720;
            FormBorderStyle = WinForms.FormBorderStyle.Sizable;
            StartPosition = WinForms.FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9f);

            _presets = new WinForms.FlowLayoutPanel
            {
                Dock = WinForms.DockStyle.Top, AutoSize = true, AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
                Padding = new WinForms.Padding(8, 6, 8, 2), WrapContents = true,
            };
            var presetTitle = new WinForms.Label
            {
                Text = "常用标题栏（点名字填进下面；右键名字可改名、用当前内容覆盖、设为默认、调整顺序、删除）",
                AutoSize = true, Dock = WinForms.DockStyle.Top, Padding = new WinForms.Padding(10, 8, 8, 0),
            };
            var layout = new WinForms.TableLayoutPanel
            {
                Dock = WinForms.DockStyle.Fill, AutoScroll = true, ColumnCount = 2,
                Padding = new WinForms.Padding(10, 4, 18, 4),
            };
            // A fixed 130-pixel label column and a text column that takes the rest; cells fill
            // left to right, so each label and its control form one row.
            layout.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 130f));
            layout.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100f));
            // Scale dropdown, shown only when the sheet has a scale.
            if (sheetScale is { } fixedScale)
            {
                layout.Controls.Add(new WinForms.Label { Text = "比例", AutoSize = false, Width = 126, Height = 26, TextAlign = ContentAlignment.MiddleLeft });
                // Trimmed so that reopening the dialog and leaving the scale as it was makes
                // ChosenScale null.
                _scaleBefore = fixedScale.Trim();
                _scale = new WinForms.ComboBox
                {
                    DropDownStyle = WinForms.ComboBoxStyle.DropDown, Dock = WinForms.DockStyle.Fill, Margin = new WinForms.Padding(3, 3, 3, 3),
                };
                // DropDown style also accepts typed ratios that are not in the list; the OK
                // handler validates them.
                _scale.Items.AddRange(["自动", "1:1", "1:2", "1:5", "1:10", "2:1", "5:1"]);
                _scale.Text = _scaleBefore;
                layout.Controls.Add(_scale);
            }
            // Editable fields that already exist on this sheet.
            foreach (var field in TitleBlockData.Fields.Where(f => !f.Automatic && values.ContainsKey(f.Tag)))
            {
                // Only non-automatic fields that already exist on this sheet get a row, so every
                // text box has a baseline value to diff against.
                layout.Controls.Add(new WinForms.Label
                {
                    Text = field.Label + (field.Additional ? " · 附加栏" : ""),
                    AutoSize = false, Width = 126, Height = 26, TextAlign = ContentAlignment.MiddleLeft,
                });
                // MaxLength caps typing at 256 characters per field.
                var box = new WinForms.TextBox
                {
                    Text = values[field.Tag], Dock = WinForms.DockStyle.Fill, MaxLength = 256,
                    Margin = new WinForms.Padding(3, 3, 3, 3),
                };
                layout.Controls.Add(box);
                _fields.Add(field.Tag, box);
            }
            var buttons = new WinForms.FlowLayoutPanel
            {
                Dock = WinForms.DockStyle.Bottom, FlowDirection = WinForms.FlowDirection.RightToLeft,
                AutoSize = true, AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink, Padding = new WinForms.Padding(8),
            };
            var cancel = new WinForms.Button { Text = "取消", AutoSize = true, MinimumSize = new Size(84, 0), Padding = new WinForms.Padding(8, 3, 8, 3), DialogResult = WinForms.DialogResult.Cancel };
            // The OK button has no DialogResult, so the form stays open until the click handler
            // accepts the input.
            var ok = new WinForms.Button { Text = "确定", AutoSize = true, MinimumSize = new Size(84, 0), Padding = new WinForms.Padding(8, 3, 8, 3) };
            ok.Click += (_, _) =>
            {
                // The same diff Edit computes later, so validation checks exactly what will be
                // written.
                var changed = Values
                    .Where(p => values.GetValueOrDefault(p.Key) != p.Value).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                var scale = ChosenScale;
                // Accepts "自动" or anything DrawingScale.TryParse can read, matching the branches
                // in Edit.
                if (scale != null && scale != "自动" && !DrawingScale.TryParse(scale, out _))
                { _status.Text = "比例请写成 1:N（如 1:2）或 2:1、5:1，或选“自动”。"; return; }
                // Validate through the same rule the save path uses, so a bad value shows as a message
                // here instead of an exception.
                try { TitleBlockData.Apply(values
                        .Where(p => p.Key != "SCALE" && TitleBlockData.Fields.Any(f => f.Tag == p.Key))
                        .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), JsonSerializer.SerializeToElement(changed), true); }
                catch (ArgumentException ex) { _status.Text = ex.Message; return; }
                // Reached only when both checks pass; setting OK and closing hands the result back
                // to ShowModalDialog.
                DialogResult = WinForms.DialogResult.OK;
                Close();
            };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            // Enter runs the OK handler, validation included, and Esc cancels.
            AcceptButton = ok;
            CancelButton = cancel;
            // Docking lays out the last-added controls first, so the buttons sit at the very
            // bottom with the status line above them, the preset title sits at the very top with
            // the chips below it, and the fields table fills the remaining space.
            Controls.Add(layout);
            Controls.Add(_presets);
            Controls.Add(presetTitle);
            Controls.Add(_status);
            Controls.Add(buttons);
            // Builds the chips once here; SavePresets rebuilds them after every successful save.
            WirePresets();
        }

        /// <summary>Saves the store, shows `done` and rebuilds the list; a failed write is reported instead.</summary>
        private bool SavePresets(TitlePresetDocument next, string done)
        {
            try
            {
                // Only IO and access errors are turned into a status message; any other exception
                // goes to the caller.
                CommonContent.Save(next);
                _status.Text = done;
                // The rebuild shows the new names, order and default star. A read failure during
                // the rebuild replaces the done message with its own.
                WirePresets();
                return true;
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                _status.Text = "保存失败：" + ex.Message;
                return false;
            }
        }

        private static TitlePresetDocument LoadForEdit()
            => CommonContent.LoadTitles();

        private void RunPresetAction(Action action)
        {
            try { action(); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            { _status.Text = "常用标题栏读取失败：" + ex.Message; }
        }

        /// <summary>Common TK-block layouts you can save once and apply in one click instead of retyping.</summary>
        private void WirePresets()
        {
            // Removes the old chips and the save and link controls, since everything is added
            // again below.
            var old = _presets.Controls.Cast<WinForms.Control>().Concat<IDisposable>(_chipParts).ToArray();
            _chipParts.Clear();
            _presets.Controls.Clear();
            if (old.Length > 0) BeginInvoke(() => { foreach (var part in old) part.Dispose(); });
            TitlePresetDocument document;
            // An unreadable store falls back to the factory list so the strip is never empty
            // because of a bad file, and the reason is shown.
            try { document = LoadForEdit(); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                // Fall back to the factory list and say why.
                document = CommonContent.FactoryTitles();
                _status.Text = "常用标题栏读取失败：" + ex.Message;
            }
            foreach (var preset in document.Presets)
            {
                // The default preset gets a star prefix. The handlers never read the button text;
                // they use the captured name.
                var button = new WinForms.Button
                {
                    Text = (preset.Name == document.DefaultName ? "★ " : "") + preset.Name,
                    AutoSize = true, Margin = new WinForms.Padding(0, 0, 6, 6),
                };
                // The tooltip lists each saved value under its field label, or under the raw tag
                // when no field has that tag.
                var tip = new WinForms.ToolTip();
                _chipParts.Add(tip);
                tip.SetToolTip(button, string.Join("\n", preset.Values.Select(v =>
                    (TitleBlockData.Fields.FirstOrDefault(f => f.Tag == v.Key)?.Label ?? v.Key) + "：" + v.Value)));
                // Fill the boxes; OK is what writes them into the drawing.
                button.Click += (_, _) =>
                {
                    var filled = 0;
                    // Fills only tags that have a text box on this sheet and counts only those; a
                    // preset with five values of which three exist here reports 3.
                    foreach (var (tag, value) in preset.Values)
                        if (_fields.TryGetValue(tag, out var box)) { box.Text = value; filled++; }
                    _status.Text = $"已把「{preset.Name}」的 {filled} 项填进来，点「确定」写进图。";
                };

                // Right-click the chip: rename, overwrite with what's in the boxes, move, delete.
                var name = preset.Name;
                var isDefault = name == document.DefaultName;
                var menu = new WinForms.ContextMenuStrip();
                _chipParts.Add(menu);
                menu.Items.Add("填入", null, (_, _) => { button.PerformClick(); });
                menu.Items.Add(new WinForms.ToolStripSeparator());
                menu.Items.Add("改名…", null, (_, _) => RunPresetAction(() =>
                {
                    // Null means the prompt was cancelled; an unchanged name does nothing.
                    var next = NamePrompt.Ask(this, "改名", "新名字", name, Font);
                    if (next == null || next == name) return;
                    // Every menu action reloads the store first, so it edits the current file
                    // rather than the list these chips were built from.
                    var latest = LoadForEdit();
                    // Exact, case-sensitive comparison; a clash keeps the old name and shows a
                    // message.
                    if (latest.Presets.Any(p => p.Name == next))
                    { _status.Text = $"已有「{next}」，换个名字。"; return; }
                    SavePresets(CommonContent.Rename(latest, name, next), "已改名。");
                }));
                menu.Items.Add("用当前内容覆盖", null, (_, _) =>
                {
                    if (WinForms.MessageBox.Show(this, $"用当前填写的内容覆盖「{name}」吗？", "常用标题栏", WinForms.MessageBoxButtons.YesNo)
                        != WinForms.DialogResult.Yes) return;
                    // Overwrites the preset with the current box contents; an ArgumentException
                    // from Replace appears as a status message.
                    try { SavePresets(CommonContent.Replace(LoadForEdit(), name, Values), $"「{name}」已更新。"); }
                    catch (Exception ex) when (ex is ArgumentException or System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { _status.Text = ex.Message; }
                });
                // Toggle: on the default chip it clears the default by passing null, and on any
                // other chip it makes that chip the default.
                menu.Items.Add(isDefault ? "取消默认" : "设为默认（新建图框自动用它）", null,
                    (_, _) => RunPresetAction(() => SavePresets(CommonContent.SetDefault(LoadForEdit(), isDefault ? null : name), isDefault ? "已取消默认。" : $"「{name}」设为默认。")));
                menu.Items.Add("前移", null, (_, _) => RunPresetAction(() => SavePresets(CommonContent.Move(LoadForEdit(), name, -1), "已前移。")));
                menu.Items.Add("后移", null, (_, _) => RunPresetAction(() => SavePresets(CommonContent.Move(LoadForEdit(), name, 1), "已后移。")));
                menu.Items.Add(new WinForms.ToolStripSeparator());
                menu.Items.Add("删除", null, (_, _) => RunPresetAction(() =>
                {
                    // Deletes only after an explicit Yes.
                    if (WinForms.MessageBox.Show(this, $"删除常用标题栏「{name}」？", "常用标题栏", WinForms.MessageBoxButtons.YesNo)
                        == WinForms.DialogResult.Yes)
                        SavePresets(CommonContent.Remove(LoadForEdit(), name), "已删除。");
                }));
                button.ContextMenuStrip = menu;
                _presets.Controls.Add(button);
            }
            var save = new WinForms.Button { Text = "＋ 存当前标题栏", AutoSize = true, Margin = new WinForms.Padding(0, 0, 6, 6) };
            save.Click += (_, _) =>
            {
                try
                {
                    var document = LoadForEdit();
                    // When Clean leaves no entries there is nothing worth saving, and the user
                    // gets a message instead of a name prompt.
                    var cleaned = CommonContent.Clean(Values);
                    if (cleaned.Count == 0) { _status.Text = "标题栏还没有填写内容，没有可存的。"; return; }
                    // Prefilled with a suggested name, fully editable.
                    var name = NamePrompt.Ask(this, "存当前标题栏", "名字", CommonContent.SuggestName(cleaned), Font);
                    if (name == null) return;
                    // An existing name asks for confirmation to overwrite instead of adding a
                    // second preset with the same name.
                    if (document.Presets.Any(p => p.Name == name))
                    {
                        if (WinForms.MessageBox.Show(this, $"已有「{name}」，用当前内容覆盖它吗？",
                            "常用标题栏", WinForms.MessageBoxButtons.YesNo)
                            != WinForms.DialogResult.Yes) return;
                        SavePresets(CommonContent.Replace(document, name, Values), $"「{name}」已更新。");
                    }
                    else
                        SavePresets(CommonContent.Add(document, name, Values), $"已存为常用标题栏「{name}」。");
                }
                catch (Exception ex) when (ex is ArgumentException or System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
                { _status.Text = ex.Message; }
            };
            _presets.Controls.Add(save);
            var export = new WinForms.LinkLabel { Text = "导出（存成文件）", AutoSize = true, Margin = new WinForms.Padding(8, 6, 6, 6) };
            export.LinkClicked += (_, _) =>
            {
                // An empty store stops before the file picker opens.
                TitlePresetDocument document;
                try { document = CommonContent.LoadTitles(); }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
                { _status.Text = "导出失败：" + ex.Message; return; }
                if (document.Presets.Length == 0) { _status.Text = "还没有常用标题栏可导出。"; return; }
                using var picker = new WinForms.SaveFileDialog { Title = "导出常用标题栏", Filter = "CSV 文件 (*.csv)|*.csv", DefaultExt = ".csv", AddExtension = true, FileName = "常用标题栏.csv" };
                if (picker.ShowDialog(this) != WinForms.DialogResult.OK) return;
                // The encoded CSV bytes are written in one call; only IO and access errors are
                // caught and reported.
                try { File.WriteAllBytes(picker.FileName, CommonContent.EncodeCsv(CommonContent.ExportTitles(document.Presets))); _status.Text = $"已导出 {document.Presets.Length} 个常用标题栏。"; }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { _status.Text = "导出失败：" + ex.Message; }
            };
            var import = new WinForms.LinkLabel { Text = "导入（打开文件）", AutoSize = true, Margin = new WinForms.Padding(8, 6, 6, 6) };
            import.LinkClicked += (_, _) =>
            {
                using var picker = new WinForms.OpenFileDialog { Title = "导入常用标题栏", Filter = "CSV 文件 (*.csv)|*.csv", CheckFileExists = true };
                if (picker.ShowDialog(this) != WinForms.DialogResult.OK) return;
                try
                {
                    // The file is fully parsed before anything is saved. A parse error therefore
                    // reaches the catch below while the store is still untouched, and the rows
                    // that parsed are merged into a freshly loaded store.
                    var (incoming, skipped) = CommonContent.ImportTitles(CommonContent.DecodeCsv(File.ReadAllBytes(picker.FileName)));
                    // Only the valid rows are added; skipped rows are reported.
                    SavePresets(CommonContent.Merge(CommonContent.LoadTitles(), incoming),
                        $"已导入 {incoming.Length} 个常用标题栏" + (skipped > 0 ? $"，跳过 {skipped} 行" : "") + "。");
                }
                catch (Exception ex) when (ex is ArgumentException or System.IO.IOException or UnauthorizedAccessException)
                { _status.Text = "导入失败，原有内容未改动：" + ex.Message; }
            };
            // Added after the save button, so the two links always come last in the flow.
            _presets.Controls.Add(export);
            _presets.Controls.Add(import);
        }
    }
}
