/*
 * Holds the precondition checks shared by drawing writes, along with an exception that carries a
 * machine-readable code beside its message.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace RenvaTro.AutoCAD;

public sealed class CadOperationException : InvalidOperationException
{
    public CadOperationException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}

public static class CadDrawingPreconditions
{
    /// <summary>
    /// The checks run in order: the transaction must be the database's top one, undo must be
    /// recording, and units must be millimetres. Nothing in the drawing is changed when a check
    /// fails.
    /// </summary>
    public static void RequireWritableMillimeters(Database database, Transaction transaction)
    {
        if (database.TransactionManager.TopTransaction != transaction)
            throw new ArgumentException("操作必须使用目标数据库当前事务。", nameof(transaction));
        if (!database.UndoRecording)
            throw new CadOperationException("undo_disabled", "图纸未启用撤销记录，无法保证事务回滚。");
        if (database.Insunits != UnitsValue.Millimeters)
            throw new CadOperationException("units_not_mm",
                "图纸未声明毫米单位，请先确认图纸单位；不会自动改单位或缩放已有几何。");
    }
}
