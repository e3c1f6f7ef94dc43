/*
 * Builds the built-in hex-bolt catalogue once from the single source table with the GB/T 5782 file
 * prefix. Every row is parsed, checked and given a unique specification id. Any bad row or count
 * throws InvalidDataException, which reaches callers as a TypeInitializationException on first
 * access to Parts.
 */
using System.Globalization;
using System.IO;

namespace RenvaTro.Domain;

internal static class Gb5782BoltTable
{
    internal static IReadOnlyList<BuiltInPart> Parts { get; } = Load();
    private static IReadOnlyList<BuiltInPart> Load()
    {
        var table=StandardPartSourceData.Tables.Single(t=>t.FileName.StartsWith("GB_T_5782-2025_",StringComparison.Ordinal));
        var result=new List<BuiltInPart>();var specifications=new HashSet<string>(StringComparer.Ordinal);string Format(double value)=>value.ToString("0.###",CultureInfo.InvariantCulture);
        // Only finite values above zero pass, parsed with the invariant culture.
        double Number(StandardPartSourceRow row,string key){if(!double.TryParse(row.Get(key),NumberStyles.Float,CultureInfo.InvariantCulture,out var value)||!double.IsFinite(value)||value<=0)throw new InvalidDataException($"GB/T 5782 源行{row.SourceRowNumber}字段 {key} 无法映射为正尺寸。");return value;}
        foreach(var row in table.Rows)
        {
            var diameter=Number(row,"d");var length=Number(row,"l");var width=Number(row,"s");var head=Number(row,"k");var thread=Number(row,"b");
            var grade=row.Get("grade") ?? throw new InvalidDataException($"GB/T 5782 源行{row.SourceRowNumber}缺少 grade 字段。");
            if(grade is not ("A"or"B")||!int.TryParse(row.Get("pdf_page"),out var sourcePage)||sourcePage is<7 or>12)throw new InvalidDataException($"GB/T 5782 源行{row.SourceRowNumber}的来源标签无法映射。");
            // For example, d 1.6 and l 12 give hex-bolt-m1p6x12-gb5782-v2, because trailing zeros
            // drop and the dot becomes p.
            var specification=$"hex-bolt-m{Format(diameter).Replace('.','p')}x{Format(length)}-gb5782-v2";
            if(!specifications.Add(specification)||diameter<=0||length<=thread||width<=diameter||head<=0)throw new InvalidDataException($"GB/T 5782 源行{row.SourceRowNumber}规格身份重复或几何字段无法构成目录实例。");
            result.Add(new BuiltInHexBoltPart(specification,$"M{Format(diameter)} × {Format(length)}",diameter,length,width,head,thread,$"standard-data:{table.FileName}#{row.SourceRowNumber};source-page:{sourcePage};grade:{grade}"));
        }
        // The load fails unless it yields exactly 289 bolts across 29 distinct diameters.
        if(result.Count!=289||result.OfType<BuiltInHexBoltPart>().Select(p=>p.Diameter).Distinct().Count()!=29)throw new InvalidDataException("螺栓规格表条目数不一致。");
        return Array.AsReadOnly(result.ToArray());
    }
}
