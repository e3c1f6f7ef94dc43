/*
 * Maps user title-block keys to the standard tags and reconciles the part name with the
 * drawing-name field, throwing on conflicts.
 */
namespace RenvaTro.Domain;

/// <summary>把机器人友好的语义名映射为现有标题栏键</summary>
public static class ParametricPartTitle
{
    public static (string Name, Dictionary<string, string>? Title) Normalize(Dictionary<string, string>? title, string name, string defaultName)
    {
        if (title is null) return (name, null);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in title)
        {
            // "name" and "material" have fixed targets; other keys take a known tag's casing, and
            // unknown keys pass through as written.
            var canon = key.Equals("name", StringComparison.OrdinalIgnoreCase) ? "DWG_NAME"
                : key.Equals("material", StringComparison.OrdinalIgnoreCase) ? "MATERIAL"
                : TitleBlockData.Fields.FirstOrDefault(field => field.Tag.Equals(key, StringComparison.OrdinalIgnoreCase))?.Tag ?? key;
            // Two keys that map to the same tag may repeat only when they carry the same value.
            if (fields.TryGetValue(canon, out var existing) && existing != value)
                throw new ArgumentException("标题栏字段重复且内容不一致：" + canon);
            fields[canon] = value;
        }
        if (fields.TryGetValue("DWG_NAME", out var dwg))
        {
            // A default part name adopts the drawing name; a different explicit name conflicts.
            if (name == defaultName) name = dwg;
            else if (name != dwg) throw new ArgumentException("零件名称与标题栏图样名称不一致");
        }
        // The filled block is discarded; the returned fields are the normalized dictionary.
        TitleBlockData.Apply(TitleBlockData.Empty(), SheetDrawingTools.Encode(fields), false);
        return (name, fields);
    }
}
