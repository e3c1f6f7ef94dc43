/*
 * Checks stored part design records by their Kind and rebuilds drawings from the valid ones.
 * Problem returns a user-facing message, or null when the record is usable. Redraw calls Problem
 * first and only then sends the record to the builder for its kind, so a bad record surfaces as an
 * ArgumentException carrying that message.
 */
using System.Text.Json;

namespace RenvaTro.Domain;

// 复制零件和历史设计条件记录的检查/重画入口。
public static class PartDesigns
{
    public static string? Problem(PartDesign design)
    {
        try
        {
            switch (design.Kind)
            {
                case "gearbox-shaft":
                {
                    // Shaft records are valid when ShaftDesignRequest.Stored parses them;
                    // otherwise its error text is returned.
                    return ShaftDesignRequest.Stored(design, out var error) is null ? error : null;
                }
                case BearingParts.SleeveKind:
                    // Sleeve and cap records only need to deserialize. A null result is turned
                    // into a JsonException, so it yields the same invalid-record message as
                    // malformed JSON.
                    return (JsonSerializer.Deserialize<SleeveInput>(design.Input, GeometryArguments.Options) ?? throw new JsonException()) is { } ? null : null;
                case BearingParts.CapKind:
                    return (JsonSerializer.Deserialize<EndCapInput>(design.Input, GeometryArguments.Options) ?? throw new JsonException()) is { } ? null : null;
                case "sentence-gear":
                case "sentence-bend":
                case "sentence-plate":
                case "sentence-flange":
                {
                    var text = PartSentenceEdit.Text(design);
                    // Sentence records are valid only with text of 1 to 1000 characters.
                    return text is null or { Length: <= 0 } or { Length: > 1000 } ? "需求表记录无效" : null;
                }
                default:
                    return "设计条件类型不认识：" + design.Kind;
            }
        }
        catch (JsonException) { return "设计条件记录无效"; }
    }

    public static RevolveDrawingArguments Redraw(PartDesign design)
    {
        var error = Problem(design);
        if (error is not null) throw new ArgumentException(error);
        // A NotSupportedException raised inside the dispatch is rethrown as an ArgumentException
        // with the same message, so callers handle one exception type.
        try
        {
            return design.Kind switch
            {
                BearingParts.SleeveKind => BearingParts.Sleeve(JsonSerializer.Deserialize<SleeveInput>(design.Input, GeometryArguments.Options)!).Drawing,
                BearingParts.CapKind => BearingParts.Cap(JsonSerializer.Deserialize<EndCapInput>(design.Input, GeometryArguments.Options)!).Drawing,
                "sentence-gear" or "sentence-flange" => PartSentenceEdit.RedrawRevolve(design),
                _ => ShaftDesignRequest.Redraw(design),
            };
        }
        catch (NotSupportedException e) { throw new ArgumentException(e.Message); }
    }
}
