/*
 * Turns a deep groove ball bearing code, gear hub widths, optional gear data and optional power
 * and speed into a left-to-right list of shaft segments, end chamfers and shoulder fillets, a
 * centre-hole callout, design notes and warnings. Design runs in a fixed order: it looks up the
 * bearing and checks inputs, sets the gear-seat and collar diameters, estimates a minimum diameter
 * from power, picks fits and tolerances, works out optional gear geometry and decides between a
 * gear shaft and an assembled gear, then builds one of four segment layouts before adding edges,
 * tooth chamfers, the undercut and the centre hole. The local functions share the notes and
 * warnings lists and the bearing-derived values, so they are only called once those values are
 * set. Any rule the shaft cannot be designed around is raised as an ArgumentException.
 */
using System.Globalization;

namespace RenvaTro.Domain;

/// <summary>
/// Holds no state: all working data lives in the locals of Design and in its local functions.
/// </summary>
public static class ShaftDesigner
{
    /// <summary>
    /// Uses the invariant culture and at most three decimals with no trailing zeros, so note text
    /// does not depend on the machine's culture: 40 gives "40", 12.5 gives "12.5" and 1.23456 gives
    /// "1.235".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Find a built-in deep groove ball bearing by code. Throws ArgumentException when missing.</summary>
    public static BuiltInDeepGrooveBearingPart FindBearing(string code)
    {
        // A null code becomes empty. An empty or unknown code matches nothing and leads to the
        // throw below, whose message shows the code as it was given.
        var c = (code ?? "").Trim().ToUpperInvariant();
        // If the table held two rows with the same code, the first one would win.
        return BuiltInDeepGrooveBearings.Items.OfType<BuiltInDeepGrooveBearingPart>()
                   .FirstOrDefault(b => b.BearingCode.Equals(c, StringComparison.OrdinalIgnoreCase))
               ?? throw new ArgumentException($"GB/T 276 里没有深沟球轴承 {code}");
    }

    /// <summary>
    /// Rejected input and impossible geometry raise ArgumentException. Otherwise the result holds
    /// the segments indexed from left to right, together with the edges, notes, warnings and
    /// technical requirements collected along the way.
    /// </summary>
    public static ShaftDesign Design(ShaftDesignInput input)
    {
        // Notes are kept in call order. Later steps remove notes by their Item text and add them
        // again, so the item text acts as a key.
        var notes = new List<ShaftDesignNote>();
        var warnings = new List<string>();
        // Reads the last character of a fit class as its IT grade, for example "m6" gives 6 and
        // "k5" gives 5.
        int Grade(string fitClass) => int.Parse(fitClass[^1..], CultureInfo.InvariantCulture);
        void Note(string item, string value, string source) => notes.Add(new(item, value, source));

        var brg = FindBearing(input.Bearing);
        double d = brg.BoreDiameter;
        double B = brg.Width;
        Note("轴承", $"{brg.BearingCode}：d={N(d)} D={N(brg.OutsideDiameter)} B={N(B)} rs,min={N(brg.Chamfer)}", "GB/T 276-2013");
        // For the hub widths, the negated comparison also rejects null and NaN.
        if (input.GearHubWidth <= 0) throw new ArgumentException("齿轮轮毂宽度必须大于 0");
        if (input.Intermediate && !(input.Gear2HubWidth > 0))
            throw new ArgumentException("中间轴需要两个齿轮的轮毂宽（如 50 和 80）");

        // The gear seat is the smallest preferred diameter that is at least d+2, with 1e-9
        // absorbing floating-point error. If that value is more than 4 above d, the plain d+2 is
        // used instead. For example, with d=40 a next preferred value of 45 would exceed the
        // limit, so dg becomes 42.
        double dg = ShaftDesignRules.PreferredDiameters.First(v => v >= d + 2 - 1e-9);
        if (dg - d > 4 + 1e-9) dg = d + 2;
        Note("齿轮位直径", $"Ø{N(d)}+2h，非定位轴肩 h=1~2 → Ø{N(dg)}", "经验");
        // A factor of 1.14 gives a shoulder height of at least 0.07·dg on each side. The collar
        // width is b=ceil(1.4h). For example, if D came out as 48 for dg=42, then h=3 and
        // b=ceil(4.2)=5.
        double D = ShaftDesignRules.PreferredAtLeast(dg * 1.14);
        double h = (D - dg) / 2, b = Math.Ceiling(1.4 * h);
        var hmin = ShaftDesignRules.MinShoulderHeight(brg.Chamfer);
        // This is the smallest whole-millimetre diameter that gives the bearing at least the
        // minimum shoulder height. Subtracting 1e-9 keeps an exact integer from being rounded up
        // by one.
        double dMax = Math.Ceiling(d + 2 * hmin.Value - 1e-9);
        // Only on the non-intermediate shaft does the collar have to reach this diameter, so D is
        // raised and h and b are worked out again.
        if (!input.Intermediate && dMax > D) { D = dMax; h = (D - dg) / 2; b = Math.Ceiling(1.4 * h); }
        // When the collar sits between two gears, it is kept at least 10 wide.
        if (input.Intermediate && b < 10) b = 10;
        Note("轴环", $"Ø{N(dg)}+2h，h≥0.07d → Ø{N(D)}；宽 b≥1.4h → {N(b)}{(input.Intermediate ? "（两齿轮之间至少 10）" : "")}", "经验");
        if (!input.Intermediate) Note("轴承定位轴肩", "h_min=" + N(hmin.Value) + " → Ø" + N(dMax), hmin.Source);

        double? minimum = null;
        // Runs only when both power and speed are positive. The patterns bind both values.
        if (input.PowerKw is > 0 and var kw && input.Speed is > 0 and var rpm)
        {
            // The estimate is 112·cbrt(P/n), increased by 6% for one keyway. For example, P=4 kW
            // and n=400 give cbrt(0.01)≈0.2154, which becomes ≈24.13 and then ≈25.58.
            var dMinAll = ShaftDesignRules.A0Steel45 * Math.Cbrt(kw / rpm);
            minimum = dMinAll * 1.06;
            Note("最小直径", "A0·(P/n)^(1/3)=" + N(Math.Round(dMinAll, 2)) + "，一个键槽加大6%→" + N(Math.Round(minimum.Value, 2)), $"经验（A0={N(ShaftDesignRules.A0Steel45)}，45钢）");
            warnings.Add("最小直径按经验公式估算，需按实际载荷做强度校核");
        }

        // Takes the bearing seat tolerance class from the load case and the bore. A warning comes
        // back with it when the rule table flags one.
        var (bearingFit, bearingClassWarn) = ShaftDesignRules.BearingShaftClass(input.Load, d);
        if (bearingClassWarn != null) warnings.Add(bearingClassWarn);
        if (input.Load == ShaftLoad.Normal)
            warnings.Add("载荷按“正常”（Pr/Cr 0.06~0.12）取，若为轻载或重载请说明");
        // A removable gear gets the transition fit k6. Otherwise the interference fit r6 is used.
        string gearFit = input.GearRemovable ? "k6" : "r6";
        Note("轴承位公差", bearingFit.Value, bearingFit.Source);
        Note("齿轮位配合", "H7/" + gearFit + (input.GearRemovable ? "（常拆）" : ""), "经验");
        // The bearing seat Ra uses the grade read from the chosen bearing fit, while the gear seat
        // uses a fixed grade 6. Both pass ground: true, whereas the shaft extension below passes
        // false.
        var bearingRa = ShaftDesignRules.MatingRa(d, Grade(bearingFit.Value), ground: true);
        var gearRa = ShaftDesignRules.MatingRa(dg, 6, ground: true);
        // Cylindricity and shoulder face runout depend only on the bore. The gear seat runout is
        // taken at grade 7 for its own diameter.
        var (cyl, faceRun) = ShaftDesignRules.BearingSeatGeometry(d);
        var gearRun = ShaftDesignRules.Runout(dg, 7);
        // For the intermediate shaft the note leaves out the face runout, although the pinion
        // layout still applies faceRun to its shoulder.
        Note("轴承位几何公差", input.Intermediate
            ? "圆柱度 " + N(cyl.Value)
            : "圆柱度 " + N(cyl.Value) + "，轴肩轴向圆跳动 " + N(faceRun.Value), cyl.Source);
        Note("齿轮位径向圆跳动", N(gearRun.Value), gearRun.Source);

        // 齿轮位：先把齿轮参数算出来，再判断做成齿轮轴还是装配式齿轮
        RevolveGear? gear = null;
        // These stay 0 unless module and teeth are both given. They are read later only on paths
        // where the gear values were set.
        double tip = 0, root = 0, pitchDiameter = 0;
        if (input.Module is { } m && input.Teeth is { } z)
        {
            // IsFinite rejects a NaN or infinite module before the range checks.
            if (!double.IsFinite(m) || m <= 0 || m > 20 || z < 8 || z > 300)
                throw new ArgumentException("齿轮模数须大于 0、不超过 20，齿数须在 8~300 之间");
            // A null form means the code chooses between gear shaft and assembled gear from the e
            // criterion below.
            if (input.GearForm is not (null or "shaft" or "assembled"))
                throw new ArgumentException("齿轮结构只能是齿轮轴或装配式齿轮");
            double beta = 0;
            string? hand = null;
            if (input.Helical)
            {
                // A given helix angle takes priority over working it out from the centre distance.
                if (input.Helix is { } hx) beta = hx;
                else if (input.MateTeeth is { } z2 && input.CenterDistance is { } a && a > 0)
                {
                    // 中心距反算螺旋角：a=mn(z1+z2)/(2cosβ)
                    double cos = m * (z + z2) / (2 * a);
                    // If the centre distance is not larger than mn(z1+z2)/2, cos β is at least 1
                    // and has no angle. The negated check also catches NaN. For example, m=2,
                    // z=20, z2=80 and a=102 give cos=200/204≈0.9804, so β≈11.36°.
                    if (!(cos > 0 && cos < 1))
                        throw new ArgumentException($"中心距 {N(a)} 不大于 mn(z1+z2)/2={N(m * (z + z2) / 2)}，反算不出螺旋角；请核对中心距或直接给出螺旋角");
                    beta = Math.Acos(cos) * 180 / Math.PI;
                    // Degrees returns text with a %%d degree placeholder, which is swapped for °
                    // in the note.
                    Note("螺旋角", $"β=arccos[mn(z1+z2)/(2a)]=arccos[{N(m)}×({z}+{z2})/(2×{N(a)})]={RevolveGears.Degrees(beta).Replace("%%d", "°")}", "中心距反算（GB/T 1356 几何关系）");
                }
                else throw new ArgumentException("斜齿轮需要螺旋角（如“螺旋角 12°”），或给出中心距和配对齿轮齿数由程序反算");
                // The allowed range is (0°, 45°], so a helical gear with β=0 is rejected.
                if (!(beta > 0 && beta <= 45)) throw new ArgumentException($"螺旋角 {N(beta)}° 须在 0°~45° 之间（GB/T 10095.1 公式范围）");
                // Missing hand defaults to "left", and the next line records that assumption as a
                // warning.
                hand = input.Hand ?? "left";
                if (input.Hand == null) warnings.Add("旋向未给，按左旋；配对大齿轮应为右旋（经验）");
                if (beta is < 8 or > 20) warnings.Add($"螺旋角 {N(Math.Round(beta, 2))}° 不在常用 8°~20° 内，轴向力{(beta > 20 ? "较大，深沟球轴承需核算" : "较小，斜齿优势不明显")}（经验）");
                else warnings.Add("斜齿轮有轴向力，方向随旋向和转向，深沟球轴承可承受较小轴向力，请按载荷核算（经验）");
            }
            // This temporary gear uses a pressure angle of 20 and no profile shift, and it carries
            // no grade. It exists only to get the tip, pitch and root diameters. For example, a
            // spur gear with m=2 and z=20 gives 44, 40 and 35.
            var toothed = new RevolveGear(m, z, 20, 0, null, null, null, beta, hand, null);
            tip = RevolveGears.Tip(toothed);
            pitchDiameter = RevolveGears.Pitch(toothed);
            root = RevolveGears.Root(toothed);
            Note("齿轮参数", input.Helical
                ? $"mn={N(m)} z={z} β={RevolveGears.Degrees(beta).Replace("%%d", "°")} {(hand == "right" ? "右旋" : "左旋")}，分度圆 d=mn·z/cosβ=Ø{N(Math.Round(pitchDiameter, 3))}，齿顶圆 da=d+2mn=Ø{N(Math.Round(tip, 3))}，齿根圆 df=d−2.5mn=Ø{N(Math.Round(root, 3))}（αn=20°，xn=0，han*=1，cn*=0.25）"
                : $"m={N(m)} z={z}，齿顶圆 da=m(z+2)=Ø{N(tip)}，分度圆 d=mz=Ø{N(pitchDiameter)}，齿根圆 df=m(z−2.5)=Ø{N(root)}（直齿，α=20°，x=0，ha*=1，c*=0.25）", "GB/T 1356-2001");

            // 精度等级要进图纸：没给就按常用 7 级出，并如实说明
            int grade = 7;
            if (input.Accuracy is { } ag)
            {
                // Takes the first run of one or two digits in the text, so "8级" gives 8 and "精度
                // 10" gives 10. Text without digits gives 0, which the range check rejects.
                grade = System.Text.RegularExpressions.Regex.Match(ag, @"\d{1,2}") is { Success: true } mg
                    ? int.Parse(mg.Value, CultureInfo.InvariantCulture) : 0;
                if (grade is < 1 or > 11) throw new ArgumentException("齿面公差等级须为 1~11 级（GB/T 10095.1-2022）");
            }

            // e=(df−d)/2−t2：判断做成齿轮轴还是装配式齿轮（e<2.5m 宜做成齿轮轴）
            double? e = null;
            // The keyseat lookup is only used for gear seats in (10, 200]. Outside that range e
            // stays null, and the null-forgiving operator below relies on this range.
            if (dg is > 10 and <= 200)
            {
                var ks = ShaftDesignRules.KeySeatFor(dg)!.Value;
                // e is the radial material between the root circle and the bottom of the hub
                // keyway. For example, df=55, dg=42 and t2=3.3 give 6.5−3.3=3.2, which is below
                // 2.5m=5 when m=2, so automatic mode makes a gear shaft.
                e = (root - dg) / 2 - ks.HubDepth;
                Note("齿轮结构判断", $"e=(df−d)/2−t2=({N(root)}−{N(dg)})/2−{N(ks.HubDepth)}={N(Math.Round(e.Value, 2))}，2.5m={N(2.5 * m)}", "经验（e&lt;2.5m 宜做成齿轮轴；t2 按 GB/T 1095-2003）".Replace("&lt;", "<"));
            }
            // A lifted comparison with a null e is false. So in automatic mode an unknown e falls
            // through to the assembled branch, which throws on it.
            if (input.GearForm == "shaft" || (input.GearForm == null && e < 2.5 * m))
            {
                // Unlike the temporary gear, the kept gear carries the mate's tooth count, the
                // centre distance and the accuracy grade for the drawing.
                gear = new RevolveGear(m, z, 20, 0, null, input.MateTeeth, input.CenterDistance, beta, hand, grade);
                // A forced gear shaft is kept even when e would allow an assembled gear; only a
                // warning is added.
                if (input.GearForm == "shaft" && e is { } geoE && geoE >= 2.5 * m)
                    warnings.Add($"e={N(Math.Round(geoE, 2))} ≥ 2.5m，按经验也可做装配式齿轮（说“改装配式齿轮”）；当前为齿轮轴");
                else if (input.GearForm == null)
                    warnings.Add($"e={N(Math.Round(e!.Value, 2))} < 2.5m={N(2.5 * m)}，已做成齿轮轴（经验判据；要装配式齿轮请说明）");
            }
            else
            {
                if (e == null) throw new ArgumentException($"齿轮位 Ø{N(dg)} 超出 GB/T 1095 推荐表，无法确定轮毂键槽、判断齿轮结构；请写明“齿轮轴”或“装配式齿轮”");
                // If e≤0, the root circle cuts into the hub keyway, so an assembled gear is
                // impossible whatever the module.
                if (e.Value <= 0) throw new ArgumentException($"齿根圆 Ø{N(root)} 落到轮毂键槽里（e={N(Math.Round(e.Value, 2))}≤0），装配式齿轮不成立；请加大模数或齿数，或写明“齿轮轴”");
                if (e.Value < 2.5 * m)
                    warnings.Add($"e={N(Math.Round(e.Value, 2))} < 2.5m={N(2.5 * m)}，按经验宜做成齿轮轴；当前为装配式齿轮（说“改成齿轮轴”）");
                else warnings.Add($"e={N(Math.Round(e.Value, 2))} ≥ 2.5m，采用装配式齿轮（齿轮另画零件图）");
            }
        }

        // For an assembled helical gear the shaft layout stays the same as for a spur gear; only
        // the axial-load warning is added.
        if (input.Helical && gear == null) warnings.Add("斜齿轮做成装配式时，轴按同样规则设计，齿轮另画零件图；斜齿轴向力请按载荷核算轴承（经验）");

        List<ShaftSegmentDesign> segs;
        if (input.Intermediate)
        {
            // On the intermediate shaft the bearing seats are the thinnest sections, so the bore
            // itself is checked against the power-based minimum.
            if (minimum is { } mminI && d < mminI - 1e-9) throw new ArgumentException($"轴承 {brg.BearingCode} 内径 Ø{N(d)} 小于按功率估算的最小直径 Ø{N(Math.Round(mminI, 1))}，请选内径更大的轴承");
            // Each gear seat is 2 shorter than its hub. The hub therefore overhangs the seat, and
            // the sleeve or collar presses on the hub face rather than on a shaft step.
            double hub1 = input.GearHubWidth - 2, hub2 = input.Gear2HubWidth!.Value - 2;
            Note("段长", $"齿轮位=轮毂宽−2（{N(hub1)}、{N(hub2)}），轴承位=轴承宽+套筒位", "经验");
            // When no span is given, each bearing seat is lengthened by a default of 17 to make
            // room for a sleeve.
            double leftSeatExtension = 17, rightSeatExtension = 17;
            // The +4 covers the 2 of hub overhang on each side.
            double spanI = B + hub1 + b + hub2 + 4;
            // Only the two-keyed-gear layout uses the span here; the pinion layout handles the
            // span in its own branch below.
            if (gear == null && input.Span is { } spanInput)
            {
                if (!double.IsFinite(spanInput) || spanInput < spanI - 1e-9)
                    throw new ArgumentException($"轴承跨距 {N(spanInput)} 小于这根轴的最小结构 {N(spanI)}（轴承宽 {N(B)}、两齿轮位 {N(hub1)}+{N(hub2)}、轴环 {N(b)}、两侧轮毂伸出各 2），请加大跨距或减小齿轮轮毂宽");
                double free = spanInput - (B + hub1 + b + hub2);
                // Splits the free length with the rounded half on the left and the remainder on
                // the right, so the two always add up exactly. For example, free=35 gives 18 and
                // 17.
                leftSeatExtension = Math.Round(free / 2, MidpointRounding.AwayFromZero);
                rightSeatExtension = free - leftSeatExtension;
                Note("轴承跨距", $"{N(spanInput)}（两轴承中心距）：轴承位两侧各加长 {N(leftSeatExtension)}、{N(rightSeatExtension)}（装套筒）", "设计输入");
            }
            else if (gear == null)
                Note("套筒位", "两侧轴承位各比轴承宽长 17（套筒约 15，齿轮端面至箱体内壁 10~15）", "经验");
            if (gear != null)
            {
                // When no face width is given, the pinion face width falls back to the second hub
                // width.
                double faceI = input.FaceWidth ?? input.Gear2HubWidth!.Value;
                if (!(faceI > 0)) throw new ArgumentException("小齿轮齿宽必须大于 0");
                // The simplified pinion layout needs the root circle to clear both the collar and
                // the bearing shoulder.
                if (root <= Math.Max(D, dMax) + 1e-9) throw new ArgumentException($"齿根圆 Ø{N(root)} 不大于轴环 Ø{N(D)} 或轴承挡肩 Ø{N(dMax)}，当前简化结构不支持；请加大模数或齿数，或改装配式齿轮");
                double seatExtension = 17, armI = 15;
                if (input.Span is { } span)
                {
                    // With the span given, the big-gear bearing seat extension and the pinion-side
                    // shoulder share the free length. For example, span 200 with B=18, hub1=48,
                    // b=10 and face 60 leaves 64, which gives 32 and 32.
                    double free = span - (B + hub1 + b + faceI);
                    seatExtension = Math.Round(free / 2, MidpointRounding.AwayFromZero);
                    armI = free - seatExtension;
                    // Requires at least 2 for the sleeve and 5 for the shoulder. A span that is
                    // not finite is rejected here as well.
                    if (!double.IsFinite(span) || seatExtension < 2 - 1e-9 || armI < 5 - 1e-9)
                        throw new ArgumentException($"轴承跨距 {N(span)} 放不下轴承宽 {N(B)}、大齿轮位 {N(hub1)}、轴环 {N(b)}、齿宽 {N(faceI)}、套筒位 {N(2)} 和挡肩 {N(5)}（最小 {N(B + hub1 + b + faceI + 2 + 5)}），请加大跨距或减小齿宽");
                    Note("轴承跨距", $"{N(span)}（两轴承中心距）：大齿轮侧轴承位加长 {N(seatExtension)}（装套筒），小齿轮侧挡肩长 {N(armI)}", "设计输入");
                }
                else warnings.Add($"大齿轮侧轴承位加长 17（套筒约 15），小齿轮侧挡肩长按默认 15，实际由箱体轴向尺寸链确定；轴承跨距现为 {N(B + hub1 + b + faceI + seatExtension + armI)}，可说“轴承跨距改 xx”");
                Note("挡肩", $"Ø{N(dMax)}（h_min={N(hmin.Value)}），小齿轮侧轴承靠挡肩定位", hmin.Source);
                warnings.Add($"大齿轮侧轴承靠套筒和端盖定位：套筒长约 {N(seatExtension - 2)}（齿轮轮毂比齿轮位长 2）");
                warnings.Add("当前简化结构要求齿根圆大于轴环和轴承挡肩（待校核的结构约束）");
                // The grade and face width checks from the gear rules are passed on unchanged as
                // the exception message.
                var badGrade = RevolveGears.GradeRangeProblem(gear, faceI);
                if (badGrade != null) throw new ArgumentException(badGrade);
                if (input.Accuracy == null)
                    warnings.Add($"齿面公差等级未给，按 {gear.Grade} 级（一般减速器常用 7~8 级，经验）；可说“精度改 8 级”");
                warnings.Add("公法线长度只给公称值，上下偏差按侧隙另定");
                // Tolerances marked Signed are printed with ±, the others as plain magnitudes in
                // µm.
                Note("齿轮精度", "GB/T 10095.1-2022，等级 " + gear.Grade + "：检验 " + string.Join("，", RevolveGears.Tolerances(gear, faceI).Select(t =>
                    $"{t.Symbol} {(t.Signed ? "±" : "")}{N(t.Micrometres)}µm")) + "；齿厚用公法线 Wn/W", $"GB/T 10095.1-2022 5.3 公式(5)~(12)、5.2.3 圆整、表4 检验项目；Fr 按附录E（d={N(Math.Round(pitchDiameter, 3))}，b={N(faceI)}）");
                warnings.Add("齿面热处理和硬度按齿轮强度计算确定");
                const string tipH = "h8";
                // A single grade-7 runout taken at the tip diameter is used for both the radial
                // and the face runout of the teeth.
                var faceTipRun = ShaftDesignRules.Runout(tip, 7);
                Note("齿顶圆公差", "Ø" + N(tip) + tipH + "（齿顶圆柱面尺寸公差，不代表齿轮精度）", "经验");
                Note("齿轮几何公差", $"齿顶圆径向圆跳动 {N(faceTipRun.Value)}，靠轴环一侧端面轴向圆跳动 {N(faceTipRun.Value)}，均对 A-B", faceTipRun.Source);
                if (input.PinionLeft) warnings.Add("小齿轮画在左侧（零件左右镜像）");
                // The segments run left to right: the lengthened bearing seat A, the keyed
                // big-gear seat, the collar, the pinion teeth, the shoulder and bearing seat B.
                // With collarLeft false, the big gear's keyway ends 3 short of its right end, next
                // to the collar. The shoulder's face runout is on its right side, facing bearing
                // B.
                segs = new List<ShaftSegmentDesign>(6)
                {
                    Seg(0, "大齿轮侧", B + seatExtension, "A"),
                    GearSeg(1, "大齿轮+键", hub1, "大齿轮位", false),
                    new(2, ShaftSegmentRole.Collar, "轴环（大齿轮定位）", D, b, null, null, null, null, null, null, null, null, null, null),
                    new(3, ShaftSegmentRole.GearTeeth, $"小齿轮（齿轮轴，m{N(gear.Module)} z{gear.Teeth}）", tip, faceI, tipH, IsoTolerance.Limits(tipH, tip), 3.2, null, null, faceTipRun.Value, faceTipRun.Value, "left", null, null),
                    new(4, ShaftSegmentRole.Shoulder, "小齿轮侧轴承挡肩", dMax, armI, null, null, null, null, null, null, faceRun.Value, "right", ShaftDesignRules.ShoulderFaceRa.Value, null),
                    Seg(5, "小齿轮侧", B, "B"),
                };
            }
            else
            {
                // Each sleeve is 2 shorter than its bearing seat extension because the hub
                // overhangs the seat by 2.
                warnings.Add($"两侧轴承靠套筒和端盖定位：左套筒长约 {N(leftSeatExtension - 2)}，右套筒长约 {N(rightSeatExtension - 2)}（齿轮轮毂比齿轮位长 2）；轴承跨距 {N(B + hub1 + b + hub2 + leftSeatExtension + rightSeatExtension)}，可说“轴承跨距改 xx”");
                // Gear 2 has the collar on its left, so its keyway starts 3 from its left end.
                segs = new List<ShaftSegmentDesign>(5)
                {
                    Seg(0, "左", B + leftSeatExtension, "A"),
                    GearSeg(1, "齿轮 1+键", hub1, "齿轮 1 位", false),
                    new(2, ShaftSegmentRole.Collar, "轴环（两齿轮定位）", D, b, null, null, null, null, null, null, null, null, null, null),
                    GearSeg(3, "齿轮 2+键", hub2, "齿轮 2 位", true),
                    Seg(4, "右", B + rightSeatExtension, "B"),
                };
            }
        }
        else
        {
            double endD;
            // The extension diameter comes from the first source available: the user's value, then
            // the power-based minimum, then a value worked back from the bore.
            if (input.EndDiameter is { } fit) { endD = fit; Note("轴端直径", "Ø" + N(endD) + "（用户给定）", "设计输入"); }
            else if (minimum is { } minimum0)
            {
                // If no extension row is large enough, the smallest preferred diameter not below
                // the minimum is used instead.
                endD = ShaftDesignRules.ExtensionAtLeast(minimum0)?.D ?? ShaftDesignRules.PreferredAtLeast(minimum0);
                Note("轴端直径", "最小直径 " + N(Math.Round(minimum0, 2)) + " 圆整到 GB/T 1569 直径 Ø" + N(endD), "GB/T 1569-2005 表1");
            }
            else
            {
                // Picks the largest extension diameter below the bore whose seal step (preferred
                // ≥1.14v) still fits within d. An empty result becomes 0 and is rejected.
                endD = ShaftDesignRules.Extensions.Select(e => e.D).Where(v =>
                    v < d && ShaftDesignRules.PreferredAtLeast(v * 1.14) <= d).DefaultIfEmpty(0).Max();
                if (endD <= 0) throw new ArgumentException("没给轴端直径或功率转速，且轴承内径太小，无法倒推轴端直径");
                Note("轴端直径", "按轴承内径倒推 Ø" + N(endD) + "（GB/T 1569 直径）", "经验");
                warnings.Add("轴端直径是按轴承内径倒推的，请确认与联轴器/带轮孔径一致");
            }
            var extensionRow = ShaftDesignRules.ExtensionFor(endD);
            // This matches a row that is not an exact table match, so the tolerance and length are
            // read from the nearest row.
            if (extensionRow is ({ } x, false))
                warnings.Add($"Ø{N(endD)} 不是 GB/T 1569 轴伸直径，公差和长度按 Ø{N(x.Value.D)} 一行取");
            // The seal step gives the extension a shoulder of h≥0.07·endD.
            double seal = ShaftDesignRules.PreferredAtLeast(endD * 1.14);
            // 给轴端直径（Ø36）倒推时密封段（Ø41）反过来大于轴承内径（Ø40）——轴承装不上去
            if (seal > d + 1e-9)
            {
                // Only a diameter given by the user is reduced here. A computed diameter that
                // fails this test reaches the throw below.
                if (input.EndDiameter is { } wanted)
                {
                    // The replacement is the largest extension diameter below the wanted one whose
                    // seal step fits within the bore and which is not below the power-based
                    // minimum.
                    double reducedD = ShaftDesignRules.Extensions.Select(e => e.D).Where(v =>
                        v < wanted && ShaftDesignRules.PreferredAtLeast(v * 1.14) <= d + 1e-9
                        && (minimum is not { } mins || !(v < mins - 1e-9))).DefaultIfEmpty(0).Max();
                    if (reducedD > 0)
                    {
                        warnings.Add($"轴端 Ø{N(wanted)} 装不下轴承 {brg.BearingCode}（内径 Ø{N(d)}，密封段至少要 Ø{N(seal)}），轴端已改为 Ø{N(reducedD)}，如需保持 Ø{N(wanted)}，请选内径不小于 Ø{N(seal)} 的轴承");
                        // The earlier diameter note is replaced, not duplicated.
                        notes.RemoveAll(n => n.Item == "轴端直径");
                        Note("轴端直径", $"Ø{N(reducedD)}（给定 Ø{N(wanted)} 装不下轴承 {brg.BearingCode}，按能装下的最大 GB/T 1569 直径取）", "GB/T 1569-2005 表1");
                        endD = reducedD;
                        // The row and the seal diameter must be worked out again, or they would
                        // still describe the rejected diameter.
                        extensionRow = ShaftDesignRules.ExtensionFor(endD);
                        seal = ShaftDesignRules.PreferredAtLeast(endD * 1.14);
                    }
                }
            }
            if (seal > d + 1e-9)
                throw new ArgumentException($"密封段至少要 Ø{N(seal)}（轴端 Ø{N(endD)} 定位轴肩 h≥0.07d），已大于轴承 {brg.BearingCode} 内径 Ø{N(d)}，请选内径更大的轴承或减小轴端直径");
            Note("密封段直径", "Ø" + N(endD) + "+2h，h≥0.07d → Ø" + N(seal), "经验");
            // When the seal step equals the bore, only the tolerances tell the two apart, and the
            // bearing must be pushed over the seal section.
            if (Math.Abs(seal - d) < 1e-9)
                warnings.Add($"密封段与轴承位同为 Ø{N(d)}，靠公差区分（{(input.Seal == ShaftSeal.Felt ? "f9" : "h11")} 与轴承位公差），装配时轴承需从密封段推过");
            double junction;
            // The extension length is hub length − 2 when a hub length is given. Otherwise it is
            // the table's long or short length if that is positive. Failing both, it is a 1.5d hub
            // rounded up, minus 2, so endD=30 gives 45−2=43.
            if (input.EndHubLength is { } hubLen) { junction = hubLen - 2; Note(input.EndPart + "轮毂长", N(hubLen) + "（用户给定），轴端段长=轮毂长−2=" + N(junction), "经验"); }
            else if (extensionRow is ({ } ext, _) && (input.ShortExtension ? ext.Value.Short : ext.Value.Long) > 0)
            {
                junction = input.ShortExtension ? ext.Value.Short : ext.Value.Long;
                Note("轴伸长度", (input.ShortExtension ? "短" : "长") + "系列 L=" + N(junction) + "（未给轮毂长）", ext.Source);
            }
            else { junction = Math.Ceiling(1.5 * endD) - 2; Note(input.EndPart + "轮毂长", "1.5d → " + N(junction + 2) + "（未给定）", "经验"); }
            // For example, B=18 gives a seal section of ceil(27)=27.
            double sealLen = Math.Ceiling(1.5 * B);
            // The 10 is a default transition length. When a span is given, the transition also
            // absorbs the right share of any spare length.
            double gearLen = input.GearHubWidth - 2, trans = 10;
            double bearingShoulder = B;
            ShaftSegmentDesign? teethSeg = null;
            (double Left, double Right) shoulders = (15, 15);
            if (gear != null)
            {
                double faceS = input.FaceWidth ?? input.GearHubWidth;
                if (!(faceS > 0)) throw new ArgumentException("齿宽必须大于 0");
                // The simplified gear-shaft layout needs the root circle to clear the bearing
                // shoulder on both sides.
                if (root <= dMax + 1e-9) throw new ArgumentException($"齿根圆 Ø{N(root)} 不大于轴承挡肩 Ø{N(dMax)}（GB/T 5868 最小挡肩），当前简化结构不支持（实际可另加退刀空间等处理）；请加大模数或齿数，或换内径更小的轴承");
                var armS = 15.0;
                var bossS = 15.0;
                Note("挡肩", $"Ø{N(dMax)}（h_min={N(hmin.Value)}），两侧默认长 15，由箱体轴向尺寸链确定", hmin.Source + "；长度为经验默认值");
                if (input.Span is { } span)
                {
                    // Both shoulders share what the span leaves after one bearing width and the
                    // face width. For example, span 100, B=18 and face 50 leave 32, which gives 16
                    // and 16. Each shoulder must be at least 5.
                    double free = span - B - faceS;
                    bossS = Math.Round(free / 2, MidpointRounding.AwayFromZero);
                    armS = free - bossS;
                    if (!double.IsFinite(span) || bossS < 4.999999999 || armS < 4.999999999)
                        throw new ArgumentException($"轴承跨距 {N(span)} 放不下轴承宽 {N(B)}、齿宽 {N(faceS)} 和两侧至少 {N(5)} 的挡肩（最小 {N(B + faceS + 10)}），结构尺寸冲突；请加大跨距或减小齿宽");
                    Note("轴承跨距", $"{N(span)}（两轴承中心距）：两侧挡肩长 {N(bossS)}、{N(armS)}", "设计输入");
                }
                else warnings.Add("两侧挡肩长按默认 15 取，实际由箱体轴向尺寸链确定，建议按箱体给出轴承跨距（现为 " + N(B + faceS + bossS + armS) + "）");
                warnings.Add("当前简化结构要求齿根圆大于轴承挡肩（待校核的结构约束）");
                var badGrade = RevolveGears.GradeRangeProblem(gear, faceS);
                if (badGrade != null) throw new ArgumentException(badGrade);
                if (input.Accuracy == null)
                    warnings.Add($"齿面公差等级未给，按 {gear.Grade} 级（一般减速器常用 7~8 级，经验）；可说“精度改 8 级”");
                warnings.Add("公法线长度只给公称值，上下偏差按侧隙另定");
                Note("齿轮精度", "GB/T 10095.1-2022，等级 " + gear.Grade + "：检验 " + string.Join("，", RevolveGears.Tolerances(gear, faceS).Select(t =>
                    $"{t.Symbol} {(t.Signed ? "±" : "")}{N(t.Micrometres)}µm")) + "；齿厚用公法线 Wn/W", $"GB/T 10095.1-2022 5.3 公式(5)~(12)、5.2.3 圆整、表4 检验项目；Fr 按附录E（d={N(Math.Round(pitchDiameter, 3))}，b={N(faceS)}）");
                warnings.Add("齿面热处理和硬度按齿轮强度计算确定");
                const string tipH = "h8";
                var faceTipRun = ShaftDesignRules.Runout(tip, 7);
                Note("齿顶圆公差", "Ø" + N(tip) + tipH + "（齿顶圆柱面尺寸公差，不代表齿轮精度）", "经验");
                Note("齿轮几何公差", $"齿顶圆径向圆跳动 {N(faceTipRun.Value)}，靠轴伸一侧端面轴向圆跳动 {N(faceTipRun.Value)}，均对 A-B", faceTipRun.Source);
                // The teeth segment is built with index 3 and renumbered to 4 when the layout is
                // put together.
                teethSeg = new(3, ShaftSegmentRole.GearTeeth, $"齿轮（齿轮轴，m{N(gear.Module)} z{gear.Teeth}）", tip, faceS, tipH, IsoTolerance.Limits(tipH, tip), 3.2, null, null, faceTipRun.Value, faceTipRun.Value, "left", null, null);
                shoulders = (bossS, armS);
            }
            Note("段长", "密封段=1.5B，齿轮位=轮毂宽−2，过渡段=" + N(trans), "经验");
            // The minimum span is used only for the assembled layout.
            double minSpan = B + gearLen + b + trans;
            if (gear == null)
            {
                var s = input.Span;
                if (s.HasValue)
                {
                    double sv = s.Value;
                    if (!double.IsFinite(sv) || sv < minSpan - 1e-9)
                        throw new ArgumentException($"轴承跨距 {N(sv)} 小于这根轴的最小结构 {N(minSpan)}（轴承宽 {N(B)}、齿轮位 {N(gearLen)}、轴环 {N(b)}、过渡段 {N(trans)}），请加大跨距或减小齿轮轮毂宽");
                    double free = sv - minSpan;
                    // The left bearing seat takes the rounded half, which makes room for a sleeve,
                    // and the right transition takes the rest. For example, minSpan 100 and span
                    // 115 give a=8 and c=7.
                    double a = Math.Round(free / 2, MidpointRounding.AwayFromZero), c = free - a;
                    bearingShoulder = B + a; trans += c;
                    Note("轴承跨距", $"{N(sv)}（两轴承中心距）：最小结构 {N(minSpan)}，左轴承位加长 {N(a)}（装套筒），右过渡段加长 {N(c)}", "设计输入");
                    // The sleeve is a−2 because the gear hub overhangs its seat by 2.
                    warnings.Add(a > 2 + 1e-9
                        ? "左轴承与齿轮之间的套筒长约 " + N(a - 2) + "（左轴承位加长 " + N(a) + "，齿轮轮毂比齿轮位长 2）"
                        : "轴承跨距接近最小结构，左轴承与齿轮之间几乎没有套筒位置，请核对");
                }
                else warnings.Add("左轴承与齿轮之间靠套筒定位，套筒长按箱体确定；本版轴承位长只取轴承宽（轴承跨距 " + N(minSpan) + "，可说“轴承跨距改 xx”）");
            }
            // The extension tolerance comes from its table row. k6 is used when there is no row or
            // the row has no class.
            string headFit = (extensionRow is ({ } row, _) ? row.Value.Class : null) ?? "k6";
            // A felt seal gets f9, and any other seal kind gets h11.
            string sealFit = input.Seal == ShaftSeal.Felt ? "f9" : "h11";
            Note(input.EndPart + "位配合", "H7/" + headFit, extensionRow is ({ } x2, _) ? x2.Source + "（轴伸公差；孔 H7 为经验）" : "经验");
            Note("密封段公差", sealFit, "经验");
            var endRa = ShaftDesignRules.MatingRa(endD, 6, ground: false);
            double sealRa = input.Seal == ShaftSeal.Felt ? 1.6 : 0.8;
            // This roughness note covers the assembled layout. The gear-shaft and intermediate
            // layouts write their own roughness notes, at 345 and 382.
            if (gear == null) Note("粗糙度", $"轴承位 Ra{N(bearingRa.Value)}（磨），齿轮位 Ra{N(gearRa.Value)}（磨），{input.EndPart}位 Ra{N(endRa.Value)}（车），轴肩端面 Ra{N(ShaftDesignRules.ShoulderFaceRa.Value)}", bearingRa.Source + "；齿轮位/轴端参照表8为经验");
            Note("密封段粗糙度", "Ra" + N(sealRa), "经验");
            if (teethSeg != null)
            {
                Note("粗糙度", $"轴承位 Ra{N(bearingRa.Value)}（磨），齿顶圆 Ra3.2，{input.EndPart}位 Ra{N(endRa.Value)}（车），轴肩端面 Ra{N(ShaftDesignRules.ShoulderFaceRa.Value)}", bearingRa.Source + "；齿顶圆/轴端为经验");
                // Gear-shaft layout: extension, seal, bearing seat A at plain width B, left
                // shoulder, teeth, right shoulder and bearing seat B.
                segs = new List<ShaftSegmentDesign>(7)
                {
                    new(0, ShaftSegmentRole.End, input.EndPart + "+键", endD, junction, headFit, IsoTolerance.Limits(headFit, endD), endRa.Value, Keyway(endD, junction, "轴端"), null, null, null, null, null, null),
                    new(1, ShaftSegmentRole.Seal, input.Seal == ShaftSeal.Felt ? "毡圈密封" : "唇形密封", seal, sealLen, sealFit, IsoTolerance.Limits(sealFit, seal), sealRa, null, null, null, null, null, null, null),
                    Seg(2, "左", B, "A"),
                    new(3, ShaftSegmentRole.Shoulder, "左轴承挡肩", dMax, shoulders.Left, null, null, null, null, null, null, faceRun.Value, "left", ShaftDesignRules.ShoulderFaceRa.Value, null),
                    teethSeg with { Index = 4 },
                    new(5, ShaftSegmentRole.Shoulder, "右轴承挡肩", dMax, shoulders.Right, null, null, null, null, null, null, faceRun.Value, "right", ShaftDesignRules.ShoulderFaceRa.Value, null),
                    Seg(6, "右", B, "B"),
                };
            }
            else
            {
                // Assembled layout: extension, seal, bearing seat A (possibly lengthened), keyed
                // gear seat with the collar on its right, collar, transition shoulder and bearing
                // seat B.
                segs = new List<ShaftSegmentDesign>(7)
                {
                    new(0, ShaftSegmentRole.End, input.EndPart + "+键", endD, junction, headFit, IsoTolerance.Limits(headFit, endD), endRa.Value, Keyway(endD, junction, "轴端"), null, null, null, null, null, null),
                    new(1, ShaftSegmentRole.Seal, input.Seal == ShaftSeal.Felt ? "毡圈密封" : "唇形密封", seal, sealLen, sealFit, IsoTolerance.Limits(sealFit, seal), sealRa, null, null, null, null, null, null, null),
                    Seg(2, "左", bearingShoulder, "A"),
                    GearSeg(3, "齿轮+键", gearLen, "齿轮位", false),
                    new(4, ShaftSegmentRole.Collar, "轴环（齿轮定位）", D, b, null, null, null, null, null, null, null, null, null, null),
                    new(5, ShaftSegmentRole.Shoulder, "右轴承定位轴肩", dMax, trans, null, null, null, null, null, null, faceRun.Value, "right", ShaftDesignRules.ShoulderFaceRa.Value, null),
                    Seg(6, "右", B, "B"),
                };
            }
            // When the collar already equals the bearing shoulder diameter, the transition segment
            // at index 5 is dropped. The collar takes over its length and face data, and the later
            // segments move down one index, so bearing seat B goes from 6 to 5.
            if (teethSeg == null && Math.Abs(dMax - D) < 1e-9)
            {
                segs.RemoveAt(5);
                warnings.Add("轴环直径已满足右轴承挡肩高度，过渡段并入轴环");
                segs[4] = segs[4] with { L = b + trans, Purpose = "轴环（齿轮定位兼右轴承挡肩）", FaceRunout = faceRun.Value, FaceRunoutSide = "right", FaceRa = ShaftDesignRules.ShoulderFaceRa.Value };
                for (int i = 5; i < segs.Count; i++) segs[i] = segs[i] with { Index = i };
            }
            if (input.ExtensionRight) warnings.Add(input.EndPart + "轴伸画在右端（零件左右镜像）");
        }

        if (input.Intermediate)
        {
            Note("粗糙度", $"轴承位 Ra{N(bearingRa.Value)}（磨），齿轮位 Ra{N(gearRa.Value)}（磨）", bearingRa.Source + "；齿轮位参照表8为经验");
        }

        var edges = new List<ShaftEdge>();
        // Each end chamfer is chosen from that end segment's own diameter.
        var left = ShaftDesignRules.EdgeForDiameter(segs[0].D);
        edges.Add(new(0, "left", "chamfer", left.Value, left.Source));
        int li = segs.Count - 1;
        var right = ShaftDesignRules.EdgeForDiameter(segs[li].D);
        edges.Add(new(li, "right", "chamfer", right.Value, right.Source));
        // Fillets next to bearing seats are limited by the bearing's chamfer.
        var fil = ShaftDesignRules.MaxShoulderFillet(brg.Chamfer);
        for (int i = 0; i < li; i++)
        {
            var g = segs[i]; var next = segs[i + 1];
            // Steps with equal diameters, such as a seal section the same size as the bore, get no
            // fillet.
            if (Math.Abs(g.D - next.D) < 1e-9) continue;
            // The fillet sits on the smaller-diameter segment, on the side facing the step. For
            // example, 40 followed by 48 puts it on segment i, right side.
            int shIndex = g.D < next.D ? i : i + 1;
            string shSide = shIndex == i ? "right" : "left";
            double under = Math.Min(g.D, next.D);
            double step = Math.Abs(g.D - next.D) / 2;
            // 圆角不能大于台阶高度
            double Fit(double want) => Math.Min(want, ShaftDesignRules.EdgeAtMost(step - 1e-6));
            // Adds an explanation to the source text only when the radius was actually reduced.
            string Capped(double want, double fitted) => fitted < want ? "；台阶高 " + N(step) + "，圆角须小于台阶高，取 R" + N(fitted) : "";
            if (segs[shIndex].Role == ShaftSegmentRole.BearingSeat)
            {
                double pref = ShaftDesignRules.EdgeAtMost(fil.Value);
                double fitted = Fit(pref);
                edges.Add(new(shIndex, shSide, "fillet", fitted, fil.Source + "（r≤ras,max=" + N(fil.Value) + "）" + Capped(pref, fitted)));
            }
            else
            {
                var r = ShaftDesignRules.EdgeForDiameter(under);
                double fitted = Fit(r.Value);
                edges.Add(new(shIndex, shSide, "fillet", fitted, r.Source + Capped(r.Value, fitted)));
            }
        }
        Note("倒角/圆角", $"轴端 C{N(left.Value)}/C{N(right.Value)}，轴承处圆角 ≤ R{N(fil.Value)}", left.Source + "；" + fil.Source);

        // 齿轮位齿宽两端倒角（经验 0.5m，不大于齿顶高一半）
        if (gear != null)
        {
            var teeth = segs.FirstOrDefault(g => g.Role == ShaftSegmentRole.GearTeeth);
            if (teeth != null)
            {
                // The chamfer is about 0.5m rounded down to a table size, and it must stay below a
                // tenth of the face width. For example, m=2 asks for 1, but a face of 8 forces a
                // size below 0.8.
                double ch0 = ShaftDesignRules.EdgeAtMost(0.5 * gear.Module);
                double chamfer = ch0;
                if (chamfer >= teeth.L / 10) chamfer = ShaftDesignRules.EdgeAtMost(teeth.L / 10 - 1e-6);
                // A size of 0 adds no tooth chamfer and no note.
                if (chamfer > 0)
                {
                    edges.Add(new(teeth.Index, "left", "chamfer", chamfer, "经验"));
                    edges.Add(new(teeth.Index, "right", "chamfer", chamfer, "经验"));
                    Note("齿端倒角", "齿顶棱边 C" + N(chamfer) + "（约 0.5m，不超过齿顶高的一半" + (chamfer < ch0 ? "，且小于齿宽的 1/10" : "") + "；不倒整个齿宽、不碰齿根）", "经验");
                }
                if (!input.Intermediate)
                {
                    // A gear shaft with an extension has no gear seat or collar, so those
                    // assembled-only notes are removed and the segment-length note is written
                    // again.
                    var assembledOnly = new[] { "齿轮位直径", "轴环", "齿轮位配合", "齿轮位径向圆跳动", "段长" };
                    notes.RemoveAll(n => assembledOnly.Contains(n.Item));
                    Note("段长", $"密封段=1.5B，齿宽={N(teeth.L)}，两侧挡肩见上", "经验");
                }
                else
                {
                    // On the intermediate pinion layout, the segment-length note is rebuilt from
                    // the final segments and the sleeve note is dropped.
                    notes.RemoveAll(n => n.Item is "段长" or "套筒位");
                    Note("段长", $"大齿轮位=轮毂宽−2={N(segs[1].L)}，轴环 {N(segs[2].L)}，齿宽 {N(teeth.L)}", "经验");
                }
            }
        }

        if (input.Undercut)
        {
            // The grinding undercut is sized from the bore and only reported; no segment is
            // changed.
            var groove = ShaftDesignRules.GrindingUndercut(d);
            var (eb1, eh2, er) = groove.Value;
            Note("砂轮越程槽", $"b1={N(eb1)} h={N(eh2)} r={N(er)}", groove.Source);
            warnings.Add("越程槽尺寸已算出，出图暂不画（回转体绘图还不支持退刀槽）");
        }

        // Only the gear-shaft variant adds the root-fillet line.
        string[] tech = gear == null
            ? new[] { "调质处理 220~250 HBW。", "未注倒角 C1，去毛刺、锐边倒钝。", "未注尺寸公差按 GB/T 1804-m。", "未注几何公差按 GB/T 1184-K。" }
            : new[] { "调质处理 220~250 HBW。", "齿根圆滑过渡，棱角倒钝。", "未注倒角 C1，去毛刺、锐边倒钝。", "未注尺寸公差按 GB/T 1804-m。", "未注几何公差按 GB/T 1184-K。" };
        // 中心孔按最大直径选（GB/T 145），轴端放不下就不标
        string ch = null!;
        // The largest diameter picks the table row. The end checks use the thinner end and the
        // smallest end-face diameter, meaning the diameter minus twice its chamfer, so an end of
        // 30 with C1 gives 28.
        double largest = segs.Max(g => g.D);
        double smallestEndD = Math.Min(segs[0].D, segs[^1].D);
        double smallestEnd = Math.Min(EndChamfer(0, "left"), EndChamfer(segs.Count - 1, "right"));
        var holes = ShaftDesignRules.CenterHoles;
        // The index is −1 when the largest diameter falls outside every row.
        int ci = Array.FindIndex(holes, HoleFits);
        if (ci < 0) warnings.Add("最大直径 Ø" + N(largest) + " 不在中心孔参考表（>10~220）内，未标中心孔，请按工艺另定");
        else
        {
            // Searches from the chosen row down to smaller holes for the first one that fits the
            // thinner end.
            var ok = holes.Take(ci + 1).Reverse().FirstOrDefault(HoleClears);
            if (ok == null) warnings.Add("轴端太细，放不下参考表中的 B 型中心孔，未标中心孔，请按工艺另定");
            else {
                // The callout has the form B{D}/{D1}, and it stays unset when no hole fits.
                ch = "B" + N(ok.D) + "/" + N(ok.D1);
                Note("中心孔", $"两端 B 型 D={N(ok.D)} D1={N(ok.D1)}，标 2×GB/T 4459.5-{ch}（要求保留）；按最大直径 Ø{N(largest)} 选" + (ok != holes[ci] ? "，轴端较细降一档" : "") + (holes[ci].Avoided ? "；表中括号规格尽量不用，取下一档" : ""), "GB/T 145-2001 表2（B 型）；按直径选择为手册 表1-19（参考数据，非 GB/T 145 内容）；标注 GB/T 4459.5-1999");
            }
        }
        // The local functions declared below are only called after segs, edges and largest have
        // their final values.
        return new ShaftDesign(input, brg, segs, edges, notes, warnings, tech, 6.3, gear, ch);

        // A row's range is open at Above and closed at UpTo.
        bool HoleFits(ShaftDesignRules.CenterHole r) => largest > r.Above && largest <= r.UpTo;
        // The end must reach the row's minimum, and the hole's D1 must be strictly smaller than
        // the flat end-face diameter.
        bool HoleClears(ShaftDesignRules.CenterHole r) => smallestEndD >= r.EndMin && r.D1 < smallestEnd - 1e-9;

        // Uses the largest chamfer on that side, or 0 if there is none, so the result is the flat
        // end-face diameter.
        double EndChamfer(int index, string side) =>
            segs[index].D - 2 * edges.Where(e => e.Segment == index && e.Side == side && e.Kind == "chamfer")
                .Select(e => e.Size).DefaultIfEmpty(0).Max();

        // Every bearing seat shares the bore, fit, limits, Ra and cylindricity. Only the side
        // label, the length and the datum letter differ.
        ShaftSegmentDesign Seg(int index, string side, double length, string datum) =>
            new(index, ShaftSegmentRole.BearingSeat, side + "轴承 " + brg.BearingCode, d, length, bearingFit.Value,
                IsoTolerance.Limits(bearingFit.Value, d), bearingRa.Value, null, cyl.Value, null, null, null, null, datum);

        // Every gear seat gets the same diameter, fit, Ra and runout, plus a keyway placed 3 from
        // its collar end.
        ShaftSegmentDesign GearSeg(int index, string purpose, double length, string place, bool collarLeft) =>
            new(index, ShaftSegmentRole.GearSeat, purpose, dg, length, gearFit, IsoTolerance.Limits(gearFit, dg), gearRa.Value,
                Keyway(dg, length, place, true, collarLeft), null, gearRun.Value, null, null, null, null);

        // The key length is the largest standard length that leaves 10 on a gear seat or 5 on the
        // extension. An extension key is centred; a gear key sits 3 from the collar end. For
        // example, a gear seat of 46 with a 36 key gives an offset of 3 with the collar on the
        // left, or 46−36−3=7 with it on the right.
        ShaftKeyway Keyway(double dia, double segLength, string place, bool forGear = false, bool collarLeft = false)
        {
            var seat = ShaftDesignRules.KeySeatFor(dia)!;
            var ks = seat.Value;
            double keyLen = ShaftDesignRules.KeyLengths.Where(l => l <= segLength - (forGear ? 10 : 5) + 1e-9).DefaultIfEmpty(0).Max();
            // Thrown when even the shortest standard key length is longer than the segment allows.
            if (keyLen <= 0) throw new ArgumentException($"{place}段长 {N(segLength)} 放不下键（b={N(ks.B)}）");
            var sym = ShaftDesignRules.KeywaySymmetry(ks.B);
            // The note gives both the depth t1 and the d−t1 dimension with its deviation.
            double dev = ShaftDesignRules.ShaftDepthDeviation(ks.B).Value;
            Note(place + "键槽",
                $"键 {N(ks.B)}×{N(ks.H)}×{N(keyLen)}，槽深 t1={N(ks.ShaftDepth)} +{N(dev)}（标 d−t1={N(dia - ks.ShaftDepth)} 0/−{N(dev)}），槽宽 N9，对称度 {N(sym.Value)}，槽长公差 H14（图上不标）",
                $"{seat.Source}；对称度 {sym.Source}；键长按 GB/T 1096 L 系列≤段长−{(forGear ? 10 : 5)}" + (forGear ? "，键槽距轴环端 3" : "") + "（经验）");
            return new ShaftKeyway(ks.B, ks.H, ks.ShaftDepth, keyLen,
                !forGear ? (segLength - keyLen) / 2 : collarLeft ? 3 : segLength - keyLen - 3,
                "N9", IsoTolerance.Limits("N9", ks.B), sym.Value, seat.Source);
        }
    }
}
