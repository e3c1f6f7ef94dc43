/*
 * Defines three AutoCAD commands. One synchronises balloon numbers with the parts list, one
 * renumbers balloons clockwise or counterclockwise, and one places new balloons interactively.
 * Each command takes the active document, passes the account gate, locks the document and works in
 * a transaction that is committed only if every step succeeds. Otherwise the exception message is
 * printed and the transaction is disposed uncommitted. AddBalloon proposes the next number from
 * the parts list, reads the start number and a flag from a modal dialog, and then creates one
 * balloon per pair of picked points.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RenvaTro.Domain;
using Exception = System.Exception;

namespace RenvaTro.AutoCAD;

public static class BalloonCommands
{
    [CommandMethod("CadSyncBalloonSeq")]
    public static void SyncBalloonSequence()
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        if (!NativeAccountGate.VerifyForCommand(document.Editor)) return;
        try
        {
            // If an exception skips Commit, disposing the transaction discards every change, which
            // is why the failure message reports a rollback.
            using var documentLock = document.LockDocument();
            using var transaction = document.Database.TransactionManager.StartTransaction();
            var (result, scanned) = BomExecutor.SyncBalloonSequences(document.Database, transaction);
            transaction.Commit();
            document.Editor.WriteMessage(
                $"\n球标同步完成：扫描 {scanned}，匹配 {result.MatchedRows}，更新 {result.UpdatedRows}，冲突 {result.ConflictRows}，孤立 {result.OrphanCount}，非数字 {result.NonNumericCount}。\n");
        }
        catch (Exception ex)
        {
            document.Editor.WriteMessage("\n球标同步失败，事务已回滚：" + ex.Message + "\n");
        }
    }

    [CommandMethod("CadOrderBalloons")]
    public static void OrderBalloons()
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        if (!NativeAccountGate.VerifyForCommand(document.Editor)) return;
        var options = new PromptKeywordOptions("\n编号方向 [顺时针(C)/逆时针(A)] <顺时针>: ")
        { AllowNone = true };
        options.Keywords.Add("C");
        options.Keywords.Add("A");
        var direction = document.Editor.GetKeywords(options);
        // AllowNone lets a bare Enter return None, which is accepted here as the clockwise
        // default. Cancel or any other status ends the command.
        if (direction.Status is not PromptStatus.OK and not PromptStatus.None) return;
        // Only an explicit "A" keyword selects counterclockwise.
        var counterClockwise = direction.Status == PromptStatus.OK && direction.StringResult == "A";
        try
        {
            using var documentLock = document.LockDocument();
            using var transaction = document.Database.TransactionManager.StartTransaction();
            var bomResult = BomExecutor.Execute(document.Database, transaction, "bom.balloons.order",
                new BomToolArguments(null, null, null, null, counterClockwise));
            transaction.Commit();
            document.Editor.WriteMessage("\n" + bomResult.Message + "\n");
        }
        catch (Exception ex)
        {
            document.Editor.WriteMessage("\n序号重排失败，事务已回滚：" + ex.Message + "\n");
        }
    }

    [CommandMethod("CadAddBalloon")]
    public static void AddBalloon()
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        if (!NativeAccountGate.VerifyForCommand(editor)) return;
        try
        {
            var bom = ReadBom(document.Database);
            // The proposal is the largest existing sequence plus one: rows 1, 3 and 7 give 8, and
            // an empty list gives 1. A non-numeric row sequence makes Parse throw, which the outer
            // catch reports.
            var next = bom.Rows.Length == 0
                ? System.Numerics.BigInteger.One
                : bom.Rows.Max(row => System.Numerics.BigInteger.Parse(row.Sequence, System.Globalization.CultureInfo.InvariantCulture))
                  + System.Numerics.BigInteger.One;
            using var dialog = new BalloonSequenceDialog(next.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK)
                return;
            // NumberStyles.None rejects signs and separators, and the round-trip comparison
            // rejects non-canonical text: "007" parses to 7, but "7" differs from "007". Zero
            // fails the positive check.
            if (!System.Numerics.BigInteger.TryParse(dialog.Sequence,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var sequence) || sequence <= 0 || sequence.ToString(System.Globalization.CultureInfo.InvariantCulture) != dialog.Sequence)
            {
                editor.WriteMessage("\n球标序号必须是规范正整数。\n");
                return;
            }
            var inserted = 0;
            // Picked points are in the current UCS and are mapped to world coordinates with this
            // matrix, which is read once before the loop.
            var placementTransform = editor.CurrentUserCoordinateSystem;

            while (true)
            {
                var leaderStart = editor.GetPoint("\n选择零件端点放置引线（Esc / 右键结束）：");
                if (leaderStart.Status != PromptStatus.OK) break;
                var startMcs = leaderStart.Value.TransformBy(placementTransform);
                // Only points on the world XY plane are accepted. Continue restarts the pick
                // without using up the sequence number.
                if (Math.Abs(startMcs.Z) > 1e-9)
                {
                    editor.WriteMessage("\n球标草案只支持世界坐标 XY 平面。\n");
                    continue;
                }

                // The base point draws a rubber-band line from the leader start while the centre
                // is being picked.
                var center = new PromptPointOptions($"\n指定序号 {sequence} 的球标中心：")
                {
                    BasePoint = leaderStart.Value,
                    UseBasePoint = true
                };
                var centerResult = editor.GetPoint(center);
                if (centerResult.Status != PromptStatus.OK) break;
                var centerMcs = centerResult.Value.TransformBy(placementTransform);
                if (Math.Abs(centerMcs.Z) > 1e-9)
                {
                    editor.WriteMessage("\n球标草案只支持世界坐标 XY 平面。\n");
                    continue;
                }
                // The gate is checked again before each balloon, so placement stops as soon as
                // verification fails.
                if (!NativeAccountGate.VerifyForCommand(editor)) break;

                // The lock and the transaction are scoped to one loop pass. Each balloon therefore
                // commits on its own, and a failure rolls back only that balloon.
                using var documentLock = document.LockDocument();
                using var transaction = document.Database.TransactionManager.StartTransaction();
                try
                {
                    // The frame scale is passed to the layout; a drawing without a frame uses 1.0.
                    var scale = ReadFrameScale(document.Database, transaction);
                    var layout = BalloonGeometry.CreateLineForFrame(
                        new BalloonGeometry.Point(startMcs.X, startMcs.Y),
                        new BalloonGeometry.Point(centerMcs.X, centerMcs.Y),
                        scale);
                    var result = BomExecutor.CreateBalloon(
                        document.Database, transaction, sequence.ToString(System.Globalization.CultureInfo.InvariantCulture), dialog.Insert, layout);
                    transaction.Commit();
                    inserted++;
                    editor.WriteMessage($"\n球标 {sequence} 已创建，句柄 {result.EntityId}。\n");
                    // The number advances only after a successful commit, so a failed balloon's
                    // number is offered again on the next pick.
                    sequence += System.Numerics.BigInteger.One;
                }
                catch (Exception ex)
                {
                    editor.WriteMessage("\n球标创建失败，事务已回滚：" + ex.Message + "\n");
                }
            }
            editor.WriteMessage($"\n球标放置结束：成功 {inserted} 个。\n");
        }
        catch (Exception ex)
        {
            editor.WriteMessage("\n球标命令失败：" + ex.Message + "\n");
        }
    }

    /// <summary>
    /// Reads through a transaction that is never committed and is disposed at return, so nothing is
    /// changed.
    /// </summary>
    private static BomDataDocument ReadBom(Autodesk.AutoCAD.DatabaseServices.Database database)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        return BomDataNative.Read(database, transaction);
    }

    /// <summary>
    /// Only the frame_missing error is turned into scale 1.0. Any other CadOperationException,
    /// including the frame_invalid thrown below, reaches the caller.
    /// </summary>
    internal static double ReadFrameScale(Autodesk.AutoCAD.DatabaseServices.Database database, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        try
        {
            var raw = FrameExecutor.Read(database, transaction).Data;
            // Absent frame data and a null deserialisation result are both treated as unreadable.
            var frame = raw is null ? null : System.Text.Json.JsonSerializer.Deserialize<RenvaTro.Contracts.FrameSnapshot>(raw.Value);
            if (frame is null) throw new CadOperationException("frame_invalid", "图框数据无法读取。");
            return frame.Scale;
        }
        catch (CadOperationException ex) when (ex.Code == "frame_missing")
        {
            return 1.0;
        }
    }

    /// <summary>
    /// A modal form that returns the starting sequence text and the auto-adjust flag. OK and Cancel
    /// set DialogResult, which ShowModalDialog returns.
    /// </summary>
    private sealed class BalloonSequenceDialog : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.TextBox _sequence = new()
        {
            Left = 128,
            Top = 18,
            Width = 150
        };
        private readonly System.Windows.Forms.Label _label = new()
        {
            Left = 18,
            Top = 22,
            Width = 100,
            Text = "起始序号："
        };
        private readonly System.Windows.Forms.CheckBox _insert = new()
        {
            Left = 18,
            Top = 54,
            Width = 240,
            Text = "序号自动调整"
        };

        /// <summary>
        /// The text is trimmed here, so surrounding spaces do not fail the canonical check in
        /// AddBalloon.
        /// </summary>
        public string Sequence => _sequence.Text.Trim();
        public bool Insert => _insert.Checked;

        public BalloonSequenceDialog(string sequence)
        {
            Text = "球标序号";
            Width = 320;
            Height = 160;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            _sequence.Text = sequence;
            // The label text changes with the checkbox so that it matches the meaning of the
            // number being entered.
            _insert.CheckedChanged += (_, _) =>
                _label.Text = _insert.Checked ? "插入序号：" : "起始序号：";

            var ok = new System.Windows.Forms.Button { Text = "确定", Left = 125, Top = 88, Width = 72, DialogResult = System.Windows.Forms.DialogResult.OK };
            var cancel = new System.Windows.Forms.Button { Text = "取消", Left = 207, Top = 88, Width = 72, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            Controls.AddRange([_label, _sequence, _insert, ok, cancel]);
            // Enter triggers OK and Esc triggers Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }

}
