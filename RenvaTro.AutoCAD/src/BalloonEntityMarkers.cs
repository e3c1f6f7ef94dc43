/*
 * Tags CAD entities as parts of a parts-list balloon and reads those tags back. Mark stores an
 * internal row id plus an instance id and component name as XData under two registered
 * applications. ReadTag parses that XData, and the public readers then check the component name,
 * the instance id format and the entity type. Any tagged entity that fails these checks throws, so
 * erase and renumber operations stop before touching anything. All methods work inside a
 * caller-supplied transaction, so every change commits or rolls back with it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Globalization;
using System.Numerics;

namespace RenvaTro.AutoCAD;

internal static class BalloonEntityMarkers
{
    /// <summary>
    /// IdentityApp holds exactly one string, the row id. ComponentApp holds two strings, the
    /// instance id and then the component name. ReadTag expects exactly this layout.
    /// </summary>
    public const string IdentityApp = "RENVATRO_BOM"; private const string ComponentApp = "RENVATRO_BOM_COMPONENT";
    private static readonly HashSet<string> Components = new(StringComparer.Ordinal) { "leader", "tip", "block" };
    /// <summary>
    /// InternalId is already parsed here, but InstanceId and Component are raw strings that callers
    /// still validate.
    /// </summary>
    private sealed record RawTag(Guid InternalId, string InstanceId, string Component);

    public static void Mark(Database database, Transaction transaction, Entity entity, Guid internalId, string instanceId, string component)
    {
        // All input is checked before anything is written, so an entity never receives a
        // half-valid tag. Ids use the 32-hex-digit "N" format, the same format the readers demand.
        if (internalId == Guid.Empty || !Guid.TryParseExact(instanceId, "N", out _) || !Components.Contains(component)) throw new ArgumentException("球标实体身份或组成部分无效。");
        // Both names are registered first because AutoCAD rejects XData that names an unregistered
        // application.
        EnsureApp(database, transaction, IdentityApp); EnsureApp(database, transaction, ComponentApp);
        using var data = new ResultBuffer(new TypedValue(1001, IdentityApp), new TypedValue(1000, internalId.ToString("N")), new TypedValue(1001, ComponentApp), new TypedValue(1000, instanceId), new TypedValue(1000, component));
        entity.XData = data;
    }

    /// <summary>
    /// This filters ReadAll, so a corrupted tag on any model-space entity aborts the call, even
    /// when that entity belongs to another row.
    /// </summary>
    public static IReadOnlyList<BalloonEntityMarker> ReadForRow(Database database, Transaction transaction, Guid internalId) => ReadAll(database, transaction).Where(marker => marker.InternalId == internalId).ToArray();

    public static IReadOnlyList<BalloonEntityMarker> ReadAll(Database database, Transaction transaction)
    {
        var blockTable=(BlockTable)transaction.GetObject(database.BlockTableId,OpenMode.ForRead);
        var modelSpace=(BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace],OpenMode.ForRead);
        var result=new List<BalloonEntityMarker>();
        // Only model space is scanned, so tagged entities in layouts or block definitions are
        // never found or erased.
        foreach(ObjectId id in modelSpace)
        {
            if(transaction.GetObject(id,OpenMode.ForRead) is not Entity entity)continue;
            RawTag? tag=ReadTag(entity);
            if(tag is null)continue;
            if(!Components.Contains(tag.Component) || !Guid.TryParseExact(tag.InstanceId,"N",out _) || !MatchesType(entity,tag.Component))
                throw new CadOperationException("balloon_entity_invalid","发现身份匹配但组成标记或实体类型无效的球标对象；为避免误删，操作已停止。");
            // The handle string identifies the entity for reporting, and the ObjectId is used to
            // reopen it later.
            result.Add(new BalloonEntityMarker(tag.InternalId,tag.InstanceId,tag.Component,entity.Handle.ToString(),id));
        }
        return result;
    }

    /// <summary>
    /// Untagged entities return null, but a tagged entity whose component differs from
    /// expectedComponent throws. For example, a tagged leader picked where a block is expected is
    /// an error.
    /// </summary>
    public static Guid? ReadSelectedIdentity(Entity entity, string expectedComponent)
    {
        RawTag? tag=ReadTag(entity);
        if(tag is null)return null;
        if(tag.Component!=expectedComponent || !Components.Contains(tag.Component) || !Guid.TryParseExact(tag.InstanceId,"N",out _) || !MatchesType(entity,tag.Component))
            throw new CadOperationException("balloon_entity_invalid","所选对象不是有效的本产品球标组成部分。");
        return tag.InternalId;
    }

    /// <summary>
    /// Returns null for a bad component or entity type instead of throwing, though ReadTag can
    /// still throw on damaged identity XData.
    /// </summary>
    public static Guid? ReadAnyIdentity(Entity entity) { var tag=ReadTag(entity); return tag!=null && Components.Contains(tag.Component) && Guid.TryParseExact(tag.InstanceId,"N",out _) && MatchesType(entity,tag.Component) ? tag.InternalId : null; }

    public static string ReadSequence(Database database, Transaction transaction, BalloonEntityMarker marker)
    {
        if (marker.Component != "block") throw new ArgumentException("只能读取球标块参照的序号属性。", nameof(marker));
        AttributeReference[] attributes=((BlockReference)transaction.GetObject(marker.ObjectId,OpenMode.ForRead)).AttributeCollection.Cast<ObjectId>().Select(id=>transaction.GetObject(id,OpenMode.ForRead)).OfType<AttributeReference>().Where(attribute=>attribute.Tag=="SEQ").ToArray();
        // Fields and multiline attributes are rejected so that TextString is the plain sequence
        // value.
        if (attributes.Length != 1 || attributes[0].HasFields || attributes[0].IsMTextAttribute) throw new CadOperationException("balloon_attribute_invalid", "球标序号属性缺失或无效，操作已停止。");
        return attributes[0].TextString;
    }

    public static int EraseForRow(Database database, Transaction transaction, Guid internalId)
    {
        var markers = ReadForRow(database, transaction, internalId);
        // Erasure happens inside the caller's transaction, so aborting it restores every part. The
        // result is zero when the row has no tagged parts.
        foreach (var marker in markers) ((Entity)transaction.GetObject(marker.ObjectId, OpenMode.ForWrite)).Erase(true);
        return markers.Count;
    }

    public static int SynchronizeSequence(Database database, Transaction transaction, Guid internalId, string sequence)
    {
        // The number must be canonical. "12" passes, but "012" and "+12" fail the round-trip
        // comparison, and "0" fails the positivity check. BigInteger keeps very long digit strings
        // from overflowing.
        if (!BigInteger.TryParse(sequence, out BigInteger parsed) || parsed <= 0 || parsed.ToString(CultureInfo.InvariantCulture) != sequence) throw new CadOperationException("invalid_bom_data", "球标序号必须是规范正整数。");
        // Only block parts carry the number, so leaders and tips are skipped.
        BalloonEntityMarker[] markers=ReadForRow(database,transaction,internalId).Where(marker=>marker.Component=="block").ToArray();
        foreach(BalloonEntityMarker marker in markers)
        {
            BlockReference block=(BlockReference)transaction.GetObject(marker.ObjectId,OpenMode.ForWrite);
            AttributeReference[] attributes=block.AttributeCollection.Cast<ObjectId>().Select(id=>transaction.GetObject(id,OpenMode.ForRead)).OfType<AttributeReference>().Where(item=>item.Tag=="SEQ").ToArray();
            if(attributes.Length!=1||attributes[0].HasFields||attributes[0].IsMTextAttribute)throw new CadOperationException("balloon_attribute_invalid","球标序号属性缺失或无效，操作已停止。");
            AttributeReference attribute=attributes[0];
            // The attribute was opened for read while filtering and must be upgraded before its
            // text can change.
            attribute.UpgradeOpen();
            attribute.TextString=sequence;
            // PlaceNumber is called after TextString is set, so it receives the attribute with its
            // new text.
            BalloonEntityExecutor.PlaceNumber(database,transaction,block,attribute);
        }
        return markers.Length;
    }

    private static RawTag? ReadTag(Entity entity)
    {
        using ResultBuffer? data = entity.XData; TypedValue[]? values = data?.AsArray(); if (values == null) return null;
        string? currentApp = null; var records=new Dictionary<string,List<string>>(StringComparer.Ordinal);
        // Each 1001 value starts an application section, and the 1000 strings that follow go into
        // that section. Strings before any 1001 are ignored. A repeated section for either of the
        // two balloon applications throws.
        foreach(var value in values) { if(value.TypeCode==1001){currentApp=value.Value as string;if(currentApp!=null && !records.TryAdd(currentApp,new())&&currentApp is IdentityApp or ComponentApp)throw new CadOperationException("balloon_entity_invalid","球标实体包含重复 XData 应用标记。");}else if(value.TypeCode==1000&&currentApp!=null) records[currentApp].Add(value.Value as string ?? "");}
        // An entity with no identity section is not a balloon part, even if a component section
        // exists.
        if (!records.TryGetValue(IdentityApp,out var identity)) return null;
        if (identity.Count != 1 || !Guid.TryParseExact(identity[0], "N", out Guid internalId)) throw new CadOperationException("balloon_entity_invalid", "球标实体 internal_id 标记损坏，操作已停止。");
        // Exactly two strings are required, the instance id followed by the component name.
        if (!records.TryGetValue(ComponentApp,out var component)||component.Count!=2) throw new CadOperationException("balloon_entity_invalid","球标实体组成标记缺失或损坏，操作已停止。");
        return new RawTag(internalId,component[0],component[1]);
    }
    /// <summary>
    /// A tip can be a point or a polyline. Any unknown component name does not match.
    /// </summary>
    private static bool MatchesType(Entity entity, string component) => component switch{"leader"=>entity is Line,"tip"=>entity is DBPoint||entity is Polyline,"block"=>entity is BlockReference,_=>false};

    private static void EnsureApp(Database database, Transaction transaction, string name)
    {
        // The table is opened for read and upgraded only when the name is missing. The new record
        // is added to the transaction so that it commits with the caller's other changes.
        var table=(RegAppTable)transaction.GetObject(database.RegAppTableId,OpenMode.ForRead); if(table.Has(name))return; table.UpgradeOpen(); using var record=new RegAppTableRecord{Name=name}; ((SymbolTable)table).Add(record); transaction.AddNewlyCreatedDBObject(record,true);
    }
}
