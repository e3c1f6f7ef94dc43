/*
 * Builds a static copy of one reviewed dynamic block, ready to insert. It verifies the template's
 * SHA-256, reads the file into a side database and finds the single model-space reference to the
 * planned block. That reference is cloned into a fresh scratch database, where the approved values
 * are written, the block is converted to static and checked for leftover associativity. Each stage
 * commits its own transaction so the next stage sees its changes. The returned instance owns the
 * scratch database, and on any failure that database is disposed before the exception propagates.
 */
using System.Security.Cryptography;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>
/// Owns the scratch database that holds the frozen part, and disposing it disposes that database,
/// so ReferenceId is valid only until then. Extents are the reference's geometric extents taken
/// before the static conversion and serve as the baseline for the placement check during transfer.
/// </summary>
internal sealed class StandardPartPreparedInstance : IDisposable
{
    public StandardPartPreparedInstance(Database database, ObjectId referenceId, string blockName, Extents3d extents)
    {
        Database = database;
        ReferenceId = referenceId;
        BlockName = blockName;
        Extents = extents;
    }

    public Database Database { get; }
    public ObjectId ReferenceId { get; }
    public string BlockName { get; }
    public Extents3d Extents { get; }
    public void Dispose() => Database.Dispose();
}

internal static class StandardPartInstancePreparer
{
    public static StandardPartPreparedInstance Prepare(string templatePath, string expectedSha256, StandardPartInstancePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (string.IsNullOrWhiteSpace(templatePath) || string.IsNullOrWhiteSpace(expectedSha256))
        {
            throw new ArgumentException("标准件模板路径和摘要不能为空。");
        }
        // The path is normalised once, so the file-name check, the file read and both hash checks
        // all use the same full path.
        var normalizedPath = Path.GetFullPath(templatePath);
        // Only a file named template.dwg is accepted, in any letter case.
        if (!string.Equals(Path.GetFileName(normalizedPath), "template.dwg", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("只能准备已发布或隔离副本中的 template.dwg。", nameof(templatePath));
        }
        // The plan needs at least one assignment, no blank block names, and a single block name
        // under ordinal comparison. For example, two assignments naming the same block pass, while
        // adding one for a second block fails.
        if (plan.Assignments is not { Length: > 0 }
            || plan.Assignments.Any(static item => string.IsNullOrWhiteSpace(item.CadBlock))
            || plan.Assignments.Select(static item => item.CadBlock).Distinct(StringComparer.Ordinal).Count() != 1)
        {
            throw new InvalidOperationException("当前只支持单个动态块的审核参数计划。");
        }
        var blockName = plan.Assignments[0].CadBlock;
        // The hash is checked before the file is read as a drawing and again at the end. A
        // template replaced during preparation is therefore rejected.
        if (!HashMatches(normalizedPath, expectedSha256))
        {
            throw new InvalidOperationException("模板文件摘要与已审核版本不一致。");
        }
        // The active and working databases are recorded so the end of preparation can confirm that
        // reading and cloning switched neither.
        var beforeDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
        var beforeWorking = HostApplicationServices.WorkingDatabase;
        // This side database is created without default content and is used only as a read source.
        // It is disposed when Prepare exits.
        using var source = new Database(false, true);
        source.ReadDwgFile(normalizedPath, FileOpenMode.OpenForReadAndReadShare, false, "");
        // Passing true loads all objects and releases the file before any block is looked up.
        source.CloseInput(true);
        if (source.NeedsRecovery)
        {
            throw new InvalidOperationException("模板 DWG 需要恢复，拒绝实例化。");
        }
        ObjectId sourceReferenceId;
        using (var read = source.TransactionManager.StartTransaction())
        {
            var sourceBlockTable = (BlockTable)read.GetObject(source.BlockTableId, OpenMode.ForRead);
            // Matches are made on the name of the reference's dynamic block definition, compared
            // ordinally with the planned block name.
            var references = ((BlockTableRecord)read.GetObject(sourceBlockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                .Cast<ObjectId>()
                .Where(id => read.GetObject(id, OpenMode.ForRead) is BlockReference reference
                    && reference.IsDynamicBlock
                    && StringComparer.Ordinal.Equals(((SymbolTableRecord)read.GetObject(reference.DynamicBlockTableRecord, OpenMode.ForRead)).Name, blockName))
                .ToArray();
            // Zero matches and several matches are both rejected, so the clone source is never
            // ambiguous.
            if (references.Length != 1)
            {
                throw new InvalidOperationException("模板中目标动态块参照必须恰好有一个。");
            }
            sourceReferenceId = references[0];
        }

        // The scratch database gets default content to receive the clone. It has no owner until it
        // is returned, which is why the catch below disposes it.
        var prepared = new Database(true, true);
        try
        {
            ObjectId referenceId;
            using (var transaction = prepared.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(prepared.BlockTableId, OpenMode.ForRead);
                using var mapping = new IdMapping();
                source.WblockCloneObjects(
                    new ObjectIdCollection([sourceReferenceId]),
                    blockTable[BlockTableRecord.ModelSpace],
                    mapping,
                    DuplicateRecordCloning.MangleName,
                    false);
                // The mapping yields the id of the cloned reference. An entry that is missing or
                // not marked cloned means no usable copy was made.
                var pair = mapping.Lookup(sourceReferenceId);
                if (!pair.IsCloned || pair.Value.IsNull)
                {
                    throw new InvalidOperationException("实例克隆缺少目标 ID 映射。");
                }
                referenceId = pair.Value;
                if (transaction.GetObject(referenceId, OpenMode.ForRead) is not BlockReference clone || !clone.IsDynamicBlock)
                {
                    throw new InvalidOperationException("克隆后目标不是动态块参照。");
                }
                transaction.Commit();
            }

            using (var transaction = prepared.TransactionManager.StartTransaction())
            {
                // Parameters are written and committed in their own transaction, so the extents
                // read in the next stage reflect the new sizes.
                StandardPartParameterWriter.Apply((BlockReference)transaction.GetObject(referenceId, OpenMode.ForWrite), blockName, plan.Assignments);
                transaction.Commit();
            }

            Extents3d extents;
            using (var transaction = prepared.TransactionManager.StartTransaction())
            {
                var dynamic = (BlockReference)transaction.GetObject(referenceId, OpenMode.ForWrite);
                // Extents are read before conversion and compared after it within 1e-6 at each
                // corner. The static copy must keep the geometry the parameters produced and must
                // no longer be dynamic.
                extents = dynamic.GeometricExtents;
                dynamic.ConvertToStaticBlock();
                var staticExtents = dynamic.GeometricExtents;
                if (dynamic.IsDynamicBlock || extents.MinPoint.DistanceTo(staticExtents.MinPoint) > 1e-6 || extents.MaxPoint.DistanceTo(staticExtents.MaxPoint) > 1e-6)
                {
                    throw new InvalidOperationException("转静态块后身份或几何范围不一致。");
                }
                transaction.Commit();
            }

            // This transaction only reads and is never committed. Disposing it discards nothing.
            using (var transaction = prepared.TransactionManager.StartTransaction())
            {
                StandardPartConstraintGuard.EnsureDetached(transaction, referenceId);
            }

            // All three conditions must hold, and the message reports each flag separately so the
            // failing one is visible.
            var unchanged = HashMatches(normalizedPath, expectedSha256);
            var activeUnchanged = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database == beforeDocument;
            var workingUnchanged = HostApplicationServices.WorkingDatabase == beforeWorking;
            if (!unchanged || !activeUnchanged || !workingUnchanged)
            {
                throw new InvalidOperationException($"准备期间状态已变化：模板={unchanged}，活动图纸={activeUnchanged}，工作库={workingUnchanged}。");
            }
            return new StandardPartPreparedInstance(prepared, referenceId, blockName, extents);
        }
        catch
        {
            // Only the scratch database is released here. On success, ownership passes to the
            // returned instance instead.
            prepared.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns false for a missing file instead of throwing. Otherwise it compares the uppercase
    /// hex SHA-256 of the file with the expected digest ignoring case, so a lowercase digest also
    /// matches.
    /// </summary>
    private static bool HashMatches(string path, string expected)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        using var stream = File.OpenRead(path);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expected, StringComparison.OrdinalIgnoreCase);
    }

}
