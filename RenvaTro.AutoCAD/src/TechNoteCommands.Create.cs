/*
 * The placing half of TechNoteCommands and the TechDialog layout. Create (TJ / CADTECH) turns to
 * Edit when the current space already holds a technical-requirement note, so a drawing keeps one
 * numbered list. Otherwise it anchors the new note above the first drafted title block, clear of
 * any BOM table, or at a picked top-left point when there is no such frame; the scale comes from
 * that frame. The dialog runs with no transaction open, and the note is written and marked in one
 * transaction afterwards. The TechDialog constructor lays out the searchable favourites tree, the
 * numbered text box with the common-set strip and symbol buttons over it, and the height, save,
 * delete, OK and cancel controls.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

public static partial class TechNoteCommands
{
    private static void Create()
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        Editor editor = document.Editor;
        // The gate runs before any prompt, so a failed check asks the user nothing.
        if (!NativeAccountGate.VerifyForCommand(editor)) return;
        Database db = document.Database;
        try
        {
            ObjectId existing;
            (Point3d Position, double Scale)? above;
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                existing = Notes(db, tx).FirstOrDefault();
                above = existing.IsNull ? AboveTitle(db, tx) : null;
                tx.Commit();
            }
            // 图上已有技术要求就改那一段，不另起第二段。
            if (!existing.IsNull) { Edit(document, existing); return; }

            Point3d position;
            double scale;
            AttachmentPoint attachment;
            if (above is { } anchor)
            {
                // The anchor is the lower-left corner of the note, just above the title block.
                (position, scale, attachment) = (anchor.Position, anchor.Scale, AttachmentPoint.BottomLeft);
            }
            else
            {
                var picked = editor.GetPoint(new PromptPointOptions("\n指定技术要求位置（左上角）: "));
                if (picked.Status != PromptStatus.OK) return;
                position = picked.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                using (Transaction tx = db.TransactionManager.StartTransaction())
                {
                    scale = SheetFrames.Scale(db, tx, new CadPoint(position.X, position.Y));
                    tx.Commit();
                }
                attachment = AttachmentPoint.TopLeft;
            }

            using var dialog = new TechDialog("技术要求", Array.Empty<string>(), _lastHeight);
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK) return;
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
                var layer = GbLayerExecutor.EnsureForDrawing(db, tx, TextLayer);
                var style = ExtendedDrawingExecutor.EnsureTextStyles(db, tx);
                var space = (BlockTableRecord)tx.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var note = new MText();
                note.SetDatabaseDefaults(db);
                note.LayerId = layer;
                note.ColorIndex = 256;
                note.TextStyleId = style;
                note.Location = new Point3d(position.X, position.Y, 0);
                note.Attachment = attachment;
                note.Width = 0;
                note.TextHeight = TextNote.ModelHeight(dialog.PaperHeight, scale);
                note.Contents = TechNote.ToMText(dialog.Items, dialog.PaperHeight);
                space.AppendEntity(note);
                tx.AddNewlyCreatedDBObject(note, true);
                TextNoteCommands.Mark(db, tx, note, Kind);
                tx.Commit();
            }
            _lastHeight = dialog.PaperHeight;
            editor.WriteMessage($"\n技术要求已写入（{dialog.Items.Count} 条，比例 {DrawingScale.Text(scale)}）；双击可修改。\n");
        }
        catch (System.Exception ex) { editor.WriteMessage("\n技术要求未写入：" + ex.Message + "\n"); }
    }

    private sealed partial class TechDialog
    {
        public TechDialog(string title, IReadOnlyList<string> items, double height)
        {
            Text = title;
            Font = new Font("Microsoft YaHei UI", 9f);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Padding = new Padding(10);
            Size = _remembered ?? new Size(820, 560);
            MinimumSize = new Size(560, 360);

            _search = new TextBox { Dock = DockStyle.Top, PlaceholderText = "搜索常用条目" };
            _tree = new TreeView { Dock = DockStyle.Fill, ShowNodeToolTips = true, HideSelection = false };
            _content = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
                Text = TechNote.Numbered(items),
            };
            _height = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 72 };
            foreach (var option in TextNote.Heights) _height.Items.Add(TextNote.Format(option));
            _height.Text = TextNote.Format(height);
            _status = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(12, 10, 0, 0), Text = $"共 {items.Count} 条" };

            // Left: search box over the tree of favourites and built-in groups; click adds an item.
            var remove = MakeButton("从我的常用删除");
            remove.Dock = DockStyle.Bottom;
            var left = new Panel { Dock = DockStyle.Left, Width = 300, Padding = new Padding(0, 0, 10, 0) };
            left.Controls.Add(_tree);
            left.Controls.Add(_search);
            left.Controls.Add(remove);

            // Right: symbol buttons over the numbered text, and the footer row.
            var symbols = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            foreach (var symbol in new[] { "Ø", "±", "°", "×", "≤", "≥" })
            {
                var button = MakeButton(symbol);
                button.Click += new SymbolInserter { symbol = symbol, dialog = this }.Insert;
                symbols.Controls.Add(button);
            }
            var save = MakeButton("存为常用");
            var ok = MakeButton("确定");
            var cancel = MakeButton("取消");
            cancel.DialogResult = DialogResult.Cancel;
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            footer.Controls.Add(new Label { Text = "字高", AutoSize = true, Margin = new Padding(0, 10, 4, 0) });
            footer.Controls.AddRange([_height, save, ok, cancel, _status]);
            CancelButton = cancel;

            // Docking fills in reverse add order: the text box takes what the others leave.
            Controls.Add(_content);
            Controls.Add(symbols);
            // Named groups of items over the symbols: a click replaces the list, the menu can append.
            Controls.Add(new CommonSetStrip<string>("技术要求", CommonContent.LoadTechSets, CommonContent.Save,
                CurrentItems, SetItems, "替换当前技术要求", "接在后面", false, CommonSets.ExportTech, CommonSets.ImportTech));
            Controls.Add(footer);
            Controls.Add(left);

            _search.TextChanged += SearchChanged;
            _tree.NodeMouseClick += TreeNodeClicked;
            _tree.KeyDown += TreeKeyDown;
            _content.KeyDown += ContentKeyDown;
            save.Click += SaveClicked;
            remove.Click += RemoveClicked;
            ok.Click += OkClicked;
            FormClosed += DialogClosed;
            Shown += DialogShown;
            Fill("");
        }
    }
}
