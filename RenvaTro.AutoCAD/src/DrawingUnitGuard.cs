/*
 * Sets a new, empty drawing to millimetres before a drawing-changing tool writes into it, and puts
 * the old units back on dispose unless Commit ran. A drawing that already holds entities is never
 * changed: its geometry would silently change size. The static Prepare does the one change and
 * says whether it happened; FrameEnvironmentGuard uses it the same way.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace RenvaTro.AutoCAD;

/// <summary>新空图纸自动设为毫米；未提交时恢复原单位。</summary>
internal sealed class DrawingUnitGuard(Database database) : IDisposable
{
    private readonly UnitsValue _units = database.Insunits;
    private bool _committed;

    /// <summary>True once a Prepare call has changed the units.</summary>
    internal bool Changed { get; private set; }

    internal void Prepare(Transaction transaction) =>
        Changed = Prepare(database, transaction) || Changed;

    internal void Commit() => _committed = true;

    public void Dispose()
    {
        if (_committed || !Changed) return;
        database.Insunits = _units;
        Changed = false;
    }

    /// <summary>Returns true only when the drawing was empty and not yet in millimetres.</summary>
    internal static bool Prepare(Database database, Transaction transaction)
    {
        if (database.Insunits == UnitsValue.Millimeters) return false;
        var modelSpace = (BlockTableRecord)transaction.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
        if (modelSpace.Cast<ObjectId>().Any()) return false;
        database.Insunits = UnitsValue.Millimeters;
        return true;
    }
}
