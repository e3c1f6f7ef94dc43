/*
 * Converts drawing.revolve.create arguments to and from JSON, with the same serializer options as
 * the other part tools, and holds the small shared values the other parts of RevolveDrawingTools
 * use: the offset of vertical dimension text from its dimension line and the number format of all
 * drawn and reported sizes.
 */
using System.Globalization;
using System.Text.Json;

namespace RenvaTro.Domain;

public static partial class RevolveDrawingTools
{
    /// <summary>
    /// Distance, before scaling, from a vertical dimension line to the centre of its text: the
    /// 0.875 mm text gap plus half the 3.5 mm text height of the GB dimension style, whose text
    /// sits above (left of) the line.
    /// </summary>
    public const double AlignedTextOffset = 2.625;

    /// <summary>At most three decimals in the invariant culture, so 12.0 prints as "12".</summary>
    public static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the same serializer options as Decode, so encoded arguments decode again with the same
    /// field names.
    /// </summary>
    public static JsonElement Encode(RevolveDrawingArguments p) => JsonSerializer.SerializeToElement(p, GeometryArguments.Options);

    public static ToolArgumentValidation Decode(JsonElement? data, out RevolveDrawingArguments? p)
    {
        p = null;
        try
        {
            // A missing payload and repeated field names get the same invalid_revolve message as a
            // type error.
            if (data is not { } arguments || ToolCatalog.HasDuplicateFields(arguments)) throw new JsonException();
            var decoded = JsonSerializer.Deserialize<RevolveDrawingArguments>(arguments, GeometryArguments.Options) ?? throw new JsonException();
            var validation = Validate(decoded);
            if (!validation.Valid) return validation;
            // p is set only on success; every failure path leaves it null.
            p = decoded;
            return ToolArgumentValidation.Validated();
        }
        catch (JsonException)
        {
            return ToolArgumentValidation.Invalid("invalid_revolve", "回转体参数类型不正确、缺少segments或含未知字段；尚未绘图。");
        }
    }
}
