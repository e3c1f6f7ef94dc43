/*
 * Checks the arguments for a two-bolt plate joint and picks a GB/T 5782 bolt, a grade-A plain
 * washer and a GB/T 6170 nut from the built-in catalogue. It then turns them into section lines,
 * hatches, parts-list rows and notes. Decode parses the JSON and rejects it through Problem.
 * Layout runs Problem again, then calls Fasteners and ClearanceHole again, so it draws the same
 * parts that validation accepted. All geometry hangs from the underside of the bolt head, working
 * downward through clamp plate, base plate, washer and nut.
 */
using System.Text.Json;

namespace RenvaTro.Domain;

public static class BoltedJoint
{
    public const string Id = "drawing.assembly.bolted";
    private const string Outline = "1轮廓实线层", Thin = "2细线层", Center = "3中心线层";
    /// <summary>
    /// Multiplies a volume in mm³ in WM to give the mass that W prints as kg.
    /// </summary>
    private const double Steel = 7.85e-6;
    public static JsonElement Encode(BoltedJointArguments p) =>
        JsonSerializer.SerializeToElement(p, GeometryArguments.Options);
    /// <summary>
    /// p stays null on every failure path and is set only after Problem returns null.
    /// </summary>
    public static ToolArgumentValidation Decode(JsonElement? data, out BoltedJointArguments? p)
    {
        p = null; try
        {
            // A missing element and duplicate fields are thrown as JsonException, so they get the
            // same message as a type error or an unknown field.
            if (data is not { } raw || ToolCatalog.HasDuplicateFields(raw)) throw new JsonException();
            var value = JsonSerializer.Deserialize<BoltedJointArguments>(raw, GeometryArguments.Options)
                ?? throw new JsonException();
            var problem = Problem(value); if (problem is not null)
                return ToolArgumentValidation.Invalid("invalid_assembly", problem);
            p = value; return ToolArgumentValidation.Validated();
        }
        catch (JsonException)
        {
            return ToolArgumentValidation.Invalid("invalid_assembly", "螺栓连接装配参数类型不正确或含未知字段；尚未绘图。");
        }
    }
    public static string? Problem(BoltedJointArguments p)
    {
        // Accepts values in (0, 1000]; NaN and infinities fail IsFinite.
        static bool Size(double v) => double.IsFinite(v) && v is > 0 and <= 1000;
        if (!new[]{p.BaseLength,p.BaseThickness,p.BaseWidth,p.ClampLength,p.ClampThickness,p.ClampWidth,p.Pitch}.All(Size))
            return "板的长、厚、宽和螺栓间距必须是 0～1000 mm 的正数";
        // Layout always places exactly two bolt centres, so any other count is refused.
        if (p.Bolts != 2) return "目前只画两个螺栓的连接";
        if (p.ClampLength > p.BaseLength) return "压板不能比底板长";
        if (ClearanceHole(p.Thread) is not {} hole) return $"M{N(p.Thread)} 没有 GB/T 5277 中等装配通孔数据";
        // Keeps at least d between each hole edge and the clamp end, because the clamp is centred
        // on the holes. For example, M10 (hole 11) with pitch 60 needs ClampLength ≥ 60 + 11 + 20
        // = 91.
        if (p.Pitch + hole + 2*p.Thread > p.ClampLength) return "螺栓间距太大：孔离压板两端不足 1d";
        if (p.Pitch < hole) return "螺栓间距太小：两个通孔相互重叠";
        // Runs last, so a missing catalogue part is reported here and Layout's later call is sure
        // to find all three parts.
        if (Fasteners(p).Error is { } missing) return missing;
        return null;
    }
    /// <summary>
    /// Gives "01", "02" and so on. With Code "A" it gives "A-02".
    /// </summary>
    private static string Part(BoltedJointArguments p, int n) =>
        (p.Code.Length > 0 ? p.Code + "-" : "") + n.ToString("00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Exact match only, so an unlisted size such as 14 returns null and fails validation.
    /// </summary>
    public static double? ClearanceHole(double d) => d switch
    {
        6 => 6.6, 8 => 9, 10 => 11, 12 => 13.5, 16 => 17.5, 20 => 22, 24 => 26, _ => null
    };

    public static (BuiltInHexBoltPart? Bolt, BuiltInPlainWasherPart? Washer, BuiltInHexNutPart? Nut,
        double Needed, string? Error) Fasteners(BoltedJointArguments p)
    {
        var d = p.Thread;
        var washer = BuiltInStandardParts.Items.OfType<BuiltInPlainWasherPart>()
            .FirstOrDefault(w => w.CatalogFamilyId == "plain-washer-grade-a" && Math.Abs(w.NominalSize - d) < 1e-9);
        // Among GB/T 6170 nuts of this diameter, takes the one whose pitch is closest to the
        // coarse pitch from Coarse.
        var nut = BuiltInStandardParts.Items.OfType<BuiltInHexNutPart>()
            .Where(n => n.StandardCode.StartsWith("GB/T 6170", StringComparison.Ordinal) && Math.Abs(n.Diameter - d) < 1e-9)
            .OrderBy(n => Math.Abs(n.Pitch - Coarse(d))).FirstOrDefault();
        // Also returns whichever of washer and nut was found, with Needed 0.
        if (washer is null || nut is null) return (null, washer, nut, 0,
            $"目录里没有 M{N(d)} 的 GB/T 97.1 垫圈或 GB/T 6170 螺母");
        // Required length is both plates, the washer, the maximum nut height, plus 0.3d sticking
        // out. For example, 20 + 15 + washer 2 + nut 8.4 + 3 for M10 gives 48.4.
        var needed = p.BaseThickness + p.ClampThickness + washer.Thickness + nut.HeightMax + 0.3 * d;
        // Picks the shortest matching bolt not shorter than needed. The 1e-9 tolerance lets an
        // exact length count.
        var bolt = BuiltInStandardParts.Items.OfType<BuiltInHexBoltPart>()
            .Where(b => b.Id.EndsWith("-gb5782-v2", StringComparison.Ordinal)
                && Math.Abs(b.Diameter - d) < 1e-9 && b.Length >= needed - 1e-9)
            .OrderBy(b => b.Length).FirstOrDefault();
        return bolt is null ? (null, washer, nut, needed, $"GB/T 5782 里没有不短于 {needed:0.#} mm 的 M{N(d)} 螺栓")
            : (bolt, washer, nut, needed, null);
    }
    public static BoltedJointLayout Layout(BoltedJointArguments p)
    {
        // Because Problem passed here, the null-forgiving uses of bolt, washer, nut and hole below
        // hold.
        if (Problem(p) is { } problem) throw new ArgumentException(problem);
        var (bolt, washer, nut, needed, _) = Fasteners(p);
        var hole = ClearanceHole(p.Thread)!.Value;
        var frame = p.Frame ?? new FrameOptions();
        var area = CompositeLayout.For(frame); var scale = frame.Scale;
        var cx = (area.Region.Left + area.Region.Right) / 2;
        // The head top ends up 6*scale below this line, because yClamp subtracts headH and 6*scale
        // from it.
        var top = area.Region.Top - 40 * scale;
        // Head and nut are drawn as wide as their corners: across flats divided by cos 30°.
        double headH = bolt!.HeadHeight, headW = bolt.HeadAcrossFlats / Math.Cos(30 * Math.PI/180);
        // thread is the minor diameter d − 1.0825P. When the bolt has no pitch, Coarse supplies
        // one.
        double boltD = p.Thread, thread = boltD - 1.0825 * (bolt.ThreadPitch ?? Coarse(boltD));
        double washerT = washer!.Thickness, washerOd = washer.OuterDiameter;
        double nutH = nut!.HeightMax, nutW = nut.AcrossFlats / Math.Cos(30 * Math.PI/180);
        double yClamp = top - headH - 6 * scale;                // 头下沿
        double yClampB = yClamp - p.ClampThickness, yBaseB = yClampB - p.BaseThickness;
        double yWasherB = yBaseB - washerT, yNutB = yWasherB - nutH;
        // The shank runs bolt.Length down from the head underside, and the thread length is
        // measured back up from the tip.
        double shankBottom = yClamp - bolt.Length, threadBottom = shankBottom + bolt.ThreadLength;
        // For example, M12 gives a chamfer of 1.2.
        double chamfer = Math.Round(0.1 * boltD, 1);
        var centres = new[]{cx - p.Pitch/2, cx + p.Pitch/2};
        var lines = new List<AssemblyLine>(); var hatches = new List<AssemblyHatch>();
        void L(double x1,double y1,double x2,double y2,string layer=Outline)
        { if (Math.Abs(x1-x2)+Math.Abs(y1-y2)>1e-9) lines.Add(new AssemblyLine(new CadPoint(x1,y1), new CadPoint(x2,y2), layer)); }
        // Splits each face at the two holes into three windows, so edges and hatching stop at the
        // hole walls. 45 and 135 give the two plates opposite hatch directions.
        void Plate(double length, double y1, double y2, double angle, bool drawTop, bool drawBottom)
        {
            var left = cx - length/2; var right = cx + length/2;
            L(left,y1,left,y2);
            L(right,y1,right,y2);
            var windows = new List<(double Start, double End)>();
            var start = left;
            foreach (var centre in centres)
            {
                windows.Add((start, centre - hole / 2));
                start = centre + hole / 2;
            }
            windows.Add((start, right));
            foreach (var (segmentStart, segmentEnd) in windows)
            {
                if (drawTop) L(segmentStart,y2,segmentEnd,y2);
                if (drawBottom) L(segmentStart,y1,segmentEnd,y1);
                hatches.Add(new AssemblyHatch(new[]{
                    new CadPoint(segmentStart,y1), new CadPoint(segmentEnd,y1), new CadPoint(segmentEnd,y2), new CadPoint(segmentStart,y2)}, angle));
            }
        }
        Plate(p.BaseLength, yBaseB, yClampB, 45, true, true);
        // The clamp's bottom edge is left undrawn because it lies on the base top already drawn.
        Plate(p.ClampLength, yClampB, yClamp, 135, true, false);
        foreach (var bx in centres)
        {
            foreach (var s in new[]{-1,1}) L(bx + s*hole/2, yBaseB, bx + s*hole/2, yClamp);
            L(bx - headW/2, yClamp, bx + headW/2, yClamp);
            L(bx - headW/2, yClamp + headH, bx + headW/2, yClamp + headH);
            // Four verticals draw the hex side view: outer corners plus the two inner edges at
            // ±headW/4.
            foreach (var s in new[]{-headW/2,-headW/4,headW/4,headW/2}) L(bx + s, yClamp, bx + s, yClamp + headH);
            foreach (var s in new[]{-1,1})
            {   // 大径实线，小径细线。螺纹小径线在螺母内部不应穿过。
                // The major-diameter line stops at the base bottom and resumes below the nut,
                // leaving the washer and nut span empty.
                L(bx + s*boltD/2, yClamp, bx + s*boltD/2, yBaseB);
                L(bx + s*boltD/2, yNutB, bx + s*boltD/2, shankBottom + chamfer);
                L(bx + s*boltD/2, shankBottom + chamfer, bx + s*(boltD/2 - chamfer), shankBottom);
                // Thin minor-diameter line inside the plates, drawn only when the thread reaches
                // above the base bottom and cut off at the head underside.
                if (threadBottom > yBaseB) L(bx + s*thread/2, Math.Min(threadBottom, yClamp), bx + s*thread/2, yBaseB, Thin);
                L(bx + s*thread/2, yNutB, bx + s*thread/2, shankBottom, Thin);
            }
            L(bx - (boltD/2 - chamfer), shankBottom, bx + (boltD/2 - chamfer), shankBottom);
            // A line across the full major diameter marks where the thread ends.
            if (threadBottom < yClamp && threadBottom > yBaseB) L(bx - boltD/2, threadBottom, bx + boltD/2, threadBottom);   // 末端螺纹线在两板间
            L(bx - washerOd/2, yBaseB, bx - washerOd/2, yWasherB);              // 垫圈侧
            L(bx + washerOd/2, yBaseB, bx + washerOd/2, yWasherB);
            L(bx - washerOd/2, yWasherB, bx + washerOd/2, yWasherB);
            L(bx - hole/2, yBaseB, bx + hole/2, yBaseB);
            L(bx - nutW/2, yNutB, bx + nutW/2, yNutB);                          // 螺母六角（倒角差忽略）
            L(bx - nutW/2, yWasherB, bx + nutW/2, yWasherB);
            foreach (var s in new[]{-nutW/2,-nutW/4,nutW/4,nutW/2}) L(bx + s, yWasherB, bx + s, yNutB);
            // The centre line overshoots the head top and the bolt tip by 3*scale, and bounds uses
            // the same margins.
            L(bx, yClamp + headH + 3 * scale, bx, shankBottom - 3 * scale, Center);
        }
        var bounds = new LayoutBox(cx - p.BaseLength/2, shankBottom - 3 * scale, cx + p.BaseLength/2, yClamp + headH + 3 * scale);
        // Plate volume minus p.Bolts cylinders of hole diameter through thickness t, times Steel.
        double WM(double l,double t,double w) => Steel*(l*t*w - p.Bolts * Math.PI*hole*hole/4 * t);
        double mBase = WM(p.BaseLength,p.BaseThickness,p.BaseWidth), mClamp = WM(p.ClampLength,p.ClampThickness,p.ClampWidth);
        string W(double kg) => kg.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        var boltCount = p.Bolts.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Each balloon point sits inside its part: near the right end of each plate, on the right
        // bolt's head, on the left washer's edge and on the right nut's face.
        var items = new[]
        {
            new AssemblyItem(new BomRowDraft("1", Part(p,1), "底板", "1", p.BaseMaterial, W(mBase), W(mBase)), new CadPoint(cx + p.BaseLength/2 - 12 * scale, (yBaseB + yClampB)/2)),
            new AssemblyItem(new BomRowDraft("2", Part(p,2), "压板", "1", p.ClampMaterial, W(mClamp), W(mClamp)), new CadPoint(cx + p.ClampLength/2 - 10 * scale, (yClampB + yClamp)/2)),
            new AssemblyItem(new BomRowDraft("3", "GB/T 5782", $"螺栓 M{N(boltD)}×{N(bolt.Length)}", boltCount, "8.8级"), new CadPoint(centres[1], yClamp + headH/2)),
            new AssemblyItem(new BomRowDraft("4", Code(washer.SourceStandardCode), $"垫圈 {N(washer.NominalSize)}", boltCount, "200HV"), new CadPoint(centres[0] - washerOd/2 + 1.5 * scale, yBaseB + washerT/2)),
            new AssemblyItem(new BomRowDraft("5", "GB/T 6170", $"螺母 M{N(boltD)}", boltCount, "8级"), new CadPoint(centres[1] + nutW/4 + 1 * scale, (yWasherB + yNutB)/2))
        };
        // Keeps the text before the first '-' of the washer's standard code.
        static string Code(string standard) => standard.Split('-')[0].Trim();
        // Notes worked from this joint's numbers. Technical holds the general assembly notes.
        string[] technical = [
            $"螺栓长度：两板厚 {N(p.BaseThickness)}+{N(p.ClampThickness)}、垫圈 {N(washerT)}、螺母 {N(nutH)}、伸出约 0.3d，合计 {needed:0.#} mm，按 GB/T 5782 取 {N(bolt.Length)}",
            $"通孔 Ø{N(hole)}（GB/T 5277 中等装配）"];
        return new BoltedJointLayout(frame, lines.ToArray(), hatches.ToArray(), items, bounds, bolt, washer, nut, hole, technical);
    }
    /// <summary>GB/T 196 粗牙螺距。</summary>
    private static double Coarse(double d) => d switch { 6 => 1, 8 => 1.25, 10 => 1.5, 12 => 1.75, 16 => 2, 20 => 2.5, 24 => 3, _ => 0.15 * d };

    public static readonly string[] Technical = ["装配前所有零件清洗干净，不得有毛刺、飞边。","螺栓按对角顺序均匀拧紧。"];
    /// <summary>
    /// Up to three decimals in the invariant culture, with trailing zeros dropped: 6.6 gives "6.6"
    /// and 10 gives "10".
    /// </summary>
    static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
