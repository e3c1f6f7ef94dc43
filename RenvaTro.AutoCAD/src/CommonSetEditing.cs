/*
 * Shows a batch editor's stored named sets as a row of buttons and runs every action through one
 * load, change and store cycle. Each action reads the stored document afresh through Load, builds
 * a changed copy with a CommonSets helper, and passes it to Store, which saves and then calls
 * Render so the buttons are rebuilt from what was just written. Reads and writes go only through
 * the delegates the editor passes in. The steps share only _status, so the last message written is
 * the one shown. NamePrompt supplies the checked names used for saving and renaming.
 */
using System.Drawing;
using System.Windows.Forms;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>The "usual items" strip at the top of a batch editor.
///
/// The data logic is in <see cref="CommonSets"/>. This is the part that puts it
/// on the screen.
///
/// Every file operation here is caught. A failure becomes a line under the
/// strip; the editor's buttons keep working.</summary>
internal sealed class CommonSetStrip<T> : Panel
{
    /// <summary>
    /// Put into every heading, prompt, hint and the default export file name.
    /// </summary>
    private readonly string _noun;
    /// <summary>
    /// Read and write the whole stored document. Only Load and Store call them, so their IO and
    /// access failures end up on the status line instead of escaping.
    /// </summary>
    private readonly Func<NamedSetDocument<T>> _load;
    private readonly Action<NamedSetDocument<T>> _save;
    /// <summary>
    /// Yields the editor's present entries. An empty list blocks both saving and overwriting.
    /// </summary>
    private readonly Func<IReadOnlyList<T>> _current;
    // The bool means "replace what is there".
    private readonly Action<IReadOnlyList<T>, bool> _apply;
    /// <summary>
    /// Captions for the two apply items in each context menu: the first replaces the editor's
    /// entries, the second calls _apply with replace set to false.
    /// </summary>
    private readonly string _usual, _other;

    /// <summary>
    /// One button per stored set, wrapping onto extra rows. Render empties and refills it.
    /// </summary>
    private readonly FlowLayoutPanel _chips = new()
    {
        Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
        Padding = new Padding(0, 4, 0, 2),
    };
    /// <summary>
    /// The single message line that every success and failure writes to. It sits in the footer
    /// after the links.
    /// </summary>
    private readonly Label _status = new()
    {
        AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(12, 4, 0, 0),
    };

    /// <summary>
    /// Stores the delegates, builds the header, chip row and footer, then renders once so the strip
    /// shows the stored sets or the empty hint as soon as it exists.
    /// </summary>
    public CommonSetStrip(string noun, Func<NamedSetDocument<T>> load, Action<NamedSetDocument<T>> save,
        Func<IReadOnlyList<T>> current, Action<IReadOnlyList<T>, bool> apply,
        string usual, string other, bool defaults,
        Func<IEnumerable<NamedSet<T>>, string> export, Func<string, NamedSet<T>[]> import)
    {
        _noun = noun;
        _load = load;
        _save = save;
        _current = current;
        _apply = apply;
        _usual = usual;
        _other = other;
        _defaults = defaults;
        _export = export;
        _import = import;

        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(0, 0, 0, 8);

        var head = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        head.Controls.Add(new Label { Text = "常用" + noun, AutoSize = true, Font = new Font("Microsoft YaHei UI", 9, FontStyle.Bold) });
        // The hint mentions the default option only when defaults is on, matching the menu item
        // that Render adds.
        head.Controls.Add(new Label
        {
            Text = "存在本机，所有图纸通用；右键名字可改名、删除" + (defaults ? "、设为默认" : "") + "、调整顺序。",
            AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(8, 0, 0, 0),
        });

        var foot = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        foot.Controls.Add(Link("＋ 存当前" + noun, SaveCurrent));
        foot.Controls.Add(Link("导出（存成文件）", Export));
        foot.Controls.Add(Link("导入（打开文件）", Import));
        foot.Controls.Add(_status);

        // Top docking stacks in reverse add order: head ends up on top, the chips
        // below it, and foot at the bottom.
        Controls.Add(foot);
        Controls.Add(_chips);
        Controls.Add(head);
        Render();
    }

    /// <summary>
    /// Wraps an action as a link whose click handler ignores the event arguments.
    /// </summary>
    private static LinkLabel Link(string text, Action click)
    {
        var l = new LinkLabel { Text = text, AutoSize = true, Margin = new Padding(0, 2, 18, 0) };
        l.LinkClicked += (_, _) => click();
        return l;
    }

    /// <summary>
    /// On IO or access failure this returns an empty document so callers carry on, and the error
    /// stays on the status line. Other exceptions are not caught here.
    /// </summary>
    private NamedSetDocument<T> Load()
    {
        try { return _load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.Text = "读取失败：" + ex.Message;
            return CommonSets.Empty<T>();
        }
    }

    /// <summary>
    /// Returns true only when the save succeeded. Callers write their success message only then, so
    /// a failure message is never overwritten. Render runs only after a successful save, so the
    /// buttons never show an unsaved state.
    /// </summary>
    private bool Store(NamedSetDocument<T> doc)
    {
        try { _save(doc); Render(); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.Text = "保存失败：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Rebuilds every chip from a fresh Load, not from a kept list, so the buttons always match
    /// storage. Layout is suspended while the controls are swapped.
    /// </summary>
    private void Render()
    {
        _chips.SuspendLayout();
        var old = _chips.Controls.Cast<Control>().ToArray();
        _chips.Controls.Clear();
        foreach (var c in old)
        {
            c.ContextMenuStrip?.Dispose();
            c.Dispose();
        }
        var doc = Load();
        // Only a placeholder label is shown when nothing is stored, and the loop below adds
        // nothing.
        if (doc.Sets.Length == 0)
            _chips.Controls.Add(new Label
            {
                Text = "还没有。写好下面的内容后点“＋ 存当前" + _noun + "”。",
                AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 6, 0, 6),
            });

        foreach (var set in doc.Sets)
        {
            // A stored default name is ignored when defaults is off, so no marker appears then.
            bool isDefault = _defaults && doc.DefaultName == set.Name;
            var b = new Button
            {
                Text = isDefault ? set.Name + " · 默认" : set.Name,
                AutoSize = true, Margin = new Padding(0, 0, 8, 6), Padding = new Padding(8, 3, 8, 3),
            };
            // The handlers capture the name, not the set, so each one acts on whatever is stored
            // under that name when it is clicked.
            string name = set.Name;
            // A plain left click does the same as the first menu item: it replaces the editor's
            // entries.
            b.Click += (_, _) => Use(name, replace: true);
            var menu = new ContextMenuStrip();
            menu.Items.Add(_usual, null, (_, _) => Use(name, replace: true));
            menu.Items.Add(_other, null, (_, _) => Use(name, replace: false));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("改名…", null, (_, _) => RenameSet(name));
            menu.Items.Add("用当前内容覆盖", null, (_, _) => Overwrite(name));
            // isDefault is fixed when the menu is built. Choosing the item on the current default
            // passes null, which clears the default. Any other chip passes its own name.
            if (_defaults)
                menu.Items.Add(isDefault ? "取消默认" : "设为默认", null, (_, _) =>
                {
                    if (Store(CommonSets.SetDefault(Load(), isDefault ? null : name)))
                        _status.Text = isDefault ? "已取消默认。" : "“" + name + "”设为默认。";
                });
            // Steps of -1 and +1 go to CommonSets.Move. Moves write no status message, and a
            // failed save reports through Store.
            menu.Items.Add("前移", null, (_, _) => Store(CommonSets.Move(Load(), name, -1)));
            menu.Items.Add("后移", null, (_, _) => Store(CommonSets.Move(Load(), name, +1)));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("删除", null, (_, _) => Delete(name));
            b.ContextMenuStrip = menu;
            _chips.Controls.Add(b);
        }
        _chips.ResumeLayout();
    }

    /// <summary>
    /// If nothing is stored under the name any more, the chips are rebuilt so the stale button goes
    /// away, and nothing is applied.
    /// </summary>
    private void Use(string name, bool replace)
    {
        var doc = Load();
        var set = CommonSets.Find(doc, name);
        if (set is null) { Render(); return; }
        _apply(set.Items, replace);
        _status.Text = "已填入“" + name + "”。";
    }

    private void SaveCurrent()
    {
        var current = _current();
        // Checked before prompting, so the user is never asked to name an empty set.
        if (current.Count == 0) { _status.Text = "当前没有内容可存。"; return; }
        string? name = Ask("存当前" + _noun, "名字", "");
        if (name is null) return;
        var doc = Load();
        // A clash needs explicit confirmation. Declining leaves the stored document untouched.
        if (CommonSets.Has(doc, name))
        {
            if (MessageBox.Show(FindForm(), "已有“" + name + "”，用当前内容覆盖它吗？", "常用" + _noun,
                MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        }
        // Put serves both a new name and a confirmed overwrite.
        if (Store(CommonSets.Put(doc, name, current)))
            _status.Text = "已存为“" + name + "”。";
    }

    private void Overwrite(string name)
    {
        var current = _current();
        if (current.Count == 0) { _status.Text = "当前没有内容可存。"; return; }
        if (MessageBox.Show(FindForm(), "用当前内容覆盖“" + name + "”吗？", "常用" + _noun,
            MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // The document is loaded after the confirmation, so the write starts from what is stored
        // at that moment.
        if (Store(CommonSets.Put(Load(), name, current)))
            _status.Text = "“" + name + "”已更新。";
    }

    private void RenameSet(string name)
    {
        string? next = Ask("改名", "新名字", name);
        // Cancelling, or keeping the same name, returns without a message.
        if (next is null || next == name) return;
        var doc = Load();
        // A name that is already taken is refused with a status message instead of overwriting the
        // other set.
        if (CommonSets.Has(doc, next)) { _status.Text = "已有“" + next + "”，换个名字。"; return; }
        if (Store(CommonSets.Rename(doc, name, next)))
            _status.Text = "已改名。";
    }

    private void Delete(string name)
    {
        if (MessageBox.Show(FindForm(), $"删除常用{_noun}“{name}”？", "常用" + _noun,
            MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        if (Store(CommonSets.Remove(Load(), name)))
            _status.Text = "已删除。";
    }

    /// <summary>
    /// Turns on the default marker on chips and the set or clear default menu item.
    /// </summary>
    private readonly bool _defaults;

    // ---- export / import ---------------------------------------------------
    private readonly Func<IEnumerable<NamedSet<T>>, string> _export;
    private readonly Func<string, NamedSet<T>[]> _import;

    private void Export()
    {
        var doc = Load();
        // With nothing stored, no file dialog opens.
        if (doc.Sets.Length == 0) { _status.Text = "还没有可导出的。"; return; }
        using var dialog = new SaveFileDialog
        {
            Title = "导出常用" + _noun,
            Filter = "CSV 文件 (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true,
            FileName = "常用" + _noun + ".csv",
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        try
        {
            // The _export delegate turns the sets into text, and EncodeCsv turns that text into
            // the bytes written. The count reported is the number of stored sets.
            File.WriteAllBytes(dialog.FileName, CommonContent.EncodeCsv(_export(doc.Sets)));
            _status.Text = $"已导出 {doc.Sets.Length} 组。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _status.Text = "导出失败：" + ex.Message; }
    }

    private void Import()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "导入常用" + _noun,
            Filter = "CSV 文件 (*.csv)|*.csv",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        try
        {
            // The file is decoded and converted before the store is loaded, so an empty or failed
            // import never touches storage.
            var incoming = _import(CommonContent.DecodeCsv(File.ReadAllBytes(dialog.FileName)));
            if (incoming.Length == 0) { _status.Text = "文件里没有可导入的内容。"; return; }
            var doc = Load();
            bool overwrite = false;
            // The three-way prompt appears only on a name clash. Otherwise overwrite stays false.
            if (incoming.Any(s => CommonSets.Has(doc, s.Name)))
            {
                // Yes = overwrite, No = keep mine, Cancel = do nothing.
                var ask = MessageBox.Show(FindForm(),
                    "有同名的组。\n是：用文件里的覆盖\n否：跳过同名的", "导入常用" + _noun, MessageBoxButtons.YesNoCancel);
                if (ask == DialogResult.Cancel) return;
                overwrite = ask == DialogResult.Yes;
            }
            // Zero counts are left out of the message. With added 2, replaced 0 and skipped 1,
            // only the added and skipped parts appear.
            var (next, added, replaced, skipped) = CommonSets.Merge(doc, incoming, overwrite);
            if (Store(next))
                _status.Text = $"导入 {added} 组" + (replaced > 0 ? $"，覆盖 {replaced} 组" : "")
                    + (skipped > 0 ? $"，跳过 {skipped} 组" : "") + "。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or FormatException)
        { _status.Text = "导入失败：" + ex.Message; }
    }

    /// <summary>Ask for a name; null when the user declines.</summary>
    private string? Ask(string title, string caption, string initial)
    {
        // Passes the strip's font so the dialog matches the editor.
        return NamePrompt.Ask(FindForm(), title, caption, initial, Font);
    }
}

/// <summary>A modal one-line name box. Enter accepts, Esc declines.</summary>
internal static class NamePrompt
{
    /// <summary>
    /// Returns null when the dialog is closed any way other than OK. Input is capped at 30
    /// characters.
    /// </summary>
    internal static string? Ask(IWin32Window? owner, string title, string caption, string initial, Font font)
    {
        using var form = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12), Font = font, AutoScaleMode = AutoScaleMode.Font,
        };
        var box = new TextBox { Text = initial, Width = 260, MaxLength = 30 };
        var ok = new Button { Text = "确定", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, RowCount = 2 };
        layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        layout.Controls.Add(box, 1, 0); layout.SetColumnSpan(box, 2);
        layout.Controls.Add(ok, 1, 1); layout.Controls.Add(cancel, 2, 1);
        form.Controls.Add(layout);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Selecting the initial text on Shown lets typing replace it at once.
        form.Shown += (_, _) => { box.Focus(); box.SelectAll(); };

        // After a validation message the dialog opens again with the typed text kept, until the
        // name passes or the user cancels.
        while (form.ShowDialog(owner) == DialogResult.OK)
        {
            string? problem = CommonSets.NameProblem(box.Text);
            // NameProblem checks the untrimmed text, but the trimmed text is returned.
            if (problem is null) return box.Text.Trim();
            MessageBox.Show(form, problem, title);
        }
        return null;
    }
}
