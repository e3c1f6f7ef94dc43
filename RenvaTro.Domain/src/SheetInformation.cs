/*
 * Checks the structured information block of a sheet plan (parts-list rows, technical-requirement
 * lines, text width, height and positions) and decodes the internal sheet-information call that
 * carries it. Decode parses and screens the JSON payload, then hands the plan to
 * SheetDrawingTools.Validate and returns that result. Validate runs its checks in a fixed order
 * and returns the first failure. A plan without an information block passes unchanged.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public sealed record SheetInformationArguments(
    [property: JsonRequired] SheetDrawingArguments Plan,
    string? FlangeReceiptId = null,
    string? BoltReceiptId = null,
    string? DimensionsReceiptId = null,
    string? ViewsReceiptId = null);

/// <summary>
/// Validates and normalizes structured sheet information.
/// </summary>
public static class SheetInformation
{
    /// <summary>
    /// Checks item sources, quantities, technical requirement text, text sizes and positions.
    /// </summary>
    public static ToolArgumentValidation Validate(SheetDrawingArguments plan)
    {
        // Every failure shares one error code and ends with the same not-drawn suffix, so callers
        // can tell the message apart from other tool errors.
        ToolArgumentValidation Fail(string message) =>
            ToolArgumentValidation.Invalid("invalid_sheet_information", message + "；尚未绘图。");

        var information = plan.Information;
        if (information is null)
        {
            return ToolArgumentValidation.Validated();
        }

        var items = information.Items ?? Array.Empty<SheetItem>();
        var requirements = information.TechnicalRequirements ?? Array.Empty<string>();

        if (items.Length == 0 && requirements.Length == 0)
        {
            return Fail("图纸信息至少需要明细行或技术要求");
        }

        // At most two rows, none null and none without a Row, and each source at most once.
        // Together with the source check below, this allows one flange row and one bolt-group row.
        if (items.Length > 2 || items.Any(i => i is null || i.Row is null)
                              || items.Select(i => i.Source).Distinct().Count() != items.Length)
        {
            return Fail("本轮支持法兰与螺栓组各一条明细，不能重复来源");
        }

        if (information.Balloons && items.Length == 0)
        {
            return Fail("球标必须关联本任务的明细行");
        }

        // The "%<" test rejects any line that contains a field-expression opener, so requirement
        // text is drawn as plain text.
        if (requirements.Length > 20
            || requirements.Any(n => string.IsNullOrWhiteSpace(n)
                                     || n.Length > 180
                                     || n.Any(char.IsControl)
                                     || n.Contains("%<", StringComparison.Ordinal)))
        {
            return Fail("技术要求最多20条，每条须为不含控制字符或字段表达式的非空文字，最多180字符");
        }

        if (!double.IsFinite(information.TechnicalWidth)
            || information.TechnicalWidth is < 20 or > 150
            || !double.IsFinite(information.TextHeight)
            || information.TextHeight is <= 0 or > 10)
        {
            return Fail("技术要求纸面宽度须为20至150mm，字高须为0至10mm之间的正数");
        }

        // Either a non-finite or too-distant requirement position, or any non-finite balloon
        // position, fails here.
        if (information.TechnicalPosition is { } position
            && (!position.IsFinite || Math.Abs(position.X) > 1e8 || Math.Abs(position.Y) > 1e8)
            || items.Any(i => i.BalloonPosition is { } balloon && !balloon.IsFinite))
        {
            return Fail("信息位置须为有限坐标，技术要求位置不超过一亿毫米");
        }

        var document = BomData.Empty();
        try
        {
            foreach (var item in items)
            {
                // A row may only cite an object this plan draws: "flange" needs plan.Flange, and
                // "bolts" needs both plan.Flange and plan.Bolts.
                if (item.Source is not ("flange" or "bolts") || plan.Flange is null || item.Source == "bolts" && plan.Bolts is null)
                {
                    return Fail("明细来源必须为本任务实际绘制的法兰或螺栓组");
                }

                // The flange counts as one object and the bolt group as one bolt per hole. With
                // HoleCount 8, a bolt row of "8" passes, "6" fails, and a blank quantity is filled
                // in as "8".
                var actual = item.Source == "flange" ? 1 : plan.Flange.HoleCount;
                if (!string.IsNullOrWhiteSpace(item.Row.Quantity)
                    && (!int.TryParse(item.Row.Quantity, out var supplied) || supplied != actual))
                {
                    return Fail($"{(item.Source == "flange" ? "法兰" : "螺栓组")}明细数量与实际对象数量{actual}不一致");
                }

                // Each row is added with the computed quantity. An ArgumentException from
                // BomData.Add is reported through the same failure path.
                document = BomData.Add(document, item.Row with
                {
                    Quantity = actual.ToString(CultureInfo.InvariantCulture)
                });
            }
        }
        catch (ArgumentException exception)
        {
            return Fail(exception.Message);
        }

        return ToolArgumentValidation.Validated();
    }

    public static ToolArgumentValidation Decode(JsonElement? payload, out SheetInformationArguments? arguments)
    {
        arguments = null;
        try
        {
            // A missing payload or a repeated field name is turned into a JsonException, so it
            // takes the same generic rejection as malformed JSON.
            if (payload is not { } element || ToolCatalog.HasDuplicateFields(element))
            {
                throw new JsonException();
            }

            arguments = JsonSerializer.Deserialize<SheetInformationArguments>(element, GeometryArguments.Options)
                        ?? throw new JsonException();
            // The plan and its information block are both required. Any receipt id that is given
            // must be a 32-digit hex Guid without hyphens ("N" format).
            if (arguments.Plan is null || arguments.Plan.Information is null
                                       || new[]
                                       {
                                           arguments.FlangeReceiptId,
                                           arguments.BoltReceiptId,
                                           arguments.DimensionsReceiptId,
                                           arguments.ViewsReceiptId
                                       }.Any(id => id is not null && !Guid.TryParseExact(id, "N", out _)))
            {
                throw new JsonException();
            }

            return SheetDrawingTools.Validate(arguments.Plan);
        }
        catch (JsonException)
        {
            return ToolArgumentValidation.Invalid("invalid_sheet_information", "内部图纸信息参数无效，未执行。");
        }
    }
}
