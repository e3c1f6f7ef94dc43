/*
 * Provides commands and a dialog that place and rewrite numbered technical-requirement notes as
 * MText in the current space. A note counts as one either by its kind mark or by its contents, so
 * notes from older drawings that were never marked are still found. Placement comes from the first
 * drafted title frame, raised above any BOM table. Editing reads the note in one transaction,
 * shows the modal dialog with no transaction open, and then writes in a second transaction under a
 * document lock. The dialog edits the items as numbered text and keeps favourites in saved user
 * content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>
/// 技术要求。
/// 可选清单；来自旧文件里已有的带编号那段。
/// 默认钉在标题栏正上方，纸面 5 mm 留白；画了图框时额外对 BomObstacles。
/// </summary>
public static partial class TechNoteCommands
{
    private const string TextLayer = "6文字层";
    private const string Kind = "tech";

    /// <summary>
    /// Both command names run the same Create path.
    /// </summary>
    [CommandMethod("TJ", CommandFlags.Modal)]
    public static void Short() => Create();

    [CommandMethod("CADTECH", CommandFlags.Modal)]
    public static void Long() => Create();

    /// <summary>
    /// The null check runs first, so GetObject is never called on a null id. Non-MText entities are
    /// never notes.
    /// </summary>
    internal static bool IsTech(Transaction tx, ObjectId id) =>
        !id.IsNull
        && tx.GetObject(id, OpenMode.ForRead) is MText text
        && (TextNoteCommands.Kind(text) == Kind || RenvaTro.Domain.TechNote.IsNote(text.Contents));

    private static List<ObjectId> Notes(Database db, Transaction tx)
    {
        var space = (BlockTableRecord)tx.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
        var found = new List<ObjectId>();
        // Erased entries are skipped before anything is opened.
        foreach (ObjectId id in space)
            if (!id.IsErased && IsTech(tx, id)) found.Add(id);
        return found;
    }

    // 标题栏上沿向上 5 mm（纸面），经比例换到模型空间；画了图框时把明细表当障碍
    private static (Point3d Position, double Scale)? AboveTitle(Database db, Transaction tx)
    {
        // Only the first frame with DraftTitle set is used. With none, there is no anchor and the
        // result is null.
        var frame = SheetFrames.WithIds(db, tx).Select(s => s.Frame).FirstOrDefault(f => f.DraftTitle);
        if (frame is null) return null;
        CompositeLayout.Area composite = CompositeLayout.For(frame);
        if (composite.Avoid.Length == 0) return null;   // 自绘一律有 Avoid；防御性回退
        // Avoid[0] is taken as the title block box.
        LayoutBox title = composite.Avoid[0];

        double top = title.Top;
        // Any BOM table whose top is higher lifts the anchor. Notes therefore clear both the title
        // block and the parts list.
        foreach (var handle in BomTableExecutor.TableHandles(db, tx))
        {
            try
            {
                // Handles are stored as hex strings, so "1A" parses to 26.
                ObjectId bom = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                if (tx.GetObject(bom, OpenMode.ForRead) is Entity entity)
                    top = Math.Max(top, entity.GeometricExtents.MaxPoint.Y);
            }
            catch (System.Exception) { /* 明细表句柄失效就按标题栏算 */ }
        }

        // The 5 mm gap is on paper, so it is scaled into model units. At scale 2 it becomes 10
        // units above the top.
        double paperGap = 5.0 * frame.Scale;
        return (new Point3d(title.Left, top + paperGap, 0), frame.Scale);
    }

    private const double DefaultHeight = 3.5;
    /// <summary>
    /// This is the paper-space height used last in this session. It changes only after an edit has
    /// committed.
    /// </summary>
    private static double _lastHeight = DefaultHeight;

    // 改已经放好的技术要求：位置不动，按对话框里的清单和字高重写内容。
    internal static void Edit(Document document, ObjectId id)
    {
        Editor editor = document.Editor;
        Database db = document.Database;
        try
        {
            (string[] items, double paperHeight) current;
            double scale;
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                // An id that is not a tech note returns quietly. The read transaction is then
                // disposed without changes.
                if (!IsTech(tx, id)) return;
                var existing = (MText)tx.GetObject(id, OpenMode.ForRead);
                // The scale is taken at the note's insertion point and reused for the write. The
                // note keeps its position.
                scale = SheetFrames.Scale(db, tx, new CadPoint(existing.Location.X, existing.Location.Y));
                current = (TechNote.FromMText(existing.Contents),
                           TextNote.PaperHeight(existing.TextHeight, scale));
                tx.Commit();
            }

            using var dialog = new TechDialog("修改技术要求", current.items, current.paperHeight);
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK) return;
            // An unchanged item list and height skip the account check and the write entirely.
            if (dialog.Items.SequenceEqual(current.items) && Math.Abs(dialog.PaperHeight - current.paperHeight) < 1e-9) return;
            if (!NativeAccountGate.VerifyForCommand(editor)) return;

            // Writing needs the document lock because the dialog ran outside any command
            // transaction.
            using (document.LockDocument())
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                var note = (MText)tx.GetObject(id, OpenMode.ForWrite);
                // The paper height is converted back to model height with the same scale it was
                // read with.
                note.TextHeight = TextNote.ModelHeight(dialog.PaperHeight, scale);
                note.Contents = TechNote.ToMText(dialog.Items, dialog.PaperHeight);
                // The kind mark is written even on notes that were recognised only by content, so
                // later lookups find them by mark.
                TextNoteCommands.Mark(db, tx, note, Kind);
                tx.Commit();
                _lastHeight = dialog.PaperHeight;
                editor.WriteMessage($"\n技术要求已修改（{dialog.Items.Count} 条）。\n");
            }
        }
        catch (System.Exception ex) { editor.WriteMessage("\n技术要求修改失败，未提交：" + ex.Message + "\n"); }
    }

    /// <summary>
    /// 技术要求对话框：
    /// 常用条目从一棵可搜索的树里点选，选中就加一条；内容在文本框里改，有问题当场提示。
    /// </summary>
    private sealed partial class TechDialog : Form
    {
        /// <summary>
        /// Static, so every dialog in this process shares the last normal-state size.
        /// </summary>
        private static Size? _remembered;   // 同一次开软件里再输可沿用上次尺寸

        private readonly TextBox _search, _content;
        private readonly TreeView _tree;
        private readonly ComboBox _height;
        private readonly Label _status;

        public IReadOnlyList<string> Items { get; private set; } = Array.Empty<string>();
        public double PaperHeight { get; private set; }

        /// <summary>
        /// The tree is rebuilt on every call and favourites are reloaded each time, so saves and
        /// deletions show at once.
        /// </summary>
        private void Fill(string filter)
        {
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            var builtIn = CommonContent.LoadTechItems();
            var groups = new List<(string Name, string[] Items)>();
            if (builtIn.Items.Length > 0) groups.Add(("我的常用", builtIn.Items));
            groups.AddRange(TechNote.BuiltIn);
            foreach ((string name, string[] items) in groups)
            {
                // Matching is a case-insensitive substring test. An empty filter keeps every item.
                string[] shown = items.Where(i => filter.Length == 0
                                                  || i.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (shown.Length == 0) continue;
                TreeNode node = _tree.Nodes.Add(name);
                foreach (string item in shown)
                    node.Nodes.Add(new TreeNode(item) { Tag = item, ToolTipText = item, Name = name });
                // While filtering every group with matches opens. Otherwise only favourites and
                // two built-in groups open.
                if (filter.Length > 0 || name == "我的常用" || name == "通用" || name == "公差")
                    node.Expand();
            }
            _tree.EndUpdate();
        }

        private void Add(string item)
        {
            // The text box is re-parsed, so hand edits count. The duplicate test is an exact
            // string match.
            var already = TechNote.Items(_content.Text).ToList();
            if (already.Contains(item))
            {
                _status.Text = "这一条已经有了。";
                return;
            }
            already.Add(item);
            // The whole list is renumbered, so numbering stays continuous after hand edits.
            _content.Text = TechNote.Numbered(already);
            _content.SelectionStart = _content.TextLength;
            _content.ScrollToCaret();
            _status.Text = $"共 {already.Count} 条";
        }

        private void SaveCurrent()
        {
            // A selection takes priority. Otherwise the line under the caret is used, and a caret
            // past the last line gives an empty string.
            string line = _content.SelectionLength > 0
                ? _content.SelectedText
                : _content.Lines.ElementAtOrDefault(_content.GetLineFromCharIndex(_content.SelectionStart)) ?? "";
            // The same parser as the content is used, so the first item found is what gets saved.
            string? saved = TechNote.Items(line).FirstOrDefault();
            if (saved is null) { _status.Text = "先把光标放在要保存的那一行。"; return; }
            // Favourites are reloaded from storage before appending, rather than taken from the
            // tree.
            TechItemDocument current = CommonContent.LoadTechItems();
            if (current.Items.Contains(saved)) { _status.Text = "我的常用里已经有这一条。"; return; }
            try
            {
                CommonContent.Save(current with { Items = [.. current.Items, saved] });
            }
            catch (System.Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _status.Text = "保存失败：" + ex.Message;
                return;
            }
            Fill(_search.Text.Trim());
            _status.Text = "已存为常用。";
        }

        private void RemoveSelected()
        {
            // Items from built-in groups are refused. Only leaves under favourites can be deleted.
            if (_tree.SelectedNode?.Tag is not string item || _tree.SelectedNode.Name != "我的常用")
            {
                _status.Text = "先在“我的常用”里选中要删除的一条。";
                return;
            }
            TechItemDocument current = CommonContent.LoadTechItems();
            // Every stored entry equal to the item is removed.
            try { CommonContent.Save(current with { Items = current.Items.Where(i => i != item).ToArray() }); }
            catch (System.Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { _status.Text = "删除失败：" + ex.Message; return; }
            Fill(_search.Text.Trim());
            _status.Text = "已从我的常用删除。";
        }

        private void Accept()
        {
            // Items and PaperHeight are assigned only after both checks pass. The caller reads
            // them only on OK.
            if (TextNote.ReadHeight(_height.Text) is not { } height)
            { MessageBox.Show(this, "字高请填 1.8～20 之间的数。", Text); _height.Focus(); return; }
            string[] items = TechNote.Items(_content.Text);
            string? problem = TechNote.Problem(items);
            if (problem is not null) { MessageBox.Show(this, problem, Text); return; }
            Items = items;
            PaperHeight = height;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void SearchChanged(object sender, EventArgs e) => Fill(_search.Text.Trim());
        private void TreeNodeClicked(object sender, TreeNodeMouseClickEventArgs e) { if (e.Node.Tag is string item) Add(item); }
        private void TreeKeyDown(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter && _tree.SelectedNode?.Tag is string item) { e.SuppressKeyPress = true; Add(item); } }
        internal static Button MakeButton(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(0, 6, 6, 0) };
        internal sealed class SymbolInserter { public string symbol; public TechDialog dialog;
            internal void Insert(object sender, EventArgs e)
            { int at = dialog._content.SelectionStart; dialog._content.SelectedText = symbol; dialog._content.Focus(); dialog._content.SelectionStart = at + symbol.Length; }
        }
        private void SaveClicked(object sender, EventArgs e) => SaveCurrent();
        private void RemoveClicked(object sender, EventArgs e) => RemoveSelected();
        private void OkClicked(object sender, EventArgs e) => Accept();

        private IReadOnlyList<string> CurrentItems() => TechNote.Items(_content.Text);
        private void SetItems(IReadOnlyList<string> chosen, bool replace)
        {
            // Replace takes the chosen list as is. Otherwise chosen items already present are
            // dropped and the existing order is kept.
            var all = replace ? chosen.ToList() : TechNote.Items(_content.Text).Concat(chosen.Where(i => !TechNote.Items(_content.Text).Contains(i))).ToList();
            _content.Text = TechNote.Numbered(all);
            _content.SelectionStart = _content.TextLength;
            _status.Text = $"共 {all.Count} 条";
        }

        /// <summary>
        /// Ctrl+Enter accepts. Suppressing the key press stops a newline from being typed first.
        /// </summary>
        private void ContentKeyDown(object sender, KeyEventArgs e) { if (e.Control && e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Accept(); } }
        // 窗口是临时的：记住上次大小
        private void DialogClosed(object sender, FormClosedEventArgs e) => _remembered = WindowState == FormWindowState.Normal ? Size : _remembered;
        private void DialogShown(object sender, EventArgs e) { _content.Focus(); _content.SelectionStart = _content.TextLength; }
    }
}
