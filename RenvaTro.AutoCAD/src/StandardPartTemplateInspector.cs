/*
 * Opens a quarantined template.dwg in a side database and lists every named dynamic-block property
 * found on block references in model space. It also counts every block reference it sees there.
 * Each property is reported with the same candidate fields the writer rebuilds later: kind, units,
 * read-only flag and allowed values. That lets the writer compare them at write time. The working
 * database is swapped during the scan and restored afterwards.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>只读检查位于隔离区的模板 DWG。</summary>
internal static class StandardPartTemplateInspector
{
    public static TemplateInspection Inspect(string stagedTemplatePath)
    {
        var path = Path.GetFullPath(stagedTemplatePath);
        // The path is made absolute first. Only an existing file named template.dwg, in any case,
        // is accepted.
        if (!string.Equals(Path.GetFileName(path), "template.dwg", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            throw new ArgumentException("只能检查已复制到隔离区的 template.dwg。", nameof(stagedTemplatePath));
        // The database is built without a default drawing, and CloseInput(true) loads everything
        // before the file is released.
        using var database = new Database(false, true);
        database.ReadDwgFile(path, FileOpenMode.OpenForReadAndReadShare, false, "");
        database.CloseInput(true);
        if (database.NeedsRecovery) throw new InvalidOperationException("模板 DWG 需要恢复，拒绝分析。");
        var previousWorkingDatabase = HostApplicationServices.WorkingDatabase;
        try
        {
            // Properties are read with this database as the working database. The finally block
            // restores the previous one even when reading throws.
            HostApplicationServices.WorkingDatabase = database;
            using var transaction = database.TransactionManager.StartTransaction();
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            var model = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            var visibleCount = 0; var parameters = new List<TemplateParameterCandidate>();
            foreach (ObjectId id in model)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference reference) continue;
                // The count includes every block reference, whether dynamic or not.
                visibleCount++;
                if (!reference.IsDynamicBlock) continue;
                // The name comes from the dynamic block definition rather than the block the
                // reference directly points to.
                var blockName = ((SymbolTableRecord)transaction.GetObject(reference.DynamicBlockTableRecord, OpenMode.ForRead)).Name;
                foreach (DynamicBlockReferenceProperty parameter in reference.DynamicBlockReferencePropertyCollection)
                {
                    if (string.IsNullOrWhiteSpace(parameter.PropertyName)) continue;
                    // This mapping mirrors the writer's KindOf. If the two diverge, the writer's
                    // kind check rejects the parameter.
                    var kind = parameter.Value switch { string => StandardPartCadValueKind.String, double => StandardPartCadValueKind.Double, short => StandardPartCadValueKind.Int16, int => StandardPartCadValueKind.Int32, bool => StandardPartCadValueKind.Boolean, _ => StandardPartCadValueKind.Unknown };
                    parameters.Add(new TemplateParameterCandidate(blockName, parameter.PropertyName, Convert.ToString(parameter.Value, CultureInfo.InvariantCulture) ?? "", parameter.ReadOnly, kind, parameter.UnitsType.ToString(),
                        parameter.GetAllowedValues().Cast<object>().Select(allowed => Convert.ToString(allowed, CultureInfo.InvariantCulture) ?? "").ToArray()));
                }
            }
            return new TemplateInspection(visibleCount, parameters.ToArray());
        }
        finally { HostApplicationServices.WorkingDatabase = previousWorkingDatabase; }
    }
}
