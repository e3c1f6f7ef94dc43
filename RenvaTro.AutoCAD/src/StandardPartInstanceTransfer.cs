/*
 * Copies the prepared static part from its scratch database into the active drawing's model space
 * and moves it to the requested point. It then checks that the part's extents shifted by exactly
 * the same offset. If anything fails after the clone, the cloned objects are erased through the
 * recovery helper, the transaction is committed and the original exception is rethrown.
 * TransferCore takes an optional hook that runs after the checks and before commit, and Transfer
 * passes none.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace RenvaTro.AutoCAD;

internal static class StandardPartInstanceTransfer
{
    public static ObjectId Transfer(Database target, StandardPartPreparedInstance prepared, Point3d insertionPoint)
        => TransferCore(target, prepared, insertionPoint, null);

    private static ObjectId TransferCore(Database target, StandardPartPreparedInstance prepared, Point3d insertionPoint, Action? afterClone)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(prepared);
        // The target must be the active document's database and must not be the scratch database
        // itself.
        if (target != Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database || target == prepared.Database)
        {
            throw new InvalidOperationException("只能向当前活动图纸转移独立准备的标准件。");
        }
        // NaN or infinite coordinates are rejected before any transaction is started.
        if (!double.IsFinite(insertionPoint.X) || !double.IsFinite(insertionPoint.Y) || !double.IsFinite(insertionPoint.Z))
        {
            throw new ArgumentOutOfRangeException(nameof(insertionPoint), "插入坐标必须是有限数值。");
        }

        Point3d sourcePosition;
        using (var read = prepared.Database.TransactionManager.StartTransaction())
        {
            // The source position is read first because it is the base for the offset later
            // applied to the recorded extents.
            if (read.GetObject(prepared.ReferenceId, OpenMode.ForRead) is not BlockReference reference || reference.IsDynamicBlock)
            {
                throw new InvalidOperationException("准备结果不是静态块参照。");
            }
            sourcePosition = reference.Position;
        }
        using var transaction = target.TransactionManager.StartTransaction();
        CadDrawingPreconditions.RequireWritableMillimeters(target, transaction);
        var blockTable = (BlockTable)transaction.GetObject(target.BlockTableId, OpenMode.ForRead);
        var layers = (LayerTable)transaction.GetObject(target.LayerTableId, OpenMode.ForRead);
        // The layer ids present before cloning are snapshotted and handed to the recovery step as
        // the layers that already existed.
        var layerBoundary = layers.Cast<ObjectId>().ToHashSet();
        using var mapping = new IdMapping();
        var clonedIntoTransaction = false;
        try
        {
            prepared.Database.WblockCloneObjects(
                new ObjectIdCollection([prepared.ReferenceId]),
                blockTable[BlockTableRecord.ModelSpace],
                mapping,
                DuplicateRecordCloning.MangleName,
                false);
            // The flag is set only once WblockCloneObjects has returned, so the catch erases
            // clones only when the clone call completed.
            clonedIntoTransaction = true;
            var pair = mapping.Lookup(prepared.ReferenceId);
            if (!pair.IsCloned || pair.Value.IsNull)
            {
                throw new InvalidOperationException("转移后的主块参照映射缺失。");
            }
            if (transaction.GetObject(pair.Value, OpenMode.ForWrite) is not BlockReference moved || moved.IsDynamicBlock)
            {
                throw new InvalidOperationException("转移后的对象不是静态块参照。");
            }
            moved.Position = insertionPoint;
            // For example, with source position (0,0,0), insertion (100,50,0) and recorded min
            // (-5,-5,0), the expected min is (95,45,0). The actual extents must lie within 1e-6 of
            // that point at both corners.
            var delta = insertionPoint - sourcePosition;
            var expectedMin = prepared.Extents.MinPoint + delta;
            var expectedMax = prepared.Extents.MaxPoint + delta;
            var actual = moved.GeometricExtents;
            if (actual.MinPoint.DistanceTo(expectedMin) > 1e-6 || actual.MaxPoint.DistanceTo(expectedMax) > 1e-6)
            {
                throw new InvalidOperationException("转移后几何范围与准备结果不一致。");
            }
            afterClone?.Invoke();
            transaction.Commit();
            return pair.Value;
        }
        catch
        {
            // When nothing was cloned, the transaction is disposed uncommitted and the exception
            // propagates unchanged.
            if (clonedIntoTransaction)
            {
                StandardPartTransferRecovery.EraseClonedObjects(
                    transaction,
                    mapping,
                    [prepared.ReferenceId],
                    layerBoundary,
                    layers);
                transaction.Commit();
            }
            throw;
        }
    }

}
