/*
 * Checks the parts list stored in the drawing against the drawn table and the balloon markers, and
 * on request repairs the drawing from the stored data. Execute runs Inspect once. In repair mode
 * it re-syncs the sequence of each flagged balloon row, may redraw the table, then inspects again
 * so the report describes the drawing after the writes. Inspect feeds the stored rows, the balloon
 * association and every block marker to the domain check, checks the table on its own, and merges
 * both into one report.
 */
using System.Text.Json;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class BomConsistencyExecutor
{
    /// <summary>
    /// With repair false nothing is written. With repair true every write goes through the caller's
    /// transaction, so the caller decides whether to commit or abort.
    /// </summary>
    public static ToolExecutionResult Execute(Autodesk.AutoCAD.DatabaseServices.Database database, Autodesk.AutoCAD.DatabaseServices.Transaction transaction, bool repair)
    {
        (BomConsistencyReport before, BalloonConsistencyResult balloons, var table) = Inspect(database, transaction);
        var repairedRows = 0;
        var redrewTable = false;
        if (repair)
        {
            // The drawing precondition check runs only when there is something to write, so a
            // drawing that already matches passes with no check.
            if (balloons.RowsToRepair.Length > 0 || table.MismatchCount > 0)
                CadDrawingPreconditions.RequireWritableMillimeters(database, transaction);
            var document = BomDataNative.Read(database, transaction);
            foreach (var rowId in balloons.RowsToRepair)
            {
                // Single throws if the id matches no row or more than one row, which ends the
                // repair loop.
                BalloonEntityMarkers.SynchronizeSequence(database, transaction, rowId, document.Rows.Single(row => row.InternalId == rowId).Sequence);
                repairedRows++;
            }
            // The table is redrawn only when a table is expected, so a mismatch count on its own
            // does not trigger a redraw.
            if (table.Expected && table.MismatchCount > 0)
            {
                BomTableExecutor.Draw(database, transaction);
                redrewTable = true;
            }
        }
        // Repairs change the drawing, so a second Inspect is needed to report what remains;
        // without repair the first report is reused.
        var after = repair ? Inspect(database, transaction).Report : before;
        return ToolExecutionResult.Completed(repair
            ? $"按 BOM 数据源修复完成：球标关联行 {repairedRows}，明细表重绘 {(redrewTable ? 1 : 0)}；剩余图面差异 {after.TableMismatchCount}、球标差异 {after.BalloonMismatchCount}、孤儿 {after.OrphanCount}、登记缺失 {after.MissingRegisteredCount}。"
            : $"明细表校验完成：图面差异 {after.TableMismatchCount}，球标差异 {after.BalloonMismatchCount}，孤儿 {after.OrphanCount}，登记缺失 {after.MissingRegisteredCount}，冲突行 {after.ConflictRows}。",
            data: JsonSerializer.SerializeToElement(after));
    }
    private static (BomConsistencyReport Report, BalloonConsistencyResult Balloons, BomTableExecutor.Inspection Table) Inspect(Autodesk.AutoCAD.DatabaseServices.Database database, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        var document = BomDataNative.Read(database, transaction);
        var association = BalloonAssociationNative.Read(database, transaction);
        var rowIds = document.Rows.Select(row => row.InternalId).ToHashSet();
        var observations = BalloonEntityMarkers.ReadAll(database, transaction)
            .Where(marker => marker.Component == "block")
            .Select(marker => new BalloonValueObservation(
                marker.Handle,
                marker.InternalId.ToString("D"),
                rowIds.Contains(marker.InternalId) ? BalloonEntityMarkers.ReadSequence(database, transaction, marker) : ""))
            .ToArray();
        var balloons = BomConsistency.Inspect(document, association, observations);
        var table = BomTableExecutor.Inspect(database, transaction, document);
        var issues = new List<string>();
        if (table.Expected && !table.Present)
            issues.Add("已建立标题栏且 BOM 有数据，但图面缺少明细表。");
        else if (table.MismatchCount > 0)
            issues.Add($"明细表有 {table.MismatchCount} 处内容或几何与数据源不一致。");
        // Caps the issue list at twenty. For example, one table issue leaves room for at most 19
        // balloon issues.
        issues.AddRange(balloons.Issues.Take(Math.Max(0, 20 - issues.Count)));
        return (new BomConsistencyReport(
            document.Rows.Length,
            table.Expected,
            table.Present,
            table.MismatchCount,
            balloons.RegisteredCount,
            balloons.CopyCount,
            balloons.OrphanCount,
            balloons.MismatchedCount,
            balloons.MissingRegisteredCount,
            balloons.ConflictRows,
            issues.ToArray()), balloons, table);
    }
}
