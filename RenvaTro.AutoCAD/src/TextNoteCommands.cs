/*
 * Places a multi-line MText note at a picked top-left point, and lets a later double-click change
 * its content and height. Create first reads the frame scale under the point in a short read
 * transaction, then shows the modal dialog, then writes the entity in a second transaction. Edit
 * reverses the height conversion, so the dialog always shows printed millimetres. Mark tags each
 * note with extended data under MarkerApp, and Kind and IsNote read that tag back, so Edit only
 * acts on notes this code wrote. _lastHeight carries the last accepted height from one command to
 * the next within the session.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>MText 写在文字层，字高 = 打印mm × 图框比例；双击本工具写的文字可修改。</summary>
public static class TextNoteCommands
{
    /// <summary>
    /// Registered application name for the extended data; Mark, Kind and IsNote must all use this
    /// same name to recognise a note.
    /// </summary>
    internal const string MarkerApp = "RENVATRO_NOTE";

    private const string TextLayer = "6文字层";
    /// <summary>会话内沿用的字高（打印 mm）：一张图连写几十条注记时不必每回合翻菜单。</summary>
    private static double _lastHeight = TextNote.DefaultHeight;

    /// <summary>
    /// Both command names run the same Create path.
    /// </summary>
    [CommandMethod("WZ")]
    public static void Short() => Create();

    [CommandMethod("CADTEXT")]
    public static void Long() => Create();

    private static void Create()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) { return; }
        var ed = doc.Editor;
        // The gate runs before any prompt, so a failed check asks the user nothing.
        if (!NativeAccountGate.VerifyForCommand(ed)) { return; }
        try
        {
            var pointResult = ed.GetPoint(new PromptPointOptions("\n指定文字位置（左上角）: "));
            if (pointResult.Status != PromptStatus.OK) { return; }
            // GetPoint returns UCS coordinates; converting to world coordinates keeps the frame
            // lookup and the note's Location in the same system.
            var point = pointResult.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            var db = doc.Database;
            double scale;
            // The scale is read and its transaction closed before the modal dialog opens, so no
            // transaction is held open while the user types.
            using (var readTx = db.TransactionManager.StartTransaction())
            {
                scale = SheetFrames.Scale(db, readTx, new CadPoint(point.X, point.Y));
                readTx.Commit();
            }
            using var dialog = new NoteDialog("文字", "", _lastHeight);
            // Cancel or whitespace-only content writes nothing and leaves _lastHeight unchanged.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK || dialog.Content.Trim().Length == 0)
            {
                return;
            }
            _lastHeight = dialog.PaperHeight;
            using var tx = db.TransactionManager.StartTransaction();
            // If this check throws, the transaction is disposed without Commit and the catch block
            // reports the message.
            CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
            var layer = GbLayerExecutor.EnsureForDrawing(db, tx, TextLayer);
            var style = ExtendedDrawingExecutor.EnsureTextStyles(db, tx);
            var space = (BlockTableRecord)tx.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var note = new MText();
            note.SetDatabaseDefaults(db);
            note.LayerId = layer;
            note.ColorIndex = 256;   // Color.ByLayer
            note.TextStyleId = style;
            note.Location = new Point3d(point.X, point.Y, 0);
            note.Attachment = AttachmentPoint.TopLeft;
            note.Width = 0;   // 0 = 宽度不限
            note.TextHeight = TextNote.ModelHeight(dialog.PaperHeight, scale);
            note.Contents = TextNote.ToMText(dialog.Content);
            space.AppendEntity(note);
            tx.AddNewlyCreatedDBObject(note, true);
            // The note must already be added to the transaction before Mark runs; the "text" kind
            // is what IsNote later checks for.
            Mark(db, tx, note, "text");
            tx.Commit();
            ed.WriteMessage($"\n已写文字（字高 {TextNote.Format(dialog.PaperHeight)}，" +
                $"比例 {DrawingScale.Text(scale)}）；双击可修改。\n");
        }
        catch (System.Exception error)
        {
            ed.WriteMessage($"\n文字未写入：{error.Message}\n");
        }
    }

    /// <summary>文字输入框：多行内容 + 字高，Ctrl+Enter 确定；本会话内记住窗口尺寸。</summary>
    private sealed class NoteDialog : Form
    {
        /// <summary>
        /// Static, so the size from the last closed dialog is reused by both the create and edit
        /// dialogs for the rest of the session.
        /// </summary>
        private static Size? _remembered;
        private readonly TextBox _content;
        private readonly ComboBox _height;

        /// <summary>
        /// Normalises line endings and drops trailing blank lines; for example "a\r\nb\r\n\r\n"
        /// becomes "a\r\nb".
        /// </summary>
        public string Content => _content.Text.Replace("\r\n", "\n").TrimEnd('\n').Replace("\n", "\r\n");
        /// <summary>
        /// Set only by Accept, so it stays 0 unless the user confirms with a valid height.
        /// </summary>
        public double PaperHeight { get; private set; }

        public NoteDialog(string title, string content, double height)
        {
            _content = new TextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8),
            };
            _height = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 72, Anchor = AnchorStyles.Left };
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            SizeGripStyle = SizeGripStyle.Show;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Microsoft YaHei UI", 9f);
            Padding = new Padding(12);
            _content.Text = content;
            foreach (var option in TextNote.Heights) { _height.Items.Add(TextNote.Format(option)); }
            // Setting Text directly lets a height that is not in the preset list still show.
            _height.Text = TextNote.Format(height);
            var ok = new Button { Text = "确定", AutoSize = true, MinimumSize = new Size(76, 0), Anchor = AnchorStyles.Right };
            // Only Cancel carries a DialogResult; OK closes through Accept, so the height is
            // validated first.
            var cancel = new Button { Text = "取消", AutoSize = true, MinimumSize = new Size(76, 0), Anchor = AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            ok.Click += (_, _) => Accept();
            _content.KeyDown += (_, e) =>
            {
                // SuppressKeyPress stops Ctrl+Enter from also inserting a newline into the
                // multi-line box.
                if (e.Control && e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Accept(); }
            };

            // Row 0 holds the content box across all five columns; in row 1, the empty percent
            // column 2 pushes the two buttons to the right edge.
            var table = new TableLayoutPanel { ColumnCount = 5, RowCount = 2, Dock = DockStyle.Fill };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(_content, 0, 0);
            table.SetColumnSpan(_content, 5);
            table.Controls.Add(new Label { Text = "字高", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 6, 0) }, 0, 1);
            table.Controls.Add(_height, 1, 1);
            table.Controls.Add(ok, 3, 1);
            table.Controls.Add(cancel, 4, 1);
            Controls.Add(table);
            CancelButton = cancel;
            // 尺寸以一个汉字的宽度为单位，随字体缩放
            var cell = TextRenderer.MeasureText("宽", Font);
            var lineHeight = Font.Height + 2;
            var footer = Math.Max(ok.PreferredSize.Height, _height.PreferredHeight) + 8;
            // Size and MinimumSize are outer sizes, so the border and title-bar difference is
            // added to the client sizes computed below.
            var frame = Size - ClientSize;
            var minWidth = cell.Width * 14 + Padding.Horizontal;
            var minHeight = lineHeight * 2 + 8 + footer + Padding.Vertical; // 多行输入框至少两行可见
            MinimumSize = new Size(minWidth, minHeight) + frame;
            // Default is 26 glyph widths by four text lines; a size remembered from a previous
            // dialog takes precedence.
            Size = _remembered ?? new Size(
                cell.Width * 26 + Padding.Horizontal,
                lineHeight * 4 + 8 + footer + Padding.Vertical) + frame;
            // Recorded on every close, whether the user chose OK or Cancel.
            FormClosed += (_, _) => _remembered = Size;
            Shown += (_, _) =>
            {
                _content.Focus();
                // The caret goes to the end, so editing existing text starts after the last
                // character.
                _content.SelectionStart = _content.TextLength;
            };
        }

        private void Accept()
        {
            // An unreadable or rejected height keeps the dialog open and returns focus to the
            // height box.
            if (TextNote.ReadHeight(_height.Text) is not double height)
            {
                MessageBox.Show(this, "字高请填 1.8～20 之间的数。", Text);
                _height.Focus();
                return;
            }
            PaperHeight = height;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>只认本工具写下的 MText 记录。</summary>
    internal static bool IsNote(Transaction tx, ObjectId id)
    {
        // The type test runs before the cast to Entity, so other entity types return false without
        // throwing.
        return !id.IsNull
            && tx.GetObject(id, OpenMode.ForRead) is MText
            && Kind((Entity)tx.GetObject(id, OpenMode.ForRead)) == "text";
    }

    /// <summary>双击本工具写的文字时弹框修改内容与字高；字高按所在图框比例换算。</summary>
    internal static void Edit(Document document, ObjectId id)
    {
        var ed = document.Editor;
        var db = document.Database;
        try
        {
            string content;
            double height, scale;
            using (var readTx = db.TransactionManager.StartTransaction())
            {
                // Ids that are not this tool's notes return silently.
                if (!IsNote(readTx, id)) { return; }
                var source = (MText)readTx.GetObject(id, OpenMode.ForRead);
                scale = SheetFrames.Scale(db, readTx, new CadPoint(source.Location.X, source.Location.Y));
                content = TextNote.FromMText(source.Contents);
                // The stored model height is converted back using the scale of the frame the note
                // sits in now, and the same scale is used when writing it back.
                height = TextNote.PaperHeight(source.TextHeight, scale);
                readTx.Commit();
            }

            using var dialog = new NoteDialog("修改文字", content, height);
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK) { return; }
            if (dialog.Content.Trim().Length == 0)
            {
                ed.WriteMessage("\n内容为空，未修改（要删除请用 ERASE）。\n");
                return;
            }
            // Unchanged content and height (within 1e-9) write nothing.
            if (dialog.Content == content && Math.Abs(dialog.PaperHeight - height) < 1e-9)
            {
                return;
            }
            // The gate is only checked once there is a real change to write.
            if (!NativeAccountGate.VerifyForCommand(ed)) { return; }
            // Edit takes the document lock itself, because it is not entered through a registered
            // command.
            using var writeLock = document.LockDocument();
            using var tx = db.TransactionManager.StartTransaction();
            var entity = (MText)tx.GetObject(id, OpenMode.ForWrite);
            entity.Contents = TextNote.ToMText(dialog.Content);
            entity.TextHeight = TextNote.ModelHeight(dialog.PaperHeight, scale);
            tx.Commit();
            // A confirmed edit also becomes the default height for the next note.
            _lastHeight = dialog.PaperHeight;
            ed.WriteMessage($"\n文字已修改（字高 {TextNote.Format(dialog.PaperHeight)}）。\n");
        }
        catch (System.Exception error)
        {
            ed.WriteMessage($"\n文字修改失败，未提交：{error.Message}\n");
        }
    }

    internal static void Mark(Database db, Transaction tx, Entity entity, string kind)
    {
        // An application name must be in the RegApp table before XData can use it, so it is added
        // on first use.
        var apps = (RegAppTable)tx.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (!apps.Has(MarkerApp))
        {
            apps.UpgradeOpen();
            var record = new RegAppTableRecord { Name = MarkerApp };
            apps.Add(record);
            tx.AddNewlyCreatedDBObject(record, true);
        }
        using var marker = new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, MarkerApp),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, kind));
        // Replaces this application's extended data on the entity with the two values: the name
        // and the kind.
        entity.XData = marker;
    }

    /// <summary>取记录种类；非本工具的实体回 null。</summary>
    internal static string? Kind(Entity entity)
    {
        using var data = entity.GetXDataForApplication(MarkerApp);
        // Element 0 is the application name and element 1 is the kind; shorter or non-string data
        // gives null.
        return data?.AsArray() is { Length: >= 2 } values && values[1].Value is string kind ? kind : null;
    }
}
