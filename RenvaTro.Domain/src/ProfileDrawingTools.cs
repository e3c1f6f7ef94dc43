/*
 * Turns one steel-section request into checked arguments, then audits the drawn end view against
 * the section table. Decode and Validate reject malformed or out-of-table arguments and swap the
 * kind and spec for canonical forms. Repair and RepairPlan instead force near-miss specs and
 * out-of-range lengths onto the closest drawable values, adding a note for each change. Section
 * maps normalized arguments to a table row. ProfileFeatureAudit.Check uses that row to compare
 * outline edges and dimensions with the expected counts, radii, extents and wall positions, and
 * stops at the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTro.Domain
{
    /// <summary>
    /// `drawing.profile.create`：把一根型钢画成标准端视图——等边角钢、槽钢、方管、扁钢。
    /// </summary>
    public static class ProfileDrawingTools
    {
        /// <summary>
        /// Identifier that RepairPlan matches against each step's toolId.
        /// </summary>
        public const string Id = "drawing.profile.create";
        /// <summary>
        /// Inclusive cut-length range in mm: Validate rejects values outside it and Repair clamps
        /// them into it.
        /// </summary>
        public const double MinLength = 10;
        public const double MaxLength = 12000;

        /// <summary>
        /// Instruction text for the model; Decode, Validate and RepairPlan enforce the length range
        /// and the table-only specs it describes.
        /// </summary>
        public const string Guide =
            "型材填表：只返回一个drawing.profile.create步骤，不写线条、坐标、drawing/design。一次一种型材：" +
            "kind取angle（等边角钢）、channel（槽钢）、sqtube（方管，仅GB/T 6728正方形管）、flat（扁钢）。" +
            "spec按表写：角钢L50×5（边宽×厚），槽钢写型号如10、14a、40c（「[10」「10#」「10号」都写10），" +
            "方管40×40×3（边长×边长×壁厚），扁钢40×6（宽×厚）。" +
            "length是下料长度，毫米。程序自动生成端视图、尺寸、技术要求（含下料长度、圆角、理论重量）和图框，模型不写任何坐标。" +
            "可选字段：material填用户给的材料；tech逐条填用户另提的技术要求，不写序号，也不重复下料长度、圆角、重量；" +
            "paper/orientation/scale仅用户明确时填；name一般不填。" +
            "规格缺关键尺寸（方管没写壁厚、角钢没写厚度、槽钢没写型号）时返回clarification，列出该系列常见规格请用户选，不猜规格；" +
            "规格不在表内时程序会报错并给出最接近的规格，据此澄清。" +
            "未给长度时自拟1000（扁钢500）并在assumptions写「下料长度未给，取L=…mm」；用户给的值一律不改。" +
            "第一版只画端视图，不含孔、主视图、剖视和翼缘斜度；用户提出这些时仍画端视图，并把未画的内容写进assumptions，message一句话说明。" +
            "矩形管、不等边角钢、工字钢、圆管、角钢以外的非表内型材不支持，返回refusal说明具体缺口。message不超过60字。" +
            "示例仅示范字段：{kind:plan,plan:{steps:[{toolId:drawing.profile.create,arguments:{kind:angle,spec:L50×5,length:300}}]}}。不要照抄示例规格。";

        /// <summary>
        /// Uses the same serializer options as Decode, so arguments re-encoded by RepairPlan decode
        /// again with the same field names.
        /// </summary>
        public static JsonElement Encode(ProfileDrawingArguments p) => JsonSerializer.SerializeToElement(p, GeometryArguments.Options);

        public static ToolArgumentValidation Decode(JsonElement? data, out ProfileDrawingArguments? p)
        {
            p = null;
            try
            {
                // A missing element or a duplicated field is thrown as a JsonException, so it gets
                // the same generic invalid_profile result as malformed JSON.
                if (data is not JsonElement arguments || ToolCatalog.HasDuplicateFields(arguments)) throw new JsonException();
                var parsed = JsonSerializer.Deserialize<ProfileDrawingArguments>(arguments, GeometryArguments.Options) ?? throw new JsonException();
                var validation = Validate(parsed, out var normalized);
                if (!validation.Valid) return validation;
                // p is set only on success; every failure path leaves it null.
                p = normalized;
                return ToolArgumentValidation.Validated();
            }
            catch (JsonException)
            {
                return ToolArgumentValidation.Invalid("invalid_profile", "型材参数类型不正确、缺少类别/规格/长度或含未知字段；尚未绘图。");
            }
        }

        /// <summary>
        /// Checks run in the order kind, spec, length, name, and the first failure is returned;
        /// normalized stays null unless all four pass.
        /// </summary>
        public static ToolArgumentValidation Validate(ProfileDrawingArguments p, out ProfileDrawingArguments? normalized)
        {
            normalized = null;
            var kind = ProfileSections.NormalizeKind(p.Kind);
            if (kind is null) return Invalid($"型材类别“{p.Kind}”不支持，第一版只支持等边角钢、扁钢、方管（正方形）、槽钢；尚未绘图。");
            var found = ProfileSections.Find(kind, p.Spec);
            if (found.Section is null) return Invalid(found.Message + "尚未绘图。");
            // IsFinite is required because NaN fails both comparisons: NaN < 10 and NaN > 12000
            // are both false, so NaN would otherwise pass.
            if (!double.IsFinite(p.Length) || p.Length < MinLength || p.Length > MaxLength)
                return Invalid($"长度应在 {MinLength}–{MaxLength} mm 之间，收到 {p.Length}；尚未绘图。");
            // Validate rejects a blank name, while Repair fills one in with the kind label.
            if (string.IsNullOrWhiteSpace(p.Name)) return Invalid("名称不能为空；尚未绘图。");
            normalized = p with { Kind = kind, Spec = found.Section.Spec };
            return ToolArgumentValidation.Validated();
        }

        /// <summary>
        /// Returns null only when the kind is unknown, the length is not finite, or no closest spec
        /// exists; otherwise it returns drawable arguments and adds a note for each substitution.
        /// </summary>
        public static ProfileDrawingArguments? Repair(ProfileDrawingArguments p, List<string> notes)
        {
            var kind = ProfileSections.NormalizeKind(p.Kind);
            if (kind is null || !double.IsFinite(p.Length)) return null;
            var label = ProfileSections.KindLabel(kind);
            var found = ProfileSections.Find(kind, p.Spec);
            var spec = found.Section ?? ProfileSections.Closest(kind, p.Spec);
            if (spec is null) return null;
            if (found.Section is null) notes.Add($"{label}表里没有“{p.Spec}”，按最接近的 {spec.Label} 画");
            var length = p.Length;
            if (length < MinLength || length > MaxLength)
            {
                // Example: a length of 15000 becomes 12000 and 5 becomes 10, each with a note
                // giving the original value.
                var clamped = Math.Clamp(length, MinLength, MaxLength);
                notes.Add(FormattableString.Invariant($"型材长度 {length:0.###} mm 超出 {MinLength}–{MaxLength} mm，按 {clamped:0.###} mm 画"));
                length = clamped;
            }
            return p with { Kind = kind, Spec = spec.Spec, Length = length, Name = string.IsNullOrWhiteSpace(p.Name) ? label : p.Name };
        }

        /// <summary>
        /// Rewrites only this tool's steps whose arguments fail Decode. When nothing changes, or
        /// the JSON cannot be parsed, it returns the input string itself, so valid plans keep their
        /// exact text.
        /// </summary>
        public static string RepairPlan(string planJson, List<string> notes)
        {
            try
            {
                if (JsonNode.Parse(planJson) is not JsonObject root || root["steps"] is not JsonArray steps) return planJson;
                var changed = false;
                foreach (var step in steps.OfType<JsonObject>())
                {
                    // Skips steps whose toolId is missing or not a string before GetValue<string>
                    // is called.
                    if (step["toolId"]?.GetValueKind() is not JsonValueKind.String) continue;
                    if (step["toolId"]!.GetValue<string>() != Id) continue;
                    if (step["arguments"] is not { } arguments) continue;
                    // Converts the node to an element so the full Decode check, including the
                    // duplicate-field test, can run on it.
                    var json = JsonSerializer.SerializeToElement(arguments);
                    if (Decode(json, out _).Valid) continue;
                    ProfileDrawingArguments? parsed;
                    // Arguments that cannot even deserialize, for example because of wrong types,
                    // cannot be repaired and are left as they are.
                    try { parsed = JsonSerializer.Deserialize<ProfileDrawingArguments>(json, GeometryArguments.Options); }
                    catch (JsonException) { continue; }
                    if (parsed is null) continue;
                    var repaired = Repair(parsed, notes);
                    if (repaired is null) continue;
                    // Parses the re-encoded raw text back into a node so the repaired arguments
                    // replace the old object in the tree.
                    step["arguments"] = JsonNode.Parse(Encode(repaired).GetRawText());
                    changed = true;
                }
                return changed ? root.ToJsonString() : planJson;
            }
            catch (JsonException) { return planJson; }
        }

        /// <summary>
        /// Expects arguments that have already been normalized; an unmatched kind or spec throws
        /// with the lookup message.
        /// </summary>
        public static ProfileSection Section(ProfileDrawingArguments p)
        {
            var found = ProfileSections.Find(p.Kind, p.Spec);
            return found.Section ?? throw new ArgumentException(found.Message);
        }

        private static ToolArgumentValidation Invalid(string message)
            => ToolArgumentValidation.Invalid("invalid_profile", message);
    }

    public static class ProfileFeatureAudit
    {
        private const string Outline = "1轮廓实线层";
        private const string Dimension = "7标注层";

        public static FeatureAuditResult Check(ProfileDrawingArguments input, CadPoint origin,
            IReadOnlyList<PlateObservedEdge> actual, IReadOnlyList<FeatureDimension> dimensions)
        {
            var count = 0;
            // Fail reports how many items were admitted before the mismatch.
            FeatureAuditResult Fail(string message)
                => new(false, $"特征完整性核验未通过：{message}；本次事务未提交。", count);

            // Re-validates so Section receives the canonical kind and spec; a failure is reported
            // through Fail with the validation message.
            if (ProfileDrawingTools.Validate(input, out var normalized) is { Valid: false } v)
                return Fail(v.Message);
            var s = ProfileDrawingTools.Section(normalized!);
            // Per-kind expected outline: line count, arc count and the arc radii. For example, an
            // angle has 6 lines and 3 quarter arcs, one with the inner radius and two with the
            // outer radius; a flat bar has 4 lines and no arcs.
            var o = origin;
            (int Lines, int Arcs, double[] R) radii = s.Kind switch
            {
                "angle" => (6, 3, new[] { s.InnerRadius, s.OuterRadius, s.OuterRadius }),
                "channel" => (8, 4, new[] { s.InnerRadius, s.InnerRadius, s.OuterRadius, s.OuterRadius }),
                "sqtube" => (8, 8, new[] { s.OuterRadius, s.OuterRadius, s.OuterRadius, s.OuterRadius,
                                           s.InnerRadius, s.InnerRadius, s.InnerRadius, s.InnerRadius }),
                _ => (4, 0, Array.Empty<double>()),
            };

            // Only edges on the outline layer are audited; an edge with a center is an arc and one
            // without is a line.
            var cad = actual.Where(e => e.Layer == Outline).ToArray();
            var lines = cad.Where(e => e.Center is null).ToArray();
            var arcs = cad.Where(e => e.Center is not null).ToArray();
            if (lines.Length != radii.Lines) return Fail($"{ProfileSections.KindLabel(s.Kind)}端视图应有{radii.Lines}条轮廓直线，实际{lines.Length}条");
            if (arcs.Length != radii.Arcs) return Fail($"{ProfileSections.KindLabel(s.Kind)}端视图应有{radii.Arcs}段轮廓圆弧，实际{arcs.Length}段");

            // Every outline edge is counted once, and only after both the line and arc counts
            // match.
            admit(cad.Length);
            foreach (var l in lines)
            {
                if (Distance(l.Start, l.End) < 1e-6) return Fail("存在零长度轮廓直线");
                if (Math.Abs(l.Start.X - l.End.X) > 1e-6 && Math.Abs(l.Start.Y - l.End.Y) > 1e-6)
                    return Fail("型材端视图的轮廓直线应水平或竖直");
            }
            foreach (var arc in arcs)
            {
                var center = arc.Center!.Value;
                if (Math.Abs(Distance(arc.Start, center) - arc.Radius) > 1e-6 || Math.Abs(Distance(arc.End, center) - arc.Radius) > 1e-6)
                    return Fail($"R{arc.Radius:0.###}圆弧的端点不在圆上");
                // The sweep must equal π/2 within 1e-7, which is tighter than the 1e-6 point
                // tolerance.
                if (Math.Abs(arc.Sweep - Math.PI / 2) > 1e-7) return Fail($"R{arc.Radius:0.###}圆弧应为四分之一圆");
            }
            // Radii are compared as sorted lists rounded to six decimals, so the order in which
            // arcs were drawn does not matter.
            var expectedR = radii.R.Select(r => Math.Round(r, 6)).Order().ToArray();
            var actualR = arcs.Select(a => Math.Round(a.Radius, 6)).Order().ToArray();
            if (!expectedR.SequenceEqual(actualR)) return Fail($"圆弧半径应为 {string.Join("、", expectedR.Select(r => "R" + r.ToString("0.###")))}，实际 {string.Join("、", actualR.Select(r => "R" + r.ToString("0.###")))}");

            var ends = cad.SelectMany(e => new[] { e.Start, e.End }).ToArray();
            // An endpoint matches itself, so a count of exactly two means one neighbour shares it.
            // A gap or a branch both fail closure.
            bool EndPaired(CadPoint p) => ends.Count(q => SamePoint(p, q)) == 2;
            if (ends.Any(p => !EndPaired(p))) return Fail("轮廓没有首尾相接闭合");
            // The endpoint bounding box must start at the origin and span exactly Width×Height.
            double minX = ends.Min(p => p.X), maxX = ends.Max(p => p.X), minY = ends.Min(p => p.Y), maxY = ends.Max(p => p.Y);
            if (Math.Abs(minX - o.X) > 1e-6 || Math.Abs(minY - o.Y) > 1e-6
                || Math.Abs(maxX - o.X - s.Width) > 1e-6 || Math.Abs(maxY - o.Y - s.Height) > 1e-6)
                return Fail($"外形应为 {s.Width:0.###}×{s.Height:0.###}，实际 {maxX - minX:0.###}×{maxY - minY:0.###}");

            // Checks inner wall and flange lines at table offsets from the origin. For example, an
            // angle 5 thick drawn at origin (0,0) needs a vertical line at x=5 and a horizontal
            // line at y=5.
            var envelopeLines = s.Kind switch
            {
                "angle" => HasX(s.WebThickness) && HasY(s.WebThickness),
                "channel" => HasX(s.WebThickness) && HasY(s.FlangeThickness) && HasY(s.Height - s.FlangeThickness),
                "sqtube" => HasX(s.WebThickness) && HasX(s.Width - s.WebThickness) && HasY(s.WebThickness) && HasY(s.Height - s.WebThickness),
                _ => true,
            };
            if (!envelopeLines) return Fail("壁厚或翼缘厚度位置与规格表不一致");
            admit(1);

            // Each listed value needs its own linear dimension on the dimension layer.
            var extents = s.Kind switch
            {
                "angle" => new[] { s.Width, s.Height, s.WebThickness },
                "channel" => new[] { s.Height, s.Width, s.WebThickness, s.FlangeThickness },
                "sqtube" => new[] { s.Width, s.Height, s.WebThickness },
                _ => new[] { s.Width, s.Height },
            };
            // A flat bar has no fillets, so only the other kinds need one outer-radius dimension.
            var radiiExpected = s.Kind is "flat" ? Array.Empty<double>() : new[] { s.OuterRadius };
            var dims = dimensions.Where(d => d.Kind == "linear" && d.Layer == Dimension).ToList();
            foreach (var value in extents)
            {
                // A match needs the value within 1e-6 and both dimension endpoints inside the
                // outline bounding box, with the same tolerance.
                var found = dims.FirstOrDefault(d => Math.Abs(d.Measurement - value) < 1e-6
                    && d.Start is { X: var x1, Y: var y1 } && d.End is { X: var x2, Y: var y2 }
                    && x1 >= minX - 1e-6 && x1 <= maxX + 1e-6 && y1 >= minY - 1e-6 && y1 <= maxY + 1e-6
                    && x2 >= minX - 1e-6 && x2 <= maxX + 1e-6 && y2 >= minY - 1e-6 && y2 <= maxY + 1e-6);
                if (found is null) return Fail($"端视图缺少尺寸 {value:0.###}");
                // Removing each match means equal values, such as a square tube's width and
                // height, need two separate dimensions.
                dims.Remove(found);
                admit(1);
            }
            foreach (var r in radiiExpected)
            {
                // A radius dimension counts only when its start point lies on the center of an arc
                // with that radius.
                if (dimensions.FirstOrDefault(d => d.Kind == "radius" && d.Layer == Dimension
                        && Math.Abs(d.Measurement - r) < 1e-6
                        && d.Start is { } q && arcs.Any(a => SamePoint(a.Center!.Value, q) && Math.Abs(a.Radius - r) < 1e-6)) is null)
                    return Fail($"端视图缺少 R{r:0.###} 圆角半径标注");
                admit(1);
            }
            return new FeatureAuditResult(true, "型材端视图轮廓与尺寸核验通过。", count);

            // HasX looks for a vertical outline line at the given offset from o.X; HasY does the
            // same for a horizontal line and o.Y.
            bool HasX(double x) => lines.Any(l => Math.Abs(l.Start.X - l.End.X) < 1e-6 && Math.Abs(l.Start.X - (o.X + x)) < 1e-6);
            bool HasY(double y) => lines.Any(l => Math.Abs(l.Start.Y - l.End.Y) < 1e-6 && Math.Abs(l.Start.Y - (o.Y + y)) < 1e-6);
            void admit(int amount) => count += amount;
        }

        /// <summary>
        /// Plain Euclidean distance; SamePoint treats points closer than 1e-6 as the same point.
        /// </summary>
        internal static double Distance(CadPoint a, CadPoint b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        internal static bool SamePoint(CadPoint a, CadPoint b) => Distance(a, b) < 1e-6;
    }
}
