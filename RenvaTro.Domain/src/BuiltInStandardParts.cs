/*
 * Builds one read-only catalog of built-in standard parts from a hand-entered bolt family and many
 * source tables, and the static constructor rejects the whole type if ids collide or dimensions
 * are out of range. Lookups go through Find, which searches the current items and then the old and
 * v2-renamed bolts. Closest turns a free-form id or request into a shape (standard number, words,
 * diameter, length) and scores every catalog part against it. RepairPlan uses Decode to skip
 * insert steps that are already valid and rewrites the others with Closest's pick, adding a note
 * when the size was missing or differs. Decode is the strict gate for insert arguments.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

/// <summary>
/// The built-in mechanical standard-part catalog. The checked-in database generated from published
/// standards supersedes the hand-entered preset tables, while existing ids and required dimensions
/// remain available for compatibility and validation.
/// </summary>
public static class BuiltInStandardParts
{
    /// <summary>Catalog-specific argument schema. Neither the model nor a saved plan may choose geometry.</summary>
    public const string InsertId = "standard.builtin.insert";

    /// <summary>First built-in part family: ISO 4014 / GB/T 5782 hexagon-head bolts.</summary>
    public const string HexBoltFamilyId = "hex-head-bolt";

    private const string ReviewNotice = "已录入标准件目录，按所选规格生成图形。";

    /// <summary>
    /// Static property initializers run in textual order, so this must stay above LegacyItems,
    /// which reads it, just as Items must stay above Families.
    /// </summary>
    private static IReadOnlyList<BuiltInPartFamily> SourceFamilies { get; } = [
        new(
            HexBoltFamilyId,
            "螺栓",
            "六角头螺栓",
            "GB/T 5782",
            ReviewNotice,
            [
                new BuiltInHexBoltPart("hex-bolt-m8x60-v1", "M8 × 60", 8, 60, 13, 5.3, 22.0, "https://www.accu.co.uk/metric-hexagon-bolts/481044-SEB-M8-60-V2-A4"),
                new BuiltInHexBoltPart("hex-bolt-m10x60-v1", "M10 × 60", 10, 60, 16, 6.4, 26.0, "https://www.accu.co.uk/metric-hexagon-bolts/615846-SEBB-M10-60-A4-80"),
                new BuiltInHexBoltPart("hex-bolt-m12x40-v1", "M12 × 40", 12, 40, 18, 7.5, 30.0, "https://www.accu.co.uk/metric-hexagon-bolts/615958-SEBB-M12-40-A4-80"),
                new BuiltInHexBoltPart("hex-bolt-m12x50-v1", "M12 × 50", 12, 50, 18, 7.5, 30.0, "https://www.accu.co.uk/metric-hexagon-bolts/392233-SEBB-M12-50-A4"),
                new BuiltInHexBoltPart("hex-bolt-m12x60-v1", "M12 × 60", 12, 60, 18, 7.5, 30.0, "https://www.accu.co.uk/metric-hexagon-bolts/392243-SEBB-M12-60-A2"),
                new BuiltInHexBoltPart("hex-bolt-m16x60-v1", "M16 × 60", 16, 60, 24, 10.0, 38.0, "https://accu-components.com/us/metric-hexagon-bolts/481094-SEB-M16-60-V2-A2")
            ])
    ];

    /// <summary>The original bolt ids, kept for already-adopted sessions.</summary>
    public static IReadOnlyList<BuiltInPart> LegacyItems { get; } = Array.AsReadOnly(
        SourceFamilies.SelectMany(f => f.Parts).ToArray());

    /// <summary>
    /// The original bolts under their v2 ids. They stay findable while sessions adopted under that
    /// release keep generating their original geometry.
    /// </summary>
    public static IReadOnlyList<BuiltInPart> HistoricalV2Items { get; } = Array.AsReadOnly(
        LegacyItems.OfType<BuiltInHexBoltPart>()
            .Select(p =>
            {
                // Drops the last two characters and appends v2, so "hex-bolt-m8x60-v1" becomes
                // "hex-bolt-m8x60-v2"; this relies on every source id ending in a two-character
                // suffix.
                return p with { Id = p.Id[..^2] + "v2" };
            }).ToArray());

    /// <summary>The unified machine-standard catalog.</summary>
    public static IReadOnlyList<BuiltInPart> Items { get; } = Array.AsReadOnly(
        Gb5782BoltTable.Parts
            .Concat(BuiltInSourceHexBolts.Items)
            .Concat(BuiltInSocketHeadScrews.Items)
            .Concat(BuiltInPlainWashers.AllItems)
            .Concat(BuiltInHexNuts.Items)
            .Concat(BuiltInRoundNuts.Items)
            .Concat(BuiltInORings.Items)
            .Concat(BuiltInStraightPins.Items)
            .Concat(BuiltInParallelKeys.Items)
            .Concat(BuiltInDeepGrooveBearings.Items)
            .Concat(BuiltInSlottedSpringPins.Items)
            .Concat(BuiltInRemainingSourceParts.Items)
            .Concat(BuiltInMachineScrews.Items)
            .ToArray());

    /// <summary>
    /// Families of the <see cref="Items"/>. GB/T 5782 remains the original
    /// compatibility table; the checked-in source families harvested from auditable published drawings
    /// are appended without weakening any existing family/size identity guard.
    /// </summary>
    public static IReadOnlyList<BuiltInPartFamily> Families { get; } = Array.AsReadOnly(SourceFamilies
        .Select(f => f with { Parts = Array.AsReadOnly(Items.Where(p => p.FamilyId == f.Id).ToArray()) })
        .Concat(BuiltInSourceHexBolts.Families)
        .Concat(new[] { BuiltInSocketHeadScrews.Family })
        .Concat(BuiltInPlainWashers.Families)
        .Concat(BuiltInHexNuts.Families)
        .Concat(new[] { BuiltInRoundNuts.Family })
        .Concat(new[] { BuiltInORings.Family })
        .Concat(new[] { BuiltInParallelKeys.Family })
        .Concat(new[] { BuiltInDeepGrooveBearings.Family })
        .Concat(new[] { BuiltInSlottedSpringPins.Family })
        .Concat(BuiltInStraightPins.Families)
        .Concat(BuiltInRemainingSourceParts.Families)
        .Concat(BuiltInMachineScrews.Families)
        .ToArray());

    /// <summary>
    /// Runs after every initializer above, and a throw here makes any later use of the class fail,
    /// so a bad table stops the catalog from loading at all.
    /// </summary>
    static BuiltInStandardParts()
    {
        // Ordinal comparison, so ids that differ only in case count as distinct.
        var duplicateFamilies = Families.Select(f => f.Id).Distinct(StringComparer.Ordinal).Count() !=
            Families.Count;
        var duplicateItems = Items.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() !=
            Items.Count;
        // Each family needs at least one part, and each part must point back to its family, carry
        // a non-blank source URL, and have finite, positive dimensions in mm, degrees or no unit.
        var invalidFamily = Families.Any(f => f.Parts.Count == 0 || f.Parts.Any(part =>
            part.FamilyId != f.Id || string.IsNullOrWhiteSpace(part.SourceUrl) ||
            part.Dimensions.Any(dimension => dimension.Unit is not (null or "mm" or "°") ||
                !double.IsFinite(dimension.Millimeters) || dimension.Millimeters <= 0)));
        // Each washer must pass the washer table's own catalog check.
        var invalidWasher = Items.OfType<BuiltInPlainWasherPart>()
            .Where(p => !BuiltInPlainWashers.MatchesCatalog(p)).ToArray();
        // The head must be wider than the shank, the thread no longer than the bolt, and the head
        // shorter than the bolt; a null pitch passes because the pattern never matches null;
        // Take(6) only bounds the error message.
        var invalidBolt = Items.OfType<BuiltInHexBoltPart>()
            .Where(bolt => bolt.HeadAcrossFlats <= bolt.Diameter || bolt.ThreadLength > bolt.Length ||
                bolt.HeadHeight >= bolt.Length || bolt.Diameter <= 0 ||
                bolt.ThreadPitch is <= 0)
            .Take(6).ToArray();
        if (duplicateFamilies || duplicateItems || invalidFamily || invalidWasher.Length > 0 ||
            invalidBolt.Length > 0)
        {
            // The message lists up to 12 duplicated ids and the measured values of each failing
            // bolt.
            throw new InvalidOperationException(
                $"内置标准件目录定义无效：duplicateFamilies={duplicateFamilies}, duplicateItems={string.Join(',', Items.GroupBy(p => p.Id, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key).Take(12))}, invalidFamily={invalidFamily}, invalidWasher={string.Join(',', invalidWasher.Select(p => p.Id))}, invalidBolt={string.Join(';', invalidBolt.Select(p => $"{p.Id}[d={p.Diameter},L={p.Length},s={p.HeadAcrossFlats},k={p.HeadHeight},b={p.ThreadLength},P={p.ThreadPitch}]"))}。");
        }
    }

    /// <summary>Found in the current catalog or, for still-adopted sessions, a historical one.</summary>
    public static BuiltInPart? Find(string id) =>
        Items.Concat(LegacyItems).Concat(HistoricalV2Items).SingleOrDefault(item => item.Id == id);

    /// <summary>
    /// Invariant culture makes "2.5" parse the same on every machine; the regex groups passed in
    /// always hold digits.
    /// </summary>
    static double SizeNumber(string text) => double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Standard is the digit run after "gb", or an empty string when none is found; callers test
    /// its length rather than null.
    /// </summary>
    private sealed record IdShape(string Standard, HashSet<string> Words, double? Diameter, double? Length);

    /// <summary>
    /// Accepts "gb", an optional ASCII or full-width slash and an optional "t", then two or more
    /// digits, so "gb/t5782" and "gb5782" both yield "5782".
    /// </summary>
    private static readonly Regex StandardPattern = new("gb\\s*[/／]?\\s*t?\\s*(\\d{2,})", RegexOptions.CultureInvariant);
    /// <summary>
    /// An m or d at the start or after a non-letter, then a number, so "hex-bolt-m8x60-v1" gives 8
    /// while the "d" inside a word is ignored.
    /// </summary>
    private static readonly Regex DiameterPattern = new("(?:^|[^a-z])[md]\\s*(\\d+(?:\\.\\d+)?)", RegexOptions.CultureInvariant);
    /// <summary>
    /// The first branch is anchored at the diameter letter and reads "m8x60" as 60 through group 1;
    /// the second reads a later "-l40" as 40 through group 2.
    /// </summary>
    private static readonly Regex LengthPattern = new("^[md]\\s*\\d+(?:\\.\\d+)?\\s*[x×*]\\s*(\\d+(?:\\.\\d+)?)|[-_\\s]l\\s*(\\d+(?:\\.\\d+)?)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Gives Chinese request text English words that the catalog ids share; matching is by
    /// substring, so a longer term also fires its shorter parts, and a round-nut term adds both
    /// "round" and "nut".
    /// </summary>
    private static readonly ValueTuple<string, string>[] ChineseWords =
    {
        ("内六角", "socket"), ("六角", "hex"), ("螺栓", "bolt"), ("螺钉", "screw"), ("螺丝", "screw"),
        ("盘头", "pan"), ("十字", "cross"), ("沉头", "countersunk"), ("开槽", "slotted"), ("紧定", "set"), ("螺母", "nut"),
        ("薄", "thin"), ("圆螺母", "round"), ("垫圈", "washer"), ("垫片", "washer"), ("平垫", "plain"), ("倒角", "chamfered"),
        ("弹簧", "spring"), ("弹垫", "spring"), ("止动", "tab"), ("圆柱销", "cylindrical"), ("圆锥销", "taper"),
        ("开口销", "cotter"), ("挡圈", "retaining"), ("螺柱", "stud"), ("O形圈", "oring"), ("密封圈", "oring")
    };
    /// <summary>
    /// Fragments left by splitting on non-letters, such as "m" from "m8", "x" from "8x60" and "v"
    /// from "v1", that would otherwise count as shared words.
    /// </summary>
    private static readonly HashSet<string> IdNoise = new(StringComparer.Ordinal)
    {
        "gb", "gbt", "v", "r", "l", "m", "d", "x", "p", "psource", "a", "type"
    };
    /// <summary>
    /// Shapes of all Items, built on the first Closest call that gets past the diameter check;
    /// Items never changes after type initialization.
    /// </summary>
    private static IReadOnlyList<(BuiltInPart Part, IdShape Shape)>? _shapes;

    private static IdShape Shape(string id)
    {
        // Lowercases first so the patterns only need lowercase letters, then turns a p between
        // digits into a decimal point, so "m2p5" reads as 2.5.
        var lower = Regex.Replace(id.ToLowerInvariant(), "(?<=\\d)p(?=\\d)", ".");
        var standard = StandardPattern.Match(lower);
        var diameterMatch = DiameterPattern.Match(lower);
        double? diameter = null;
        double? length = null;
        if (diameterMatch.Success)
        {
            // DiameterPattern may have consumed the non-letter before m or d; skipping it makes
            // fromDiameter start at the letter that LengthPattern's first branch anchors to, so
            // "-m8x60" becomes "m8x60".
            var dimensionLead = lower[diameterMatch.Index] is 'm' or 'd' ? 0 : 1;
            var fromDiameter = lower[(diameterMatch.Index + dimensionLead)..];
            // Length is only searched for after a diameter, so an id without a diameter never gets
            // a length.
            var lengthMatch = LengthPattern.Match(fromDiameter);
            if (lengthMatch.Success) length = SizeNumber(lengthMatch.Groups[1].Success ? lengthMatch.Groups[1].Value : lengthMatch.Groups[2].Value);
        }
        // "hex-bolt-m8x60-v1" splits into hex, bolt, m, x and v, and after noise removal keeps
        // only hex and bolt.
        var words = Regex.Split(lower, "[^a-z]+").Where(w => w.Length > 0 && !IdNoise.Contains(w))
            .ToHashSet(StringComparer.Ordinal);
        foreach (var (Chinese, Replacement) in ChineseWords) if (lower.Contains(Chinese, StringComparison.Ordinal)) words.Add(Replacement);
        // Every shape containing socket also carries head, so a socket request and a socket-head
        // catalog id line up on both words.
        if (words.Contains("socket")) words.Add("head");
        return new IdShape(standard.Success ? standard.Groups[1].Value : "", words,
            diameterMatch.Success ? SizeNumber(diameterMatch.Groups[1].Value) : null, length);
    }

    /// <summary>
    /// The nearest catalog part to a hallucinated id: among catalog parts with the same drive-head
    /// family and the closest diameter, the one whose length matches best. Null when nothing nearby
    /// exists.
    /// </summary>
    public static BuiltInPart? Closest(string id)
    {
        // Also covers a null argument, which RepairPlan passes when a step has no string id or no
        // request was given.
        if (string.IsNullOrWhiteSpace(id)) return null;
        // An exact id wins outright, including legacy and v2 ids.
        if (Find(id) is { } exact) return exact;
        var wanted = Shape(id);
        // A size-less request such as a bare screw word gets the pan and cross words added and a
        // default M6 × 20 size, so it can still be scored.
        if (wanted.Diameter is not { } d && wanted.Words.Count > 0)
        {
            if (wanted.Words.SetEquals(["screw"]))
                wanted.Words.UnionWith(["pan", "cross"]);
            wanted = wanted with { Diameter = 6, Length = 20 };
        }
        // Neither a diameter nor any words: nothing to match on.
        if (wanted.Diameter is not { } diameter) return null;
        _shapes ??= Items.Select(part => (Part: part, Shape: Shape(part.Id))).ToArray();
        // Parts whose ids yield no standard and no words cannot be matched and are skipped; MinBy
        // over an empty sequence gives a default tuple whose Part is null.
        var best = _shapes.Where(item => item.Shape.Standard.Length > 0 || item.Shape.Words.Count > 0)
            .MinBy(item => Distance(item.Shape));
        if (best.Part is null) return null;
        var overlap = wanted.Words.Count(best.Shape.Words.Contains);
        // The winner is only accepted if the standard agrees or at least one word is shared, so a
        // bare "m8" with no words returns null.
        return wanted.Standard.Length > 0 && best.Shape.Standard == wanted.Standard || overlap > 0
            ? best.Part
            : null;

        // Weights rank standard mismatch (1e7) over each missing word (1e6) over each mm of
        // diameter (1000) over each mm of length (1); for "gb5782 m10x55", a gb5782 M10 × 60
        // scores 5 and an M12 × 50 scores 2005. A candidate without a diameter is treated as 1000
        // mm.
        double Distance(IdShape candidate) =>
            (wanted.Standard.Length > 0 && candidate.Standard == wanted.Standard ? 0.0 : 1e7) +
            (wanted.Words.Count - wanted.Words.Count(candidate.Words.Contains)) * 1e6 +
            Math.Abs((candidate.Diameter ?? 1e3) - diameter) * 1000 +
            (wanted.Length is { } length && candidate.Length is { } candidateLength
                ? Math.Abs(candidateLength - length) : 0);
    }

    /// <summary>
    /// Post-condition on a plan that calls the built-in catalog: a plan that named a concrete catalog
    /// id keeps it; an unresolved id is replaced by the closest catalog part found from the id, else
    /// from the request, with a note when the size was not given or differs from what was asked for.
    /// Plans that never touch the catalog are returned untouched. Malformed JSON is also returned
    /// untouched so schema validation can still report its precise preset violation.
    /// </summary>
    public static string RepairPlan(string planJson, List<string> notes, string? request = null)
    {
        // Only JsonException is caught; parse failures land there.
        try
        {
            // Anything other than an object with a steps array leaves the plan as it is.
            if (JsonNode.Parse(planJson) is not JsonObject root ||
                root["steps"] is not JsonArray steps)
                return planJson;

            // Unchanged plans are returned as the original string, not re-serialized.
            var changed = false;
            foreach (var step in steps.OfType<JsonObject>())
            {
                // Only steps whose toolId is exactly InsertId are examined; other tools and
                // non-object steps pass through.
                if (step["toolId"] is not JsonValue toolValue ||
                    !toolValue.TryGetValue<string>(out var toolId) ||
                    toolId != InsertId)
                    continue;
                if (step["arguments"] is not JsonObject args)
                    continue;

                // Already a real catalog part: nothing to repair.
                if (Decode(JsonSerializer.SerializeToElement(args), out _) is { Valid: true })
                    continue;

                // A missing or non-string id leaves requested null, so the whole request text is
                // used instead.
                var planned = args["id"] as JsonValue;
                string? requested = planned is not null && planned.TryGetValue<string>(out var rawId)
                    ? rawId.Trim()
                    : null;
                var resolved = Closest(requested) ?? Closest(request);
                if (resolved is null) continue;

                // The first present of these four names supplies the point.
                var point = args["position"] ?? args["point"] ?? args["insertionPoint"] ?? args["center"];
                // Tried in order: top-level x, the point object's x, index 0 of a point array with
                // at least two items, then 0; {"position":[5,"7"]} gives x 5 and y 7, since
                // ReadNumber also parses numeric strings.
                var x = ReadNumber(args["x"]) ?? (point is JsonObject pointObject
                    ? ReadNumber(pointObject["x"])
                    : point is JsonArray { Count: >= 2 } pointArray ? ReadNumber(pointArray[0]) : null) ?? 0;
                var y = ReadNumber(args["y"]) ?? (point is JsonObject secondObject
                    ? ReadNumber(secondObject["y"])
                    : point is JsonArray { Count: >= 2 } secondArray ? ReadNumber(secondArray[1]) : null) ?? 0;
                // Kept only when it is literally true.
                var useViewCenter = args["useViewCenter"] is JsonValue viewCenter && viewCenter.TryGetValue<bool>(out var viewCenterValue) && viewCenterValue;
                // Only id, x, y and an optional useViewCenter remain, which keeps the step within
                // Decode's three-to-four-property rule; every other field is dropped.
                var repaired = new JsonObject
                {
                    ["id"] = resolved.Id,
                    ["x"] = x,
                    ["y"] = y
                };
                if (useViewCenter) repaired["useViewCenter"] = true;
                step["arguments"] = repaired; changed = true;

                // Diameter-driven repair: "M5 圆柱垫圈" must not grow to M10 silently.
                var source = requested is not null && Shape(requested).Diameter is not null ? requested : request;
                var requestedShape = source is null ? null : Shape(source);
                var resolvedShape = Shape(resolved.Id);
                // No id and no request: the step is repaired without a note.
                if (requestedShape is null) continue;
                // Asking M5 × 16 and getting M6 × 16 falls to the second branch, and its note
                // names M5×16; a request with no diameter falls to this branch and is told which
                // default was used.
                if (requestedShape.Diameter is null)
                    notes.Add($"未说明规格或型式，按常用的 {resolved.Specification} 插入");
                else if (requestedShape.Diameter != resolvedShape.Diameter ||
                         requestedShape.Length is not null &&
                         requestedShape.Length != resolvedShape.Length)
                {
                    // Invariant formatting so a size like 2.5 prints with a dot.
                    var wanted = requestedShape.Length is {} length
                        ? FormattableString.Invariant($"M{requestedShape.Diameter}×{length}")
                        : FormattableString.Invariant($"M{requestedShape.Diameter}");
                    notes.Add($"目录里没有 {wanted}，按最接近的 {resolved.Specification} 插入");
                }
            }
            return changed ? root.ToJsonString() : planJson;
        }
        catch (JsonException)
        {
            return planJson;
        }
    }

    /// <summary>Find a catalog family by id.</summary>
    public static BuiltInPartFamily? FindFamily(string id) => Families.SingleOrDefault(f => f.Id == id);

    /// <summary>Encode the catalog arguments without emitting optional geometry fields.</summary>
    public static JsonElement Encode(BuiltInPartInsertArguments arguments) =>
        JsonSerializer.SerializeToElement(arguments, GeometryArguments.Options);

    /// <summary>Decode and partly validate saved or model-produced catalog arguments.</summary>
    public static ToolArgumentValidation Decode(JsonElement? payload, out BuiltInPartInsertArguments? arguments)
    {
        arguments = null;
        // Non-objects and objects that repeat a field name are rejected before anything is read.
        if (payload is not { ValueKind: JsonValueKind.Object } element || ToolCatalog.HasDuplicateFields(element))
            return ToolArgumentValidation.Invalid("invalid_arguments", "内置标准件只接受目录 ID、二维插入坐标或当前视口中心。");
        var propertyCount = element.EnumerateObject().Count();
        // Exactly three or four properties, all from the allowed names.
        if (propertyCount is < 3 or > 4 || element.EnumerateObject().Any(item => item.Name is not ("id" or "x" or "y" or "useViewCenter")))
            return ToolArgumentValidation.Invalid("invalid_arguments", "内置标准件只接受目录 ID、二维插入坐标或当前视口中心。");
        // A deserialization failure leaves arguments null, which the next check rejects.
        try { arguments = JsonSerializer.Deserialize<BuiltInPartInsertArguments>(element, GeometryArguments.Options); }
        catch (JsonException) { }
        // The id must resolve through Find, including legacy and v2 ids, and both coordinates must
        // be finite and within ±1e9.
        if (arguments is null || Find(arguments.Id) is null || !double.IsFinite(arguments.X) || !double.IsFinite(arguments.Y) ||
            Math.Abs(arguments.X) > 1_000_000_000 || Math.Abs(arguments.Y) > 1_000_000_000)
        {
            // Cleared again so callers never receive half-valid arguments.
            arguments = null;
            var raw = element.GetRawText();
            // The echoed payload is cut to 120 characters plus an ellipsis.
            var shown = raw.Length > 120 ? raw[..120] + "…" : raw;
            return ToolArgumentValidation.Invalid("invalid_arguments", $"内置件规格或插入坐标无效（收到 {shown}）。");
        }
        return ToolArgumentValidation.Validated();
    }

    /// <summary>
    /// Returns a JSON number directly or a numeric string parsed with the invariant culture, so
    /// "12.5" gives 12.5; anything else, including objects and arrays, gives null.
    /// </summary>
    internal static double? ReadNumber(JsonNode? node)
    {
        if (node is not JsonValue value)
            return null;
        if (value.TryGetValue<double>(out var number)) return number;
        return value.TryGetValue<string>(out var text) && double.TryParse(text,
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed : null;
    }
}
