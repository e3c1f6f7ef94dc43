/*
 * Reads and writes title-block attribute text by tag, and refuses any block whose attributes do
 * not match the template exactly. Attributes builds the tag map and throws on unknown, duplicate,
 * field-bearing or multi-line attributes; Read and Apply both go through it. Apply merges the JSON
 * patch into the current values and recomputes them with the given scale. It then checks that
 * every patched tag and SCALE exist and that no involved layer is locked, and only then writes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>输入/输出都是模板语义字段（TAG → 文本）。</summary>
internal static class TitleAttributeAccess
{
    /// <summary>只收模板认识的单行属性。未知 TAG 或重复/格式化字段会遮蔽业务数据，故属于不安全图纸。</summary>
    private static Dictionary<string, AttributeReference> Attributes(BlockReference reference, Transaction tx)
    {
        var value = new Dictionary<string, AttributeReference>(StringComparer.Ordinal);
        foreach (ObjectId id in reference.AttributeCollection)
        {
            var attribute = (AttributeReference)tx.GetObject(id, OpenMode.ForRead);
            // Checks short-circuit, so TryAdd runs only for known tags; a second attribute with
            // the same tag fails TryAdd.
            if ((!TitleBlockData.Fields.Any(field => field.Tag == attribute.Tag) && attribute.Tag != DraftTitleGeometry.DisplayTag)
                || !value.TryAdd(attribute.Tag, attribute)
                || attribute.HasFields || attribute.IsMTextAttribute)
            {
                throw new CadOperationException("title_attributes_invalid", "标题属性有未知、重复 TAG 或字段格式，未修改。");
            }
        }
        return value;
    }

    public static IReadOnlyDictionary<string, string> Read(BlockReference reference, Transaction tx)
    {
        return new ReadOnlyDictionary<string, string>(Attributes(reference, tx)
            .ToDictionary(pair => pair.Key, pair => pair.Value.TextString, StringComparer.Ordinal));
    }

    public static void Apply(Database db, BlockReference reference, Transaction tx, JsonElement patch, double scale, bool additionalEnabled)
    {
        CadDrawingPreconditions.RequireWritableMillimeters(db, tx);
        var attributes = Attributes(reference, tx);
        // SCALE is left out of the merge input; its new text comes from the scale argument passed
        // below.
        var current = attributes.Where(pair => pair.Key != "SCALE").ToDictionary(pair => pair.Key, pair => pair.Value.TextString, StringComparer.Ordinal);
        var replacements = TitleBlockData.Read(TitleBlockData.Apply(current, patch, additionalEnabled), scale, additionalEnabled);
        // SCALE is always rewritten, even when the patch does not mention it.
        var tags = patch.EnumerateObject().Select(p => p.Name).Append("SCALE").ToArray();
        foreach (var tag in tags)
        {
            // Every check happens before any attribute is opened for write, so a missing tag or a
            // locked layer leaves the block untouched.
            if (!attributes.ContainsKey(tag)) { throw new CadOperationException("title_attribute_missing", "模板缺少标题属性：" + tag); }
        }
        foreach (var id in tags.Select(tag => attributes[tag].LayerId).Append(reference.LayerId))
        {
            if (((LayerTableRecord)tx.GetObject(id, OpenMode.ForRead)).IsLocked) { throw new CadOperationException("layer_locked", "标题栏或属性图层已锁定。"); }
        }
        var previous = HostApplicationServices.WorkingDatabase;
        try
        {
            // AdjustAlignment works against the working database, so it is switched temporarily;
            // finally restores it even if a write throws.
            HostApplicationServices.WorkingDatabase = db;
            foreach (var tag in tags)
            {
                AttributeReference attribute = attributes[tag];
                attribute.UpgradeOpen();
                attribute.TextString = replacements[tag];
                attribute.AdjustAlignment(db);
            }
        }
        finally { HostApplicationServices.WorkingDatabase = previous; }
    }
}
