/*
 * Edits one parts-list row picked in the drawing, either through the CadBomEdit command or from
 * the double-click handler via Edit. Edit resolves the picked table text or balloon to a row id
 * and copies the row in a short read transaction. It then shows a modal form with the eight
 * fields, opens a locked write transaction, checks that the row still exists and sends the changes
 * as bom.update through BomExecutor. Only a successful update is committed; any exception is
 * reported and the uncommitted transaction is discarded on dispose.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

public static class BomEditCommands
{
    /// <summary>
    /// The order matters: it labels the dialog fields, and its indexes match the dialog values and
    /// the positional patch arguments.
    /// </summary>
    private static readonly string[] Fields = ["序号", "代号", "名称", "数量", "材料", "单件重量", "总计重量", "备注"];

    [CommandMethod("CadBomEdit", CommandFlags.Modal)]
    public static void EditRow()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        var editor = document.Editor;
        // The gate is checked before prompting and again after the dialog closes.
        if (!NativeAccountGate.VerifyForCommand(editor)) return;
        try
        {
            var options = new PromptEntityOptions("\n请选择明细表单元格或关联球标：");
            var selected = editor.GetEntity(options);
            bool cancelled;
            cancelled = selected.Status != PromptStatus.OK;
            if (cancelled) return;
            Edit(document, selected.ObjectId);
        }
        catch (System.Exception exception)
        {
            editor.WriteMessage("\n明细行编辑失败，未提交：" + exception.Message + "\n");
        }
    }

    internal static Guid? RowIdentity(Database database, Transaction transaction, ObjectId id)
    {
        // Erased or non-entity ids return null, the same as objects without a row identity.
        if (id.IsNull || id.IsErased || transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
            return null;
        // BOM 单元格为 DBText：按明细表解析所选行；其他实体读取球标标记中的行身份。
        return entity is DBText cell
            ? BomTableExecutor.ReadSelectedRowIdentity(database, transaction, cell)
            : BalloonEntityMarkers.ReadAnyIdentity(entity);
    }

    internal static void Edit(Document document, ObjectId selected)
    {
        var editor = document.Editor;
        try
        {
            Guid internalId;
            BomRow row;
            // The read transaction ends before the dialog opens, so no transaction stays open
            // while the user edits.
            using (var read = document.Database.TransactionManager.StartTransaction())
            {
                var selectedId = RowIdentity(document.Database, read, selected);
                if (!selectedId.HasValue)
                    throw new CadOperationException("bom_selection_invalid", "请点选带本产品行身份的明细表文字或球标块参照。");
                row = BomDataNative.Read(document.Database, read).Rows
                    .SingleOrDefault(item => item.InternalId == selectedId.Value)
                    ?? throw new CadOperationException("bom_row_missing", "所选对象关联的明细行已不存在。");
                internalId = selectedId.Value;
            }
            using var dialog = new BomRowDialog(row);
            // Cancelling or closing the dialog leaves the drawing untouched.
            if (Application.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK) return;
            if (!NativeAccountGate.VerifyForCommand(editor)) return;
            using var lockDocument = document.LockDocument();
            using var transaction = document.Database.TransactionManager.StartTransaction();
            // The row may have been deleted while the dialog was open, so it is looked up again
            // before writing.
            if (BomDataNative.Read(document.Database, transaction).Rows.SingleOrDefault(item => item.InternalId == internalId) is null)
                throw new CadOperationException("bom_row_missing", "明细行在编辑期间已被删除，未写入。");
            var patch = new BomRowPatch(dialog.Values[0], dialog.Values[1], dialog.Values[2], dialog.Values[3],
                dialog.Values[4], dialog.Values[5], dialog.Values[6] == row.TotalWeight ? null : dialog.Values[6], dialog.Values[7]);
            var result = BomExecutor.Execute(document.Database, transaction, "bom.update",
                new BomToolArguments(internalId.ToString("D"), null, patch, null, false));
            // Throwing before Commit leaves the transaction uncommitted, so disposing it drops its
            // changes.
            if (!result.Success) throw new CadOperationException(result.ErrorCode ?? "bom_update_failed", result.Message);
            transaction.Commit();
            editor.WriteMessage("\n明细行 " + dialog.Values[0] + " 已更新并按关联刷新球标/明细表。\n");
        }
        catch (System.Exception exception)
        {
            editor.WriteMessage("\n明细行编辑失败，未提交：" + exception.Message + "\n");
        }
    }

    private sealed class BomRowDialog : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.TextBox[] _fields = Fields.Select(_ => new System.Windows.Forms.TextBox()).ToArray();
        /// <summary>
        /// Returns a new array of the current texts in Fields order.
        /// </summary>
        public string[] Values => _fields.Select(field => field.Text).ToArray();
        public BomRowDialog(BomRow row)
        {
            Text = "编辑明细行";
            Width = 480;
            Height = 430;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            string[] values = [row.Sequence, row.Code, row.Name, row.Quantity, row.Material, row.UnitWeight, row.TotalWeight, row.Remark];
            for (var index = 0; index < Fields.Length; index++)
            {
                // Each field sits on its own row, 40 units below the last. For example, index 2
                // puts the label at top 98 and the text box at 96.
                Controls.Add(new System.Windows.Forms.Label { Text = Fields[index], Left = 18, Top = 18 + index * 40, Width = 96, TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
                _fields[index].Left = 120;
                _fields[index].Top = 16 + index * 40;
        _fields[index].Width = 320;
        _fields[index].Text = values[index];
        Controls.Add(_fields[index]);
            }
            var ok = new System.Windows.Forms.Button { Text = "确定", Left = 260, Top = 345, Width = 80, DialogResult = System.Windows.Forms.DialogResult.OK };
            var cancel = new System.Windows.Forms.Button { Text = "取消", Left = 350, Top = 345, Width = 80, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            Controls.AddRange([ok, cancel]);
            // Enter triggers OK and Escape triggers Cancel, and their DialogResult values close
            // the modal form.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
