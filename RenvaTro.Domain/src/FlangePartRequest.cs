/*
 * Turns one Chinese flange sentence into revolve-drawing arguments, or into a refusal when any
 * part of the sentence is left unread. Read first tries the whole sentence with ReadAll, then
 * retries on the completed form of a short practice sentence. ReadAll removes each recognised
 * phrase from a PartSentence and builds one or two axial segments, an optional bolt circle and the
 * defaults it had to assume. It then checks that the result survives an encode/decode round trip.
 * Reply wraps a reading in a one-step "drawing.revolve.create" plan, or in a refusal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenvaTro.Contracts;

namespace RenvaTro.Domain
{
    /// <summary>
    /// 法兰（盘类）零件的句读：句中给出凸缘外径×厚，以及可选的轮毂、内孔、孔分布、倒角与材料时，
    /// 读成一份回转件出图参数；练习句（只给"法兰外径 Ø×厚"）先补全再读。读不全就不出图。
    /// 没有内孔时画作不带中心孔的法兰盖。
    /// </summary>
    public static class FlangePartRequest
    {
        public const string ScopeName = "法兰零件出图";

        /// <summary>
        /// True exactly when Read returns a reading, so each check costs a full parse.
        /// </summary>
        public static bool Wants(string? text) => Read(text) != null;

        public static bool Wants(IReadOnlyList<PlanningMessage> messages) => Wants(Latest(messages));

        /// <summary>
        /// Only the last message whose Role is "user" counts; with none, Content is null and Read
        /// rejects it.
        /// </summary>
        static string? Latest(IReadOnlyList<PlanningMessage> messages)
            => messages.LastOrDefault(m => m.Role == "user")?.Content;

        public sealed record Reading(RevolveDrawingArguments Drawing, IReadOnlyList<string> Assumed, string Summary);

        /// <summary>读得懂就返回画图参数，读不懂返回 null——绝不拿半句话出一张半图。</summary>
        public static Reading? Read(string? text)
        {
            // Empty text, text over 600 characters, or text without "法兰" is refused before any
            // regex runs.
            if (text is not { Length: > 0 and <= 600 } || !PartSentence.Has(text, "法兰")) return null;
            try
            {
                // 句中写了凸缘、法兰盘或外径，且不涉及修改、三维、装配、紧固件、密封、焊接或标准件时，直接读整句。
                if (PartSentence.Has(text, "凸缘|法兰盘|外径") &&
                    !PartSentence.Has(text, "修改|改成|改为|已有|现有|三维|3D|装配|螺栓|螺母|垫片|密封|焊接|对焊|平焊|标准"))
                {
                    // A null from the direct reading is not final; the practice-sentence path
                    // below still gets a try.
                    var direct = ReadAll(text);
                    if (direct != null) return direct;
                }
                // 练习句先补成完整句再读，补句时留下的旁注排在前面。
                var quick = BeginnerSentence.Flange(text);
                // The practice path succeeds only if the completed sentence is itself fully
                // readable by ReadAll.
                var hit = quick == null ? null : ReadAll(quick.Text);
                return hit == null ? null : hit with { Assumed = quick!.Notes.Concat(hit.Assumed).ToArray() };
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException or RegexMatchTimeoutException or InvalidOperationException)
            {
                // Only these exception types become a refusal; any other exception still
                // propagates to the caller.
                return null;
            }
        }

        /// <summary>凸缘外径×厚必读；轮毂、内孔、孔分布、倒角、材料与标题都是可选的。</summary>
        static Reading? ReadAll(string text)
        {
            // 图幅、比例与方向从句中读出，整句仍交给句读器逐段取走。
            var (paper, scale, orient) = ShaftDesignRequest.ReadSheet(text);
            // Each Take consumes its match, so the order of the calls below decides which phrase
            // claims shared text, such as a "Ø80" that could belong to either a bolt phrase or a
            // circle phrase.
            var s = new PartSentence(text);
            // 凸缘必读（外径 × 厚）；内孔、轮毂、孔分布、倒角都是旁注。
            var flange = s.Take(@"(?:凸缘|法兰盘)(?:外径)?\s*(?:为|=|＝|:|：|是|取)?\s*[ØΦφ⌀]?\s*(?<d>\d+(?:\.\d+)?)\s*[×xX*]\s*(?:厚)?(?<t>\d+(?:\.\d+)?)")
                ?? s.Take(@"外径\s*(?:为|=|＝|:|：|是|取)?\s*[ØΦφ⌀]?\s*(?<d>\d+(?:\.\d+)?)\s*[，,、]?\s*(?:凸缘)?厚(?:度)?\s*(?:为|=|＝|:|：|是|取)?\s*(?<t>\d+(?:\.\d+)?)");
            // A hub needs both diameter and length ("Ø60×20"); a diameter alone stays unconsumed
            // and makes Done fail.
            var hub = s.Take(@"(?:轮毂|凸台|颈部?)\s*(?:为|=|＝|:|：|是|取)?\s*[ØΦφ⌀]?\s*(?<d>\d+(?:\.\d+)?)\s*[×xX*]\s*(?:长)?(?<l>\d+(?:\.\d+)?)");
            // The optional fit is one or two letters plus one or two digits directly after the
            // diameter, e.g. "Ø40H7".
            var bore = s.Take(@"(?:内孔|中心孔|孔径|内径)(?:直径)?\s*(?:为|=|＝|:|：|是|取)?\s*[ØΦφ⌀]?\s*(?<v>\d+(?:\.\d+)?)\s*(?<fit>[A-Za-z]{1,2}\d{1,2})?");
            // ─── 孔分布圆可单独写（"于 Ø80 上均布"），也可跟在孔数×孔径之后。
            var circle = s.Take(@"(?:在|于)\s*[ØΦφ⌀]\s*(?<pcd>\d+(?:\.\d+)?)\s*(?:的)?(?:圆周|分布圆|圆)?上\s*(?:均布|均匀分布)?");
            // Reads "count × Ø diameter holes", optionally followed by the pitch-circle diameter,
            // e.g. "4×Ø18 均布于 Ø150".
            var bolt = s.Take("(?<n>\\d+)\\s*[×xX]\\s*[ØΦφ⌀]?\\s*(?<d>\\d+(?:\\.\\d+)?)\\s*(?:的)?(?:通)?孔?(?:\\s*(?:均布|均匀分布|分布)\\s*(?:于|在)?\\s*(?:分布圆|孔中心圆|中心圆|节圆)?(?:直径)?\\s*[ØΦφ⌀]?\\s*(?<pcd>\\d+(?:\\.\\d+)?)(?:\\s*(?:的)?(?:圆周|分布圆|圆)?上)?)?");
            // The labelled pitch-circle form is tried only after the bolt phrase, so a labelled
            // diameter written inside the bolt phrase goes to bolt.
            if (circle == null)
                circle = s.Take("(?:分布圆|孔中心圆|中心圆|节圆)(?:直径)?\\s*(?:为|=|＝|:|：|是|取)?\\s*[ØΦφ⌀]?\\s*(?<pcd>\\d+(?:\\.\\d+)?)\\s*上?\\s*(?:均布)?");
            // The lookbehind keeps "倒角" preceded by "未注" from being read as the end chamfer size.
            var chamfer = s.Take(@"(?<!未注)倒角\s*(?:为|=|＝|:|：|是|取)?\s*C?\s*(?<v>\d+(?:\.\d+)?)");
            var (code, mat, title) = s.Title();
            s.Take("法兰(?:盘)?");
            s.Sheet();
            // Any leftover unrecognised text refuses the whole sentence, even when the flange size
            // was found.
            if (!s.Done() || flange == null) return null;
            var assumed = new List<string>();
            var od = PartSentence.Value(flange.Groups["d"]);
            var thk = PartSentence.Value(flange.Groups["t"]);
            var id = 0.0;
            string? boreFit = null;
            // The fit is stored uppercased ("h7" becomes "H7"); with no bore, id stays 0 and later
            // disables the bore text in the summary.
            if (bore != null) { id = PartSentence.Value(bore.Groups["v"]); if (bore.Groups["fit"].Success) boreFit = bore.Groups["fit"].Value.ToUpperInvariant(); }
            else assumed.Add("未给内孔，按不带中心孔的法兰盖画");
            // ─── 轴向段：凸缘一段；有轮毂时再接一段轮毂，内孔公差标在最后一段。
            RevolveSegment[] axial;
            // With a hub, the fit and the Ra 1.6 bore finish sit on the hub segment; without one,
            // they sit on the only flange segment.
            if (hub != null)
                axial = new[]
                {
                    new RevolveSegment(thk, od, id, null, null, null, null, null, null, "Ra 6.3", null),
                    new RevolveSegment(PartSentence.Value(hub.Groups["l"]), PartSentence.Value(hub.Groups["d"]), id,
                        null, null, null, boreFit, null, null, "Ra 3.2", boreFit == null ? null : "Ra 1.6"),
                };
            else
                axial = new[]
                {
                    new RevolveSegment(thk, od, id, null, null, null, boreFit, null, null, "Ra 6.3", boreFit == null ? null : "Ra 1.6"),
                };
            // ─── 孔分布；只给了孔分布圆而没给孔数与孔径时不出图，不凭空画一圈孔。
            RevolveBoltCircle? bolts = null;
            if (bolt != null)
            {
                // The count is truncated to an int, so "4.5×Ø18" gives 4 holes.
                var n = (int)PartSentence.Value(bolt.Groups["n"]);
                var bd = PartSentence.Value(bolt.Groups["d"]);
                double pcd;
                if (bolt.Groups["pcd"].Success) pcd = PartSentence.Value(bolt.Groups["pcd"]);
                else if (circle != null) pcd = PartSentence.Value(circle.Groups["pcd"]);
                else
                {
                    // 孔分布圆未给时，取凸缘外径与轮毂（或内孔）之间居中，圆整到 5。
                    var rn = hub != null ? PartSentence.Value(hub.Groups["d"]) : Math.Max(id, od / 3);
                    // With od 200, no hub and id 50: rn is max(50, 66.67), (200+66.67)/2/5 is
                    // 26.67, which rounds to 27, so pcd is 135; an exact .5 quotient rounds to
                    // even.
                    pcd = Math.Round((od + rn) / 2 / 5) * 5;
                    assumed.Add($"孔分布圆未给，按 Ø{PartSentence.N(pcd)} 画（凸缘外径与{(hub != null ? "轮毂" : "内孔")}之间居中）");
                }
                bolts = new RevolveBoltCircle(pcd, n, bd, null, null, null, null, null);
            }
            else if (circle != null) return null; // 孔数与孔径未给则不出

            var material = mat ?? "HT200";
            if (mat == null) assumed.Add("未给材料，按 HT200");
            // Whether the material counts as cast picks both the technical-requirement list and
            // the Ra 12.5 or Ra 6.3 face finish.
            var cast = PartSentence.Cast(material);
            var r = new RevolveDrawingArguments(
                axial,
                Name: title ?? "法兰",
                Material: material,
                Chamfer: chamfer == null ? 0 : PartSentence.Value(chamfer.Groups["v"]),
                BoltCircle: bolts,
                Keyways: null,
                Tech: (cast ? PartSentence.CastTech : PartSentence.SteelTech).ToArray(),
                Assumptions: null,
                Paper: paper,
                Scale: scale,
                Origin: null,
                Frame: true,
                Dimensions: true,
                Title: PartSentence.Code(code),
                EndView: "auto",
                Orientation: orient,
                Views: null,
                EndConstraint: null,
                ExactTechnicalRequirements: false,
                Parts: null,
                Bom: false,
                Balloons: false,
                Roughness: cast ? "Ra 12.5" : "Ra 6.3",
                Datums: null,
                Geometric: null,
                Recesses: null,
                BoreKeyway: null,
                Gear: null,
                Edges: null,
                Design: PartSentenceEdit.Store("sentence-flange", text),
                CenterHole: null);
            // The arguments must encode and decode back as valid; otherwise the reading is refused
            // rather than producing a plan the drawing tool would reject.
            if (!RevolveDrawingTools.Decode(RevolveDrawingTools.Encode(r), out var back).Valid || back == null) return null;
            // The bore part of the summary appears only when id is above 0, with the fit appended
            // when one was given.
            var summary = $"{r.Name}：凸缘 Ø{PartSentence.N(od)}×{PartSentence.N(thk)}" + (hub == null ? "" : $"，轮毂 Ø{PartSentence.N(PartSentence.Value(hub.Groups["d"]))}×{PartSentence.N(PartSentence.Value(hub.Groups["l"]))}")
                + (id > 0 ? "，内孔 Ø" + PartSentence.N(id) + boreFit : "") + (bolts is null ? "" : $"，{bolts.N}×Ø{PartSentence.N(bolts.D)} 孔均布于 Ø{PartSentence.N(bolts.Pcd)}")
                + "，" + material;
            return new Reading(r, assumed, summary);
        }

        /// <summary>
        /// 读懂最后一句用户消息就给出一步回转件出图命令，并把旁注记入 notes；读不懂则婉拒。
        /// </summary>
        public static PlanningReply Reply(IReadOnlyList<PlanningMessage> messages, List<string> notes)
        {
            // Reads the same latest user message that Wants checks, so the two always agree.
            var r = Read(Latest(messages));
            if (r == null) return new PlanningReply(PlanningReplyKind.Refusal, "这句法兰描述没有全部读懂，尚未绘图。请换一种说法重试。", null);
            notes.AddRange(r.Assumed);
            // The plan always holds exactly one step, whose arguments are the encoded drawing.
            var steps = new[] { new { toolId = "drawing.revolve.create", arguments = RevolveDrawingTools.Encode(r.Drawing) } };
            return new PlanningReply(PlanningReplyKind.Plan, $"已按句中参数出图：{r.Summary}。",
                JsonSerializer.Serialize(new { steps }));
        }
    }
}
