/*
 * Defines the JSON-bound argument records for drawing a row of standard parts, plus the encode and
 * decode steps that share one set of serializer options. Decode rejects a non-object payload or
 * one with duplicate fields, deserializes it, then checks items, boxes, relation and spacing in
 * that order, stopping at the first failure. If a check after deserialization fails, the out value
 * still holds the record, so only a validated result makes it usable.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record LayoutBox(
    [property: JsonRequired] double Left,
    [property: JsonRequired] double Bottom,
    [property: JsonRequired] double Right,
    [property: JsonRequired] double Top)
{
    [JsonIgnore]
    public bool Valid => new[] { Left, Bottom, Right, Top }.All(v => double.IsFinite(v) && Math.Abs(v) <= 1e9) &&
        Left < Right && Bottom < Top;

    /// <summary>
    /// Strict comparisons mean boxes that only share an edge do not overlap.
    /// </summary>
    public bool Overlaps(LayoutBox other) => Left < other.Right && other.Left < Right && Bottom < other.Top && other.Bottom < Top;
    /// <summary>
    /// The 1e-9 tolerance lets a box whose edge is off by rounding still count as contained.
    /// </summary>
    public bool Contains(LayoutBox other) => other.Left >= Left - 1e-9 && other.Right <= Right + 1e-9 && other.Bottom >= Bottom - 1e-9 && other.Top <= Top + 1e-9;
}

public sealed record PartRowItem([property: JsonRequired] string Id, int Count = 1);

public sealed record PartRowArguments(
    [property: JsonRequired] PartRowItem[] Items,
    [property: JsonRequired] LayoutBox Region,
    [property: JsonRequired] LayoutBox Anchor,
    string Relation = "below",
    double Gap = 10,
    double Spacing = 10,
    LayoutBox[]? Avoid = null);

public static class StandardPartRowTool
{
    public const string Id = "standard.builtin.row";
    public const int MaximumParts = 12;

    public static System.Text.Json.JsonElement Encode(PartRowArguments arguments) =>
        System.Text.Json.JsonSerializer.SerializeToElement(arguments, GeometryArguments.Options);

    public static ToolArgumentValidation Decode(System.Text.Json.JsonElement? payload, out PartRowArguments? arguments)
    {
        // Every failure uses the same code and appends the same suffix to its message.
        ToolArgumentValidation Fail(string message) => ToolArgumentValidation.Invalid("invalid_part_row", message + "；尚未绘图。");
        arguments = null;
        if (payload is not { ValueKind: System.Text.Json.JsonValueKind.Object } value || ToolCatalog.HasDuplicateFields(value))
            return Fail("标准件组参数无效");
        try
        {
            arguments = System.Text.Json.JsonSerializer.Deserialize<PartRowArguments>(value, GeometryArguments.Options);
        }
        catch (System.Text.Json.JsonException)
        {
            return Fail("标准件组参数格式错误或含未知字段");
        }
        var items = arguments?.Items;
        // JsonRequired only demands that a field is present, so an explicit null Region or Anchor
        // can still get here.
        if (items is not { Length: > 0 } || arguments!.Region is null || arguments.Anchor is null)
            return Fail("标准件组缺少配件、区域或参照视图");
        // Each count is limited to 1–10 and the total to 12, so two items of 7 each fail.
        if (items.Any(i => i is null || BuiltInStandardParts.Find(i.Id) is null || i.Count is < 1 or > 10) || items.Sum(i => i.Count) > MaximumParts)
            return Fail($"标准件组只能使用目录内规格，每种1至10件，合计不超过{MaximumParts}件");
        // A null Avoid passes, because `== true` treats a null result as no failure.
        if (!arguments.Region.Valid || !arguments.Anchor.Valid ||
            arguments.Avoid?.Any(b => b is null || !b.Valid) == true || (arguments.Avoid?.Length ?? 0) > 32)
            return Fail("标准件组的区域或避让范围无效");
        if (arguments.Relation is not ("below" or "above" or "left" or "right"))
            return Fail("标准件组方位只能是below、above、left或right");
        // The IsFinite checks come first because NaN would pass every range comparison.
        if (!double.IsFinite(arguments.Gap) || !double.IsFinite(arguments.Spacing) ||
            arguments.Gap < 0 || arguments.Spacing < 0 || arguments.Gap > 1_000_000 || arguments.Spacing > 1_000_000)
            return Fail("标准件组间距无效");
        return ToolArgumentValidation.Validated();
    }
}
