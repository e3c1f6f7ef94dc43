/*
 * Drives the two strips that hold reusable parts-list content: single saved parts shown as chips,
 * and named sets of whole table rows. Every change to a stored document goes through a Save step
 * that writes the new document first and only then adopts it and rebuilds the chips, so a failed
 * write leaves the strip as it was. Adding rows only edits the grid's bound row collection, and
 * the status text says the DWG is not yet changed. CSV export and import pass through
 * CommonContent's byte encoding, and file errors are reported in the status line rather than
 * thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenvaTro.Domain;

namespace RenvaTro.Desktop;

public partial class MainWindow : Window
{
    // MARK: Common content table (常用明细表)

    private sealed partial class CommonPartsStrip
    {
        /// <summary>
        /// An empty list stops before the dialog opens. Only IO and access failures are caught, and
        /// they leave the failure message in the status line instead of a count.
        /// </summary>
        internal void ExportCsv()
        {
            if (Document.Parts.Length == 0) { Status.Text = "还没有常用零件可导出。"; return; }
            var save = new SaveFileDialog
            {
                Title = "导出常用零件",
                Filter = "CSV 文件 (*.csv)|*.csv",
                DefaultExt = ".csv",
                AddExtension = true,
                FileName = "常用零件.csv"
            };
            // ShowDialog returns false or null when the user cancels, so anything but true ends
            // quietly.
            if (save.ShowDialog(Owner) != true) return;
            try
            {
                File.WriteAllBytes(save.FileName,
                    CommonContent.EncodeCsv(CommonContent.ExportBom(
                        Document.Parts.Select(p => (p, ""))
                    )));
                Status.Text = $"已导出 {Document.Parts.Length} 个常用零件。";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Status.Text = "导出失败：" + ex.Message; }
        }

        /// <summary>
        /// The menu is opened from code rather than by a right-click, so the button is set as its
        /// placement target first.
        /// </summary>
        internal void OpenMoreMenu(object sender, RoutedEventArgs e)
        {
            MoreMenu.PlacementTarget = More;
            MoreMenu.IsOpen = true;
        }
    }

    /// <summary>One saved part on the 常用零件 strip.</summary>
    private sealed class CommonPartChip
    {
        public BomPartPreset part;
        /// <summary>
        /// Position of this part in the strip's document; the move and remove calls pass it, so it
        /// must match the document the chip was built from.
        /// </summary>
        public int index;
        public CommonPartsStrip strip;

        /// <summary>
        /// Commits the cell edit and then the row edit, so a half-typed value reaches the row
        /// collection before the existing sequence numbers are read; CommonContent.Row receives
        /// those numbers to derive the new row's number.
        /// </summary>
        internal void AddRow(object sender, RoutedEventArgs e)
        {
            strip.Grid.CommitEdit(DataGridEditingUnit.Cell, true);
            strip.Grid.CommitEdit(DataGridEditingUnit.Row, true);
            var row = new BomEditRow(CommonContent.Row(part, strip.Rows.Select(r => r.Sequence)), null, "");
            strip.Rows.Add(row);
            strip.Grid.SelectedItem = row;
            strip.Grid.ScrollIntoView(row);
            strip.Status.Text = $"已加第 {row.Sequence} 行「{CommonContent.Caption(part)}」；DWG 尚未修改。";
        }

        /// <summary>
        /// -1 and +1 are offsets applied to the chip's index; each move goes through Save, which
        /// persists and then redraws the chips.
        /// </summary>
        internal void MoveLeft() => strip.Save(CommonContent.MovePart(strip.Document, index, -1));

        internal void MoveRight() => strip.Save(CommonContent.MovePart(strip.Document, index, 1));

        internal void Remove() => strip.Save(CommonContent.RemovePart(strip.Document, index));
    }

    /// <summary>
    /// Named sets of table rows: save the table as a named set, or put the
    /// picked one back onto the table. Same-named sets are replaced only after
    /// confirming; the DWG is written only when the table is saved.
    /// </summary>
    private sealed class CommonSetsStrip
    {
        /// <summary>
        /// The last document that was written successfully; only Save replaces it.
        /// </summary>
        public NamedSetDocument<BomPartPreset> doc;
        public TextBlock status;
        public DataGrid grid;
        public ObservableCollection<BomEditRow> rows;
        public Window owner;
        public WrapPanel chips;
        public StripColors c;
        public ContextMenu moreMenu;
        public Button more;

        /// <summary>
        /// Persists before assigning, so when the write throws, doc and the chips still show the
        /// previous sets and only the status line changes.
        /// </summary>
        internal void Save(NamedSetDocument<BomPartPreset> next)
        {
            try { CommonContent.Save(next); doc = next; Show(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { status.Text = "常用明细表保存失败：" + ex.Message; }
        }

        /// <summary>
        /// Commits pending edits, converts each row to a stored part and drops parts that
        /// CommonContent reports as empty, so blank rows never enter a set.
        /// </summary>
        internal BomPartPreset[] Current()
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            return rows.Select(r => CommonContent.Part(new BomRowDraft(r.Sequence, r.Code, r.Name,
                    r.Quantity, r.Material, r.UnitWeight, null, r.Remark)))
                .Where(p => !CommonContent.IsEmpty(p)).ToArray();
        }

        /// <summary>
        /// The replace question is asked only when the table already has rows; declining returns
        /// before anything is cleared.
        /// </summary>
        internal void Apply(NamedSet<BomPartPreset> set, bool replace)
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            if (replace && rows.Count > 0 && MessageBox.Show(owner,
                    $"替换会删掉表里现有的 {rows.Count} 行（保存后图上对应的序号也一起删），继续吗？",
                    "常用明细表", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            if (replace) rows.Clear();
            BomEditRow? last = null;
            foreach (var p in set.Items)
            {
                // rows.Select is evaluated again on each call, so every new row sees the sequence
                // numbers of the rows added before it in this loop.
                last = new(CommonContent.Row(p, rows.Select(r => r.Sequence)), null, "");
                rows.Add(last);
            }
            // last stays null for a set with no items, and then nothing is selected.
            if (last is not null) { grid.SelectedItem = last; grid.ScrollIntoView(last); }
            status.Text = $"已{(replace ? "换成" : "加入")}「{set.Name}」{set.Items.Length} 行；"
                + "DWG 尚未修改，点保存才写入。";
        }

        internal void Show()
        {
            chips.Children.Clear();
            if (doc.Sets.Length == 0) chips.Children.Add(new TextBlock
            { Text = "还没有。表里填好后点「＋ 存当前明细表」。", Foreground = c.Muted, Margin = new Thickness(0, 0, 0, 6) });
            foreach (var set in doc.Sets)
            {
                // Only the name is captured: each handler looks the set up again in the current
                // doc when clicked, and does nothing if it is gone.
                var name = set.Name;
                // The tooltip lists at most 12 captions; a 15-row set shows 12 lines followed by
                // an ellipsis line.
                var chip = Chip(c, name, $"{set.Items.Length} 行",
                    string.Join("\n", set.Items.Take(12).Select(CommonContent.Caption))
                    + (set.Items.Length > 12 ? "\n……" : ""));
                chip.Click += (_, _) =>
                {
                    if (CommonSets.Find(doc, name) is { } found) Apply(found, false);
                };
                var menu = new ContextMenu();
                menu.Items.Add(Item("接在表末", () =>
                { if (CommonSets.Find(doc, name) is { } found) Apply(found, false); }));
                menu.Items.Add(Item("替换当前明细表", () =>
                { if (CommonSets.Find(doc, name) is { } found) Apply(found, true); }));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("改名…", () =>
                {
                    var next = AskText(owner, "改名", name);
                    // A null answer or an unchanged name ends without saving, and a name already
                    // used by another set is refused.
                    if (next is null || next == name) return;
                    if (CommonSets.Has(doc, next)) { status.Text = "已有「" + next + "」，换个名字。"; return; }
                    Save(CommonSets.Rename(doc, name, next));
                }));
                menu.Items.Add(Item("用当前表覆盖", () =>
                {
                    var cur = Current();
                    if (cur.Length == 0) { status.Text = "表里没有内容可存。"; return; }
                    if (MessageBox.Show(owner, "用当前表覆盖「" + name + "」吗？", "常用明细表",
                            MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        var updated = CommonSets.Put(doc, name, cur);
                        Save(updated);
                        if (Equals(doc, updated)) status.Text = "「" + name + "」已更新。";
                    }
                }));
                menu.Items.Add(Item("左移", () => Save(CommonSets.Move(doc, name, -1))));
                menu.Items.Add(Item("右移", () => Save(CommonSets.Move(doc, name, 1))));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("删除", () =>
                { if (MessageBox.Show(owner, "删除常用明细表「" + name + "」？", "常用明细表",
                        MessageBoxButton.YesNo) == MessageBoxResult.Yes) Save(CommonSets.Remove(doc, name)); }));
                chip.ContextMenu = menu;
                chips.Children.Add(chip);
            }
        }

        /// <summary>
        /// The name is checked by NameProblem before any save, a clash with an existing set asks
        /// before overwriting, and the stored rows come from Current.
        /// </summary>
        internal void SaveCurrent(object sender, RoutedEventArgs e)
        {
            var cur = Current();
            if (cur.Length == 0) { status.Text = "表里没有内容可存。"; return; }
            var name = AskText(owner, "存为常用明细表", ""); if (name is null) return;
            var problem = CommonSets.NameProblem(name);
            if (problem is not null) { status.Text = problem; return; }
            if (CommonSets.Has(doc, name) && MessageBox.Show(owner, "已有「" + name + "」，用当前表覆盖它吗？",
                    "常用明细表", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            var updated = CommonSets.Put(doc, name, cur);
            Save(updated);
            if (!Equals(doc, updated)) return;
            status.Text = $"已存为「{name}」（{cur.Length} 行，不含序号）。";
        }

        internal void ExportCsv()
        {
            if (doc.Sets.Length == 0) { status.Text = "还没有常用明细表可导出。"; return; }
            var save = new SaveFileDialog { Title = "导出常用明细表", Filter = "CSV 文件 (*.csv)|*.csv",
                DefaultExt = ".csv", AddExtension = true, FileName = "常用明细表.csv" };
            if (save.ShowDialog(owner) != true) return;
            try { File.WriteAllBytes(save.FileName, CommonContent.EncodeCsv(CommonSets.ExportBom(doc.Sets))); status.Text = $"已导出 {doc.Sets.Length} 组。"; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { status.Text = "导出失败：" + ex.Message; }
        }

        /// <summary>
        /// Decoding, parsing and the save all sit in one try, so a malformed file throws before
        /// Save and the stored sets stay unchanged.
        /// </summary>
        internal void ImportCsv()
        {
            var open = new OpenFileDialog { Title = "导入常用明细表", Filter = "CSV 文件 (*.csv)|*.csv",
                CheckFileExists = true };
            if (open.ShowDialog(owner) != true) return;
            try
            {
                var imported = CommonSets.ImportBom(CommonContent.DecodeCsv(File.ReadAllBytes(open.FileName)));
                if (imported.Length == 0) { status.Text = "文件里没有可导入的内容。"; return; }
                var replace = false;
                // The Yes/No/Cancel question appears only when an imported name already exists:
                // Yes overwrites, No skips those sets and Cancel aborts; with no clash, replace
                // stays false.
                if (imported.Any(s => CommonSets.Has(doc, s.Name)))
                {
                    var answer = MessageBox.Show(owner, "有同名的组。\n是：用文件里的覆盖\n否：跳过同名的",
                        "导入常用明细表", MessageBoxButton.YesNoCancel);
                    if (answer == MessageBoxResult.Cancel) return;
                    replace = answer == MessageBoxResult.Yes;
                }
                var (next, added, replaced, skipped) = CommonSets.Merge(doc, imported, replace);
                Save(next);
                if (!Equals(doc, next)) return;
                // Merge supplies the counts, and the overwritten and skipped clauses appear only
                // when above zero, so 3 added and 0 replaced reads as one clause.
                status.Text = $"导入 {added} 组"
                    + (replaced > 0 ? $"，覆盖 {replaced} 组" : "")
                    + (skipped > 0 ? $"，跳过 {skipped} 组" : "") + "。";
            }
            catch (Exception ex) when (ex is ArgumentException or IOException
                or UnauthorizedAccessException or FormatException)
            { status.Text = "导入失败，原有内容未改动：" + ex.Message; }
        }

        internal void OpenMoreMenu(object sender, RoutedEventArgs e)
        {
            moreMenu.PlacementTarget = more;
            moreMenu.IsOpen = true;
        }
    }
}
