/*
 * Runs one insertion of a previewed standard part. It confirms the target drawing is still active
 * and leases the current catalog asset. It resolves the plan against the preview and the requested
 * fields, prepares a frozen instance in a scratch database, resolves again and rechecks the
 * document before transferring the part. The lease and the prepared instance are both disposed
 * when Execute returns or throws.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class StandardPartExecutionCoordinator
{
    public static ObjectId Execute(Autodesk.AutoCAD.ApplicationServices.Document document, StandardPartAssetCatalog catalog, StandardPartInstancePlan preview, IReadOnlyDictionary<string, string> requestedFields, Point3d insertionPoint)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(preview);
        var targetDatabase = document.Database;
        var documentName = document.Name;
        // This check runs before any work, so a preview taken on one drawing is never carried out
        // on another.
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != document)
        {
            throw new InvalidOperationException("目标图纸已切换，请重新预览。");
        }
        using var lease = catalog.AcquireCurrent(preview.Name);
        // The gate is resolved both before and after preparation. A plan that stops resolving
        // against the leased asset while the template is being processed is rejected before
        // anything reaches the drawing.
        var beforePrepare = StandardPartExecutionGate.Resolve(lease, preview, requestedFields);
        if (!beforePrepare.Success)
        {
            throw new CadOperationException(beforePrepare.ErrorCode ?? "part_plan_failed", beforePrepare.Message);
        }
        using var prepared = StandardPartInstancePreparer.Prepare(
            lease.Asset.TemplatePath,
            lease.Asset.Version.TemplateSha256,
            beforePrepare.Plan!);

        var afterPrepare = StandardPartExecutionGate.Resolve(lease, preview, requestedFields);
        if (!afterPrepare.Success)
        {
            throw new CadOperationException(afterPrepare.ErrorCode ?? "part_plan_failed", afterPrepare.Message);
        }
        // The database and name captured at entry are compared along with the active document. A
        // change of file behind the same Document object is caught here, not only a switch of
        // documents.
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != document
            || document.Database != targetDatabase || document.Name != documentName)
        {
            throw new CadOperationException("document_changed", "准备期间活动图纸发生变化，请重新预览。");
        }
        return StandardPartInstanceTransfer.Transfer(targetDatabase, prepared, insertionPoint);
    }
}
