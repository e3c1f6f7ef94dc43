/*
 * Undoes an aborted block transfer inside the caller's transaction, erasing only what the clone
 * mapping marks as created. It erases, in order: the cloned references for the given sources,
 * cloned block definitions, other cloned symbol table records, and any layer absent from the
 * pre-transfer snapshot. References are erased first so the definitions they use are no longer in
 * use. Any unexpected object stops the cleanup with an exception.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace RenvaTro.AutoCAD;

/// <summary>只删除本次 WBLOCK 复制形成的顶层符号表映射。</summary>
internal static class StandardPartTransferRecovery
{
    public static void EraseClonedObjects(Transaction transaction, IdMapping mapping, IReadOnlyCollection<ObjectId> sourceReferences, IReadOnlySet<ObjectId> existingLayers, LayerTable layerTable)
    {
        ArgumentNullException.ThrowIfNull(transaction); ArgumentNullException.ThrowIfNull(mapping);
        ArgumentNullException.ThrowIfNull(sourceReferences); ArgumentNullException.ThrowIfNull(existingLayers); ArgumentNullException.ThrowIfNull(layerTable);
        // Only pairs that were actually cloned and have a target id count. Objects merely mapped
        // onto existing records are left alone.
        var toplevel = mapping.Cast<IdPair>().Where(pair => pair.IsCloned && !pair.Value.IsNull).ToArray();
        var root = sourceReferences.Select(mapping.Lookup).ToArray();
        // Every source reference must map to a cloned target, otherwise nothing at all is erased.
        if (root.Any(pair => !pair.IsCloned || pair.Value.IsNull)) throw new InvalidOperationException("复制后缺少主块参照映射，无法安全清理。");
        foreach (var pair in root)
        {
            if (transaction.GetObject(pair.Value, OpenMode.ForWrite) is not BlockReference instance) throw new InvalidOperationException("主映射不是块参照，拒绝清理。");
            instance.Erase(true);
        }
        foreach (var pair in toplevel)
        {
            // Type and erased state are checked on a read-only open first. A layout block aborts
            // the cleanup instead of being removed.
            if (transaction.GetObject(pair.Value, OpenMode.ForRead, true) is BlockTableRecord { IsErased: false } definition)
            {
                if (definition.IsLayout) throw new InvalidOperationException("复制映射意外包含布局块定义，拒绝清理。");
                ((BlockTableRecord)transaction.GetObject(pair.Value, OpenMode.ForWrite)).Erase(true);
            }
        }
        foreach (var pair in toplevel)
        {
            // Block definitions were handled in the previous pass, so this one covers the
            // remaining record types, such as layers and styles.
            if (transaction.GetObject(pair.Value, OpenMode.ForRead, true) is SymbolTableRecord { IsErased: false } record and not BlockTableRecord)
            {
                var erasable = (SymbolTableRecord)transaction.GetObject(pair.Value, OpenMode.ForWrite);
                erasable.Erase(true);
                if (!erasable.IsErased) throw new InvalidOperationException($"无法删除本次复制的符号表记录 {erasable.GetType().Name}『{erasable.Name}』。");
            }
        }
        foreach (ObjectId id in (SymbolTable)layerTable)
        {
            // Layers created by the transfer but missing from the mapping are caught here. This
            // relies on the caller filling existingLayers before the transfer.
            if (!existingLayers.Contains(id) && !id.IsErased)
            {
                var layer = (LayerTableRecord)transaction.GetObject(id, OpenMode.ForWrite);
                layer.Erase(true);
                if (!layer.IsErased) throw new InvalidOperationException($"无法删除本次复制附带创建的图层『{layer.Name}』。");
            }
        }
    }
}
