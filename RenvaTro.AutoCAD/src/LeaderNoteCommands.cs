/*
 * Places a leader note (CADLEADER): a multileader whose text has one line above the landing and an
 * optional line below it, with an arrow, dot or no end. Create asks for the end point and the text
 * point with a rubber band, reads the frame scale under the text point, shows the modal dialog with
 * no transaction open and then writes the multileader in one transaction on 6文字层, marked with
 * the "leader" kind. A later double-click reaches Edit, which refills the dialog from the text and
 * end block and rewrites only what changed. Heights and end sizes are printed millimetres times the
 * frame scale; the end style and height carry over to the next note in the session.
 */
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RenvaTro.Domain;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RenvaTro.AutoCAD;

/// <summary>说明文字指引线：线上/线下文字、末端样式、字高；双击可修改。</summary>
public static class LeaderNoteCommands
{
    /// <summary>
    /// Marker that TextNoteCommands.Mark writes onto a new leader and that IsLeader compares. Only
    /// multileaders carrying exactly this kind pass IsLeader, so they are the only ones Edit will
    /// rewrite.
    /// </summary>
    private const string Kind = "leader";
    private const string TextLayer = "6文字层";
    /// <summary>会话内沿用的末端样式与字高。</summary>
    private static LeaderNoteSpec _last = new("", "", LeaderNote.DefaultEnd, TextNote.DefaultHeight);

    /// <summary>
    /// Create takes no document lock of its own. It relies on running in the command context of the
    /// active document.
    /// </summary>
    [CommandMethod("CADLEADER")]
    public static void Create()
    {
        var document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        // The account check runs before any prompt, so a refused account is never asked for
        // points.
        if (!NativeAccountGate.VerifyForCommand(editor)) return;
        try
        {
            var tip = editor.GetPoint(new PromptPointOptions("\n指定引线起点（末端）: "));
            if (tip.Status != PromptStatus.OK) return;
            // BasePoint together with UseDashedLine draws the rubber band from the end point while
            // the text point is picked. A cancel or Esc at either prompt ends the command with
            // nothing written.
            var knee = editor.GetPoint(new PromptPointOptions("\n指定文字位置: ") { UseBasePoint = true, BasePoint = tip.Value, UseDashedLine = true });
            if (knee.Status != PromptStatus.OK) return;
            // GetPoint returns UCS coordinates, but multileader vertices and the frame lookup need
            // world coordinates. Both points are therefore transformed by the current UCS matrix
            // first.
            var ucs = editor.CurrentUserCoordinateSystem;
            Point3d start = tip.Value.TransformBy(ucs), bend = knee.Value.TransformBy(ucs);
            var db = document.Database;
            double scale;
            using (var readTx = db.TransactionManager.StartTransaction())
            {
                // Only X and Y of the text point reach SheetFrames.Scale, so elevation has no
                // effect on which frame scale is found.
                scale = SheetFrames.Scale(db, readTx, new CadPoint(bend.X, bend.Y));
                readTx.Commit();
            }
            // The dialog starts from the previous note's end style and height, but with both text
            // lines emptied. Text is never carried over from one note to the next.
            using var dialog = new LeaderDialog("引线说明", _last with { Above = "", Below = "" });
            // Cancel returns before the write transaction starts, so a cancelled dialog leaves the
            // drawing untouched.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK) return;
            using var tx = db.TransactionManager.StartTransaction();
            // If this precondition throws, the catch below prints the message and the using
            // disposes the transaction without Commit.
            CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
            // The note goes into whatever space is current, which is model space or the active
            // layout's paper space.
            var space = (BlockTableRecord)tx.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var leader = new MLeader();
            leader.SetDatabaseDefaults(db);
            leader.LayerId = GbLayerExecutor.EnsureForDrawing(db, tx, TextLayer);
            // Colour index 256 is ByLayer, so the note takes the colour of its text layer.
            leader.ColorIndex = 256;
            // AddLeader returns the new leader cluster's index, and AddLeaderLine returns the
            // index of a line inside that cluster. The vertices below are added to that line.
            var line = leader.AddLeaderLine(leader.AddLeader());
            // The first vertex is the pointed-at end that receives the arrow, dot or no end. The
            // last vertex is the text point, where the landing attaches.
            leader.AddFirstVertex(line, start);
            leader.AddLastVertex(line, bend);
            // Write sets the style, text and sizes while the leader is still outside the database.
            // The entity is appended and registered only after that.
            Write(db, tx, leader, dialog.Spec, scale, bend);
            space.AppendEntity(leader);
            tx.AddNewlyCreatedDBObject(leader, true);
            // The kind marker is written after the leader is appended and registered with the
            // transaction. Without it, a later double-click would not reach Edit.
            TextNoteCommands.Mark(db, tx, leader, Kind);
            tx.Commit();
            // The session defaults move on only after a successful commit. A failed write keeps
            // the previous end style and height.
            _last = dialog.Spec;
            editor.WriteMessage($"\n已写引线说明（字高 {TextNote.Format(dialog.Spec.Height)}，比例 {DrawingScale.Text(scale)}）；双击可修改。\n");
        }
        catch (System.Exception error)
        {
            // Any failure lands here before Commit, so the using-scoped transaction rolls back and
            // no partial leader remains.
            editor.WriteMessage($"\n引线说明未写入：{error.Message}\n");
        }
    }

    /// <summary>只认本工具写下的多重引线。</summary>
    internal static bool IsLeader(Transaction tx, ObjectId id) =>
        !id.IsNull && tx.GetObject(id, OpenMode.ForRead) is MLeader leader && TextNoteCommands.Kind(leader) == Kind;

    /// <summary>双击本工具写的引线说明时改文字、末端和字高；位置不动。</summary>
    internal static void Edit(Document document, ObjectId id)
    {
        var editor = document.Editor;
        var db = document.Database;
        try
        {
            LeaderNoteSpec current;
            double scale;
            Point3d at;
            using (var readTx = db.TransactionManager.StartTransaction())
            {
                // An id that is null, not a multileader, or lacks the leader kind returns silently
                // and opens no dialog.
                if (!IsLeader(readTx, id)) return;
                var leader = (MLeader)readTx.GetObject(id, OpenMode.ForRead);
                using var text = leader.MText;
                // The current text location is kept, and Write puts the new text back at exactly
                // this point. That is how editing leaves the note's position unchanged.
                at = text.Location;
                // The scale is looked up under the text location, which is the same point Create
                // used. A note inside a scale-2 frame therefore reads and writes heights at scale
                // 2.
                scale = SheetFrames.Scale(db, readTx, new CadPoint(at.X, at.Y));
                var (above, below) = LeaderNote.Lines(text.Contents);
                // A null arrow symbol means the default closed arrow, which matches EndBlock
                // returning a null id for "arrow". The two named blocks map back to "dot" and
                // "none". Any other block name also reads as "arrow", so an unchanged dialog
                // leaves that block in place.
                var end = leader.ArrowSymbolId.IsNull ? "arrow"
                    : ((BlockTableRecord)readTx.GetObject(leader.ArrowSymbolId, OpenMode.ForRead)).Name switch
                    {
                        "_DOT" => "dot",
                        "_NONE" => "none",
                        _ => "arrow"
                    };
                // The stored model height is turned back into printed millimetres. For example,
                // text 7 high inside a scale-2 frame shows 3.5 in the dialog.
                current = new LeaderNoteSpec(above, below, end, TextNote.PaperHeight(text.TextHeight, scale));
                readTx.Commit();
            }
            using var dialog = new LeaderDialog("修改引线说明", current);
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK) return;
            // The spec is compared by value. Pressing OK without changing any field writes nothing
            // and leaves the session defaults alone.
            if (dialog.Spec == current) return;
            // The account is checked only once there is something to write.
            if (!NativeAccountGate.VerifyForCommand(editor)) return;
            // Edit is entered from a double-click rather than a command, so the write is done
            // under an explicit document lock.
            using var writeLock = document.LockDocument();
            using var tx = db.TransactionManager.StartTransaction();
            // The scale and location read before the dialog are reused here. The frame under the
            // note is not looked up a second time.
            Write(db, tx, (MLeader)tx.GetObject(id, OpenMode.ForWrite), dialog.Spec, scale, at);
            tx.Commit();
            _last = dialog.Spec;
            editor.WriteMessage("\n引线说明已修改。\n");
        }
        catch (System.Exception error)
        {
            // Any exception before Commit leaves the multileader exactly as it was.
            editor.WriteMessage($"\n引线说明修改失败，未提交：{error.Message}\n");
        }
    }

    /// <summary>Sets the text, its height and the end style on the multileader.</summary>
    private static void Write(Database db, Transaction tx, MLeader leader, LeaderNoteSpec spec, double scale, Point3d at)
    {
        var styles = (DBDictionary)tx.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
        // When the drawing has no style of that name, the leader keeps its current style. For a
        // new leader, that is the one from SetDatabaseDefaults.
        if (styles.Contains(GbEnvironment.LeaderStyleName)) leader.MLeaderStyle = styles.GetAt(GbEnvironment.LeaderStyleName);
        leader.ContentType = ContentType.MTextContent;
        // A fresh MText is built every time, so the whole text, including both lines and the
        // height, is replaced rather than patched.
        using var text = new MText();
        text.SetDatabaseDefaults(db);
        text.TextStyleId = ExtendedDrawingExecutor.EnsureTextStyles(db, tx);
        // Printed height times frame scale gives the model height. For example, 3.5 at scale 2
        // gives 7.
        text.TextHeight = TextNote.ModelHeight(spec.Height, scale);
        // LeaderNote.Content joins the above and below lines into one MText string. Edit reverses
        // this with LeaderNote.Lines.
        text.Contents = LeaderNote.Content(spec);
        text.Location = at;
        leader.MText = text;
        leader.ArrowSymbolId = EndBlock(db, tx, spec.End);
        // The end size is also given in printed millimetres per end style and scaled like the
        // text, so arrows and dots stay the same size on paper.
        leader.ArrowSize = TextNote.ModelHeight(LeaderNote.ArrowSize(spec.End), scale);
        leader.EnableLanding = true;
        leader.EnableDogleg = true;
        // The dogleg length and the gap between the landing and the text both scale with the
        // frame, so they print at a fixed size.
        leader.DoglegLength = TextNote.ModelHeight(LeaderNote.Dogleg, scale);
        leader.LandingGap = TextNote.ModelHeight(LeaderNote.TextGap, scale);
    }

    /// <summary>
    /// The arrow end uses the default closed arrow (null id). The dot and none ends use CAD's
    /// named end blocks; when the drawing does not hold one yet it is defined here: a filled dot of
    /// unit diameter, or an empty block.
    /// </summary>
    private static ObjectId EndBlock(Database db, Transaction tx, string end)
    {
        var name = LeaderNote.ArrowBlock(end);
        // The arrow end maps to an empty block name and returns a null id, which leaves the
        // multileader's default closed arrow.
        if (name.Length == 0) return ObjectId.Null;
        var table = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
        // An existing block of that name is reused as it stands. Its contents are not checked or
        // redefined.
        if (table.Has(name)) return table[name];
        // The table is opened for read above and upgraded only when a block really has to be
        // added.
        table.UpgradeOpen();
        var record = new BlockTableRecord { Name = name, Units = UnitsValue.Millimeters };
        var id = table.Add(record);
        tx.AddNewlyCreatedDBObject(record, true);
        // Only the dot end gets geometry. The "none" end stays an empty block, so nothing is drawn
        // at the tip.
        if (end == "dot")
        {
            // Two half-circle segments of width 0.5 around radius 0.25 fill a dot of diameter 1.
            var dot = new Polyline { Closed = true, ConstantWidth = 0.5 };
            // A bulge of 1 makes each segment a half circle, so the two vertices together close a
            // full circle.
            dot.AddVertexAt(0, new Point2d(-0.25, 0), 1, 0.5, 0.5);
            dot.AddVertexAt(1, new Point2d(0.25, 0), 1, 0.5, 0.5);
            dot.SetDatabaseDefaults(db);
            // Layer "0" with colour index 0 (ByBlock) lets the dot take its colour from the
            // multileader that uses it.
            dot.Layer = "0";
            dot.ColorIndex = 0;
            record.AppendEntity(dot);
            tx.AddNewlyCreatedDBObject(dot, true);
        }
        return id;
    }

    /// <summary>引线说明对话框：线上文字、线下文字、末端、字高；确定前按 LeaderNote.Problem 校验。</summary>
    private sealed class LeaderDialog : Form
    {
        private readonly TextBox _above, _below;
        private readonly ComboBox _end, _height;

        /// <summary>Set only by Accept, after the spec passed its checks.</summary>
        public LeaderNoteSpec Spec { get; private set; }

        public LeaderDialog(string title, LeaderNoteSpec spec)
        {
            // Spec starts as the given spec and is overwritten only in Accept. After Cancel it
            // still holds the input, and callers go by DialogResult.
            Spec = spec;
            Text = title;
            Font = new Font("Microsoft YaHei UI", 9f);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);
            _above = new TextBox { Width = 320, Text = spec.Above };
            _below = new TextBox { Width = 320, Text = spec.Below };
            _end = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
            foreach (var end in LeaderNote.Ends) _end.Items.Add(LeaderNote.EndName(end));
            // IndexOf returns -1 for an unknown end name, and Math.Max turns that into the first
            // entry. The combo items follow the order of LeaderNote.Ends, so an index maps
            // straight back to an end.
            _end.SelectedIndex = Math.Max(0, Array.IndexOf(LeaderNote.Ends, spec.End));
            // DropDown, not DropDownList, lets the user type a height that is not among the
            // presets.
            _height = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 72 };
            foreach (var option in TextNote.Heights) _height.Items.Add(TextNote.Format(option));
            _height.Text = TextNote.Format(spec.Height);
            var ok = new Button { Text = "确定", AutoSize = true };
            // Cancel closes the form through its DialogResult. OK has none, so only Accept can
            // close the form with OK.
            var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
            ok.Click += (_, _) => Accept();
            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
            // With two columns, the TableLayoutPanel fills cells left to right, so each
            // label/control pair becomes one row.
            void Row(string label, Control control)
            {
                table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                table.Controls.Add(control);
            }
            Row("线上文字", _above);
            Row("线下文字", _below);
            Row("末端", _end);
            Row("字高", _height);
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            // With right-to-left flow, the first control added (cancel) sits at the far right and
            // OK sits to its left.
            buttons.Controls.AddRange([cancel, ok]);
            table.Controls.Add(buttons);
            table.SetColumnSpan(buttons, 2);
            Controls.Add(table);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void Accept()
        {
            // Both text lines are trimmed, so text made only of spaces counts as empty. A missing
            // selection falls back to the first end. A height that ReadHeight cannot read becomes
            // NaN and is handed to LeaderNote.Problem with the rest of the spec.
            var spec = new LeaderNoteSpec(_above.Text.Trim(), _below.Text.Trim(), LeaderNote.Ends[Math.Max(0, _end.SelectedIndex)],
                TextNote.ReadHeight(_height.Text) ?? double.NaN);
            // When Problem returns a message, it is shown and the dialog stays open with Spec
            // unchanged.
            if (LeaderNote.Problem(spec) is { } problem)
            {
                MessageBox.Show(this, problem, Text);
                return;
            }
            Spec = spec;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
