/*
 * Computes where every line, circle, arc, hatch, dimension and label of a turned-part drawing
 * goes, without building any geometry. A main loop walks the segments left to right: it collects
 * the outer profile, draws the inner, pocket, gear and hole lines, hatches in section and adds
 * each segment's diameter and length dimensions. Later passes add the shoulder lines, round the
 * profile corners and build the end view with its circles, bolt pattern and keyway notch. They
 * then place the cross sections below the main view, clear of each other, and compute the bounds
 * and the technical-note anchor. Local functions capture the shared lists and the origin `at`, so
 * all coordinates come from the same part-local frame: x runs along the axis from the left face
 * and y is radial. Everything ends up in a single RevolveLayout.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>把回转旋转体蓝图绘制并排成国标工程视图：主视图、端视图、基准轴线、首末面圆视图、多段直径尺寸、整体长度尺寸和技术要求。</summary>
public static partial class RevolveDrawingTools
{
    /// <summary>按技术制图规则布置阶梯轴视图及其尺寸和技术要求，不生成几何体。</summary>
    private static RevolveLayout Build(RevolveDrawingArguments p, FrameOptions frame, double s, CadPoint at)
    {
        List<FrameLine> CL = [];                    // 投影线（轮廓/中心）
        List<RevolveEndCircle> CC = [];             // 首面投影圆（端视图）
        List<RevolveHatch> CH = [];                 // 剖面区域
        List<CadPoint> upperProfile = [];           // 上半段外轮廓
        List<CadPoint> lowerProfile = [];           // 下半段（将被反转）
        List<RevolveLinearNote> linear = [];        // 尺寸
        List<PlateRoundNote> ROUND = [];            // 直径尺寸
        List<RevolveLabel> CLABEL = [];             // 向视图/剖视图/局部视图标记
        List<RevolveArrow> CARROW = [];             // 视图方向箭头
        // Arcs for the end-view bore keyway gap and for the rounded ends of closed shaft keyways
        // in the main view.
        List<RevolveArc> CARC = [];
        // Cross-section geometries, in request order; the first becomes FIRST and the rest are
        // passed to the layout separately.
        List<RevolveCrossGeometry> CCS = [];
        RevolveSegment[] SEGS = p.Segments;
        // TOTAL is the axial length and MAXD the largest outer diameter. Max throws on an empty
        // array, so at least one segment is required; SEGS[0] and SEGS[^1] below rely on this as
        // well.
        double TOTAL = SEGS.Sum(v => v.L), MAXD = SEGS.Max(v => v.D);
        // The end view's centre lies to the right of the left face by the part length plus a gap
        // of at least 30*s. Example: TOTAL 200, MAXD 80, s 1 gives a gap of max(30, 68) = 68, so
        // endX is 268.
        double endX = TOTAL +
                      Math.Max(30 * s, MAXD * 0.85);    // 主、右端视图横向相邻。
        CadPoint endAt = new(at.X + endX, at.Y);
        double x = 0;
        // SECTION selects the sectioned main view: bores on the outline layer plus hatching,
        // instead of hidden dashed lines.
        bool SECTION = RevolveViews.IsSection(p);
        string OUTLINE = "1轮廓实线层";
        string CENTER = "3中心线层";
        const string DETAIL = "2细线层";
        bool SIDE = RevolveViews.SideBySide(p);
        bool stacked = false;
        // The end view shows the last segment's face when EndView is "right", otherwise the first
        // segment's face.
        bool fromRight = p.EndView == "right";
        RevolveSegment observedFace = fromRight ? SEGS[^1] : SEGS[0];
        double endRadius = MAXD / 2;
        // Counts the diameter notes stacked in one column: distinct outer diameters minus one,
        // plus distinct non-zero bores, plus two per pocket. Example: D 40/50/40 with bores
        // 0/20/20 gives 2 - 1 + 1 = 2. It sets the stacked end-view offset and the section title
        // height.
        int diameterLevels = SEGS.Select(segment => segment.D).Distinct().Count() - 1 +
                             SEGS.Select(segment => segment.Bore).Where(value => value > 0).Distinct().Count();
        diameterLevels += 2 * RevolveRecesses.Pockets(p).Count;
        HashSet<double> holeDiameters = [];
        List<int> stackedDiameterNotes = [];
        // The segment index whose own length dimension is left out of the chain at the segment
        // loop, so the chain plus the overall length is not over-dimensioned; -1 when there are no
        // dimensions.
        int OPEN_CHAIN = stacked || !p.Dimensions ? -1 : OpenChainLink(p);
        // Outboard diameter rows are used only in the side-by-side layout with dimensions on; each
        // row carries a diameter and a Side whose sign says which end of the part it sits beyond.
        DiscRow[] rows = SIDE && p.Dimensions ? DiscRows(p) : [];
        if (SIDE)
        {
            // In the side-by-side layout, each row on the right side adds 8*s between the part and
            // the end view. Example: TOTAL 100, two right rows, s 1, MAXD 60: 100 + 34 + 30 = 164.
            double right = TOTAL + (8 + 8 * rows.Count(r => r.Side > 0) + 18) * s + MAXD / 2;
            endAt = new(at.X + Math.Max(endX, right), at.Y);
        }
        // Index of the last crowded segment whose diameter text went above the axis; -2 means
        // none, so the I - 1 test at the first middle segment cannot match.
        int holeTieLevel = -2;
        if (stacked) endAt = new(at.X, at.Y + TOTAL + endRadius + (40 + 12 * diameterLevels) * s);
        // Bore diameters already dimensioned. In the external view the observed face's bore is
        // seeded here because the end view dimensions it, so the main view skips it.
        HashSet<double> boreFrontier = SECTION ? [] : [observedFace.Bore];
        RevolveBoltCircle? CB = p.BoltCircle;
        // holeLow and holeHigh are the radial band the bolt holes occupy, PCD/2 ± D/2. Example:
        // PCD 100 with D 10 gives 45 to 55.
        double holeLow = CB != null ? (CB.Pcd - CB.D) / 2 : 0;
        double holeHigh = CB != null ? (CB.Pcd + CB.D) / 2 : 0;
        int boltReach = RevolveHoles.ReachCount(p);
        bool advanced = RevolveHoles.Advanced(CB);
        RevolveBoreKeys.Key? boreKey = RevolveBoreKeys.Resolve(p);
        int gearRim = RevolveGears.Rim(p);
        List<double> holeEdges = [];
        // With a given first-hole angle, each hole is projected onto the main view's radial axis
        // as y = PCD/2·sin(angle) ± D/2, and edges within 1e-7 are merged. Example: 4 holes from
        // 45° on PCD 100: holes 45° and 135° share ±35.36, leaving 4 distinct edges.
        if (CB?.FirstHoleDegrees is { } holeOrigin)
        {
            for (int hole = 0; hole < CB.N; hole++)
            {
                double cross = CB.Pcd / 2 * Math.Sin((holeOrigin + hole * 360.0 / CB.N) * Math.PI / 180);
                foreach (double edge in new[] { cross - CB.D / 2, cross + CB.D / 2 })
                    if (!holeEdges.Any(previous => Math.Abs(edge - previous) < 1e-7)) holeEdges.Add(edge);
            }
        }

        // Maps part-local (x along the axis, y radial) to drawing coordinates at `at`; when
        // stacked the part is turned 90°, so the axis runs along +Y.
        CadPoint Section(double px, double py) => stacked ? new(at.X - py, at.Y + px) : new(at.X + px, at.Y + py);
        // Same mapping as Section, but when stacked it records linear.Count. Plan is evaluated
        // inside the arguments of linear.Add, so that count is the index the new note receives,
        // and the restacking step after the loop can find it.
        CadPoint Plan(double px, double py)
        {
            if (stacked) stackedDiameterNotes.Add(linear.Count);
            return Section(px, py);
        }
        string Orient(string direction) => !stacked ? direction : direction == "horizontal" ? "vertical" : "horizontal";
        void Line(double fromX, double fromY, double toX, double toY, string layer) =>
            CL.Add(new(Section(fromX, fromY), Section(toX, toY), layer));
        // Whether segment index on side sign is crossed by bolt holes: only segments within
        // boltReach, and the negative side only for an even hole count.
        bool HoleSurface(int index, double sign) => index < boltReach && CB != null && (sign > 0 || CB.N % 2 == 0);
        // x of a segment's diameter dimension line: 2*s past the left edge cut, but never past the
        // segment middle. Example: x 50, x2 60, cut 1, s 1 gives min(3, 5), so 53.
        double DimensionX(int index, double from, double to) =>
            from + Math.Min(RevolveEdges.Cut(p, index, false) + 2 * s, (to - from) / 2);
        // Free length from the dimension line to the right edge cut; under 7*s the diameter text
        // is treated as crowded.
        double ShoulderDimensionLength(int index, double from, double to) =>
            to - RevolveEdges.Cut(p, index, true) - DimensionX(index, from, to);
        // Finds the outboard row whose diameter matches within 1e-9; -1 when there is no row.
        int DiameterNoteRow(int index, double diameter) =>
            Array.FindIndex(rows, row => Math.Abs(row.Diameter - diameter) < 1e-9);
        // Returns the sign of the matching row's Side, so -1 places the note beyond the left face
        // and +1 beyond the right face; -1 also when no row matches.
        int HoleAdjacentEndPair(int index, double diameter)
        {
            int row = DiameterNoteRow(index, diameter);
            return row < 0 ? -1 : Math.Sign(rows[row].Side);
        }
        // x of a row's dimension line: rows are counted only among earlier rows on the same side
        // and step out 8*s each. Example: the second right-hand row lands at TOTAL + 16*s, the
        // first left one at -8*s.
        double HoleLevelOffset(int side, int row)
        {
            int level = rows.Take(row).Count(other => other.Side > 0 == side > 0);
            return side > 0 ? TOTAL + (8 + 8 * level) * s : -(8 + 8 * level) * s;
        }

        // Main pass; x is the current segment's left face and is advanced to x2 at the end of each
        // iteration.
        for (int I = 0; I < SEGS.Length; I++)
        {
            RevolveSegment SEG = SEGS[I];
            // A is the outer radius, INR the bore radius and x2 the right face.
            double A = SEG.D / 2, INR = SEG.Bore / 2, x2 = x + SEG.L;
            bool isFirst = I == 0, isLast = I == SEGS.Length - 1;
            // Only the part's two end faces carry end chamfers; inner segments use 0.
            double chamferLeft = isFirst ? RevolveEdges.EndChamfer(p, false) : 0;
            double chamferRight = isLast ? RevolveEdges.EndChamfer(p, true) : 0;
            // Outer profile height at px, dropped at 45° inside each chamfer. Example: A 20 with a
            // left chamfer of 2 at x 0 gives YF(0) = 18 and YF(2) = 20.
            double YF(double px) => A - Math.Max(0, x + chamferLeft - px) - Math.Max(0, px - (x2 - chamferRight));
            // Keyways are cut into the profile only in section; the external view draws them as
            // slots in the keyway pass later on.
            RevolveKeyway[] cut = SECTION
                ? (p.Keyways ?? []).Where(k => k.Segment == I).ToArray() : [];          // 键槽顶面的轮廓折点。
            // Sorted, distinct x breakpoints: faces, chamfer ends and keyway ends. Zero chamfers
            // collapse into the faces through Distinct.
            double[] cuts = [.. new[] { x, x + chamferLeft, x2 - chamferRight, x2 }
                .Concat(cut.SelectMany(slot => new[] { x + slot.From, x + slot.From + slot.L })).Distinct().Order()];
            // Each interval adds two upper-profile points, at the lower of the chamfered height
            // and the keyway floor when the interval's midpoint is inside a keyway; this steps the
            // outline down to the floor.
            for (int k = 0; k < cuts.Length - 1; k++)
            {
                double left = cuts[k], right = cuts[k + 1];
                double mid = (left + right) / 2;
                RevolveKeyway? slot = cut.FirstOrDefault(item => mid > x + item.From && mid < x + item.From + item.L);
                double floorY = slot == null ? A : A - slot.Depth;
                upperProfile.Add(new(left, Math.Min(YF(left), floorY)));
                upperProfile.Add(new(right, Math.Min(YF(right), floorY)));
            }
            // The lower half has no keyway cut. Its points go left to right and are reversed when
            // the closed perimeter is built.
            lowerProfile.AddRange([new(x, -A + chamferLeft), new(x + chamferLeft, -A), new(x2 - chamferRight, -A), new(x2, -A + chamferRight)]);
            string bore = SECTION ? OUTLINE : "4虚线层";
            if (INR > 0)
            {
                // With a resolved bore keyway in section, the upper inner wall is drawn at
                // boreKey.Edge instead of the bore radius, and the keyway floor gets its own line.
                double edge = SECTION && boreKey != null ? boreKey.Edge : INR;
                Line(x, edge, x2, edge, bore);              // 上段壁厚内壁线
                Line(x, -INR, x2, -INR, bore);               // 下段壁厚内壁线
                if (boreKey != null) Line(x, boreKey.Floor, x2, boreKey.Floor, bore);
            }
            if (I > 0)
            {                          // 不同段之间的台阶线
                // The bore step between neighbours is drawn from the previous bore radius to this
                // one on both halves; a previous bore of 0 starts the line at the axis.
                if (SEG.Bore != SEGS[I - 1].Bore)
                {
                    Line(x, SEGS[I - 1].Bore / 2, x, INR, bore); // 内轮廓台阶
                    Line(x, -SEGS[I - 1].Bore / 2, x, -INR, bore); // 内轮廓台阶
                }
            }
            // The gear rim gets root-diameter lines (outline in section, thin otherwise) and pitch
            // lines on the centre layer that reach 2*s past both faces.
            if (I == gearRim && p.Gear is { } gear)
            {
                double rootY = RevolveGears.Root(gear) / 2, pitchY = RevolveGears.Pitch(gear) / 2;
                foreach (double sign in new[] { -1.0, 1 })
                {
                    Line(x, sign * rootY, x2, sign * rootY, SECTION ? OUTLINE : DETAIL);
                    Line(x - 2 * s, sign * pitchY, x2 + 2 * s, sign * pitchY, CENTER);
                }
                // In the external view a helical gear gets three short parallel thin lines, tilted
                // by the helix angle, in the lower half at half the root radius.
                if (!SECTION && RevolveGears.Helical(gear))
                {
                    // Line spacing is 22% of the root radius but at most 4*s.
                    double joint = Math.Min(rootY * .22, 4 * s), center = -rootY * .5;
                    double tilt = Math.Tan(RevolveGears.Beta(gear));
                    double leftStep = DimensionX(I, x, x2), rightStep = leftStep + 2 * s;
                    // leftEnd repeats the end of the pitch-diameter note's area (the same formula
                    // and 16*s test as the gear dimension below), so the lines start past that
                    // note.
                    double leftEnd = p.Dimensions
                        ? (x2 - rightStep > 16 * s
                            ? rightStep + Math.Min(10 * s, (x2 - rightStep) / 2)
                            : rightStep)
                        : x;
                    (double, double) afterLeft = (leftEnd + 3 * s, x2 - RevolveEdges.Cut(p, I, true) - 2 * s);
                    (double, double) beforeRight = (x + RevolveEdges.Cut(p, I, false) + 2 * s,
                        p.Dimensions ? leftStep - 7 * s : x2);
                    // The marks go into the wider of the span right of the notes and the span left
                    // of the diameter dimension line.
                    var visible = afterLeft.Item2 - afterLeft.Item1 >= beforeRight.Item2 - beforeRight.Item1 ? afterLeft : beforeRight;
                    // If neither span is 6*s wide, the middle 60% of the segment is used.
                    if (visible.Item2 - visible.Item1 < 6 * s) visible = (x + .2 * (x2 - x), x2 - .2 * (x2 - x));
                    // Length is capped so the total rise pitchLength·tan(beta) stays within
                    // 2·(0.4·root radius − joint). Example: root radius 40, joint 4, beta 15°
                    // gives 24/0.268 ≈ 89.6.
                    double pitchLength = Math.Min(visible.Item2 - visible.Item1, 2 * (rootY * .4 - joint) / tilt);
                    // Right-hand gears slope the opposite way to left-hand ones.
                    double offset = pitchLength * tilt * (gear.Hand == "right" ? -1 : 1);
                    double mid = (visible.Item1 + visible.Item2) / 2;
                    foreach (double local in new[] { -joint, 0, joint })
                        Line(mid - pitchLength / 2, center + local - offset / 2,
                            mid + pitchLength / 2, center + local + offset / 2, DETAIL);
                }
            }
            RevolveRecesses.Pocket[] pockets = RevolveRecesses.Pockets(p).Where(k => k.Segment == I).ToArray();
            foreach (RevolveRecesses.Pocket pocket in pockets)
                foreach (double sign in new[] { -1.0, 1 })
                {
                    // Each pocket draws its inner and outer radial edges and its floor on both
                    // halves, on the bore's layer.
                    Line(pocket.From, sign * pocket.Low, pocket.To, sign * pocket.Low, bore);
                    Line(pocket.From, sign * pocket.High, pocket.To, sign * pocket.High, bore);
                    Line(pocket.Floor, sign * pocket.Low, pocket.Floor, sign * pocket.High, bore);
                }
            // Simple bolt holes appear in the main view as straight lines over each segment within
            // boltReach.
            if (I < boltReach && !advanced)
            {
                if (holeEdges.Count > 0)
                {
                    // && binds tighter than ||, so an edge is skipped where it meets the bore wall
                    // already drawn, except when there is no bore.
                    foreach (double edge in holeEdges)
                        if (Math.Abs(edge - INR) > 1e-7 && Math.Abs(edge + INR) > 1e-7 || INR == 0) Line(x, edge, x2, edge, bore);
                }
                else foreach (double sign in CB!.N % 2 == 0 ? new[] { -1.0, 1 } : new[] { 1.0 })
                    {
                        Line(x, sign * holeLow, x2, sign * holeLow, bore);
                        Line(x, sign * holeHigh, x2, sign * holeHigh, bore);
                    }
            }
            if (SECTION)
            {
                foreach (double sign in new[] { -1.0, 1 })
                {
                    CadPoint Half(double px, double py) => Section(px, sign * py);
                    // The upper half's hatch starts at the bore keyway floor when there is one.
                    double lower = sign > 0 && boreKey != null ? boreKey.Floor : INR;
                    // The gear rim is hatched only up to the root radius.
                    double outer = I == gearRim ? RevolveGears.Root(p.Gear!) / 2 : A;
                    // For advanced holes the segment is split at the chamfer points and the
                    // hole-piece ends. Intervals outside every piece are hatched from bore to
                    // profile. Inside a piece, material below the hole (when it clears the bore)
                    // and above it is hatched, using the offsets piece.At gives around the pitch
                    // radius.
                    if (advanced && HoleSurface(I, sign))
                    {
                        double pitchY = p.BoltCircle!.Pcd / 2;
                        var pieces = RevolveHoles.Pieces(p);
                        double[] boundaries = [.. new[] { x, x + chamferLeft, x2 - chamferRight, x2 }
                            .Concat(pieces.SelectMany(piece => new[] { piece.From, piece.To }).Where(edge => edge >= x && edge <= x2)).Distinct().Order()];
                        for (int n = 0; n < boundaries.Length - 1; n++)
                        {
                            double left = boundaries[n], right = boundaries[n + 1];
                            // Zero-width intervals from coincident breakpoints are skipped.
                            if (right - left <= 1e-9) continue;
                            RevolveHoles.Piece? piece = pieces.FirstOrDefault(item => (left + right) / 2 > item.From && (left + right) / 2 < item.To);
                            if (piece == null)
                            {
                                CH.Add(new([Half(left, INR), Half(right, INR), Half(right, YF(right)), Half(left, YF(left))]));
                                continue;
                            }
                            double innerLeft = piece.At(left), innerRight = piece.At(right);
                            if (pitchY - Math.Max(innerLeft, innerRight) > INR + 1e-7)
                                CH.Add(new([Half(left, INR), Half(right, INR), Half(right, pitchY - innerRight), Half(left, pitchY - innerLeft)]));
                            CH.Add(new([Half(left, pitchY + innerLeft), Half(right, pitchY + innerRight), Half(right, YF(right)), Half(left, YF(left))]));
                        }
                    }
                    else if (pockets.Length > 0)
                    {
                        // With pockets, each interval walks upward through the pocket bands sorted
                        // by Low. A final (outer, outer) entry closes the top. Material between
                        // the running bottom and each band's Low is hatched, then the bottom jumps
                        // past the band. Example: bore 10, pocket 15–20, outer 30 gives hatches
                        // 10–15 and 20–30.
                        double[] boundaries = [.. new[] { x, x + chamferLeft, x2 - chamferRight, x2 }
                            .Concat(pockets.SelectMany(k => new[] { k.From, k.To })).Distinct().Order()];
                        for (int n = 0; n < boundaries.Length - 1; n++)
                        {
                            double left = boundaries[n], right = boundaries[n + 1];
                            if (right - left <= 1e-9) continue;
                            double mid = (left + right) / 2;
                            (double Low, double High)[] openings = [.. pockets.Where(k => mid > k.From && mid < k.To).Select(k => (k.Low, k.High)).OrderBy(k => k.Low), (outer, outer)];
                            double outerEnd = lower;
                            foreach (var (open1, open2) in openings)
                            {
                                double bottom = Math.Min(open1, outer);
                                if (bottom - outerEnd > 1e-7)
                                    CH.Add(Math.Abs(bottom - A) < 1e-9
                                        ? new([Section(left, sign * outerEnd), Section(right, sign * outerEnd), Section(right, sign * YF(right)), Section(left, sign * YF(left))])
                                        : new([Section(left, sign * outerEnd), Section(right, sign * outerEnd), Section(right, sign * bottom), Section(left, sign * bottom)]));
                                outerEnd = Math.Max(outerEnd, open2);
                            }
                        }
                    }
                    else
                    {
                        (double a, double b)[] openings = HoleSurface(I, sign)
                            ? [(INR, holeLow), (holeHigh, A)] : [(lower, outer)];
                        foreach (var (a, b) in openings)
                            if (b - a > 1e-7)
                            {
                                // On the upper half of a keyed segment, each cut interval is
                                // hatched from a up to the lowest of b, the keyway floor and the
                                // chamfered profile; an interval whose top does not rise above a
                                // is skipped.
                                if (sign > 0 && cut.Length != 0)
                                {
                                    for (int n = 0; n < cuts.Length - 1; n++)
                                    {
                                        double left = cuts[n], right = cuts[n + 1];
                                        double mid = (left + right) / 2;
                                        RevolveKeyway? slot = cut.FirstOrDefault(item => mid > x + item.From && mid < x + item.From + item.L);
                                        double top = Math.Min(b, slot == null ? A : A - slot.Depth);
                                        double topLeft = Math.Min(top, YF(left)), topRight = Math.Min(top, YF(right));
                                        if (Math.Min(topLeft, topRight) > a + 1e-7)
                                            CH.Add(new([Section(left, a), Section(right, a), Section(right, topRight), Section(left, topLeft)]));
                                    }
                                }
                                else
                                {
                                    // A band reaching the outer radius is drawn as a six-point
                                    // outline with the end chamfers. The segment's non-end corners
                                    // then round the convex corners, and each concave corner adds
                                    // a separate wedge hatch at the outer radius.
                                    bool annulus = Math.Abs(b - A) < 1e-7;
                                    double leftStep = annulus ? chamferLeft : 0;
                                    double rightStep = annulus ? chamferRight : 0;
                                    CadPoint[] outlineProfile = [new(x, sign * a), new(x2, sign * a), new(x2, sign * (b - rightStep)), new(x2 - rightStep, sign * b), new(x + leftStep, sign * b), new(x, sign * (b - leftStep))];
                                    RevolveEdges.Corner[] visibleChamfers = annulus
                                        ? [.. RevolveEdges.Corners(p).Where(ec => ec.Edge.Segment == I && !ec.End)]
                                        : [];
                                    var (roundedArea, _) = RevolveEdges.Round(outlineProfile, [.. visibleChamfers.Where(ec => ec.Convex).Select(ec => (new CadPoint(ec.X, sign * ec.Radius), ec.Edge.Size, ec.Edge.Kind == "fillet"))], false);
                                    CH.Add(new([.. roundedArea.Select(point => Section(point.X, point.Y))]));
                                    foreach (var ec in visibleChamfers.Where(c => !c.Convex))
                                    {
                                        var (one, two) = RevolveEdges.Ends(ec, sign);
                                        CH.Add(new([.. RevolveEdges.Wedge(new CadPoint(ec.X, sign * A), one, two, ec.Edge.Size).Select(point => Section(point.X, point.Y))]));
                                    }
                                }
                            }
                    }
                }
            }
            if (p.Dimensions)
            {
                // Segment lengths are chained at MAXD/2 + 22*s below the axis, except the
                // open-chain segment. A single segment is covered by the overall length at 36*s.
                if (SEGS.Length > 1 && I != OPEN_CHAIN)
                    linear.Add(new(Section(x, -A), Section(x2, -A), Section((x + x2) / 2, -MAXD / 2 - 22 * s),
                        Orient("horizontal"), "", null));
                // Diameter text: %%c is the AutoCAD diameter symbol and <> the measured value,
                // followed by the outer tolerance.
                string outerText = "%%c<>" + OuterTolerance(SEG);
                double textLengthScratch;
                // Returns null when the text fits between the dimension lines. Otherwise it places
                // the text beside the line, above the outer radius, raised by half its length;
                // textLengthScratch must be set before each call.
                CadPoint? outerArch(double dimensionX) => InsideText(outerText, SEG.D, s)
                    ? null
                    : Section(dimensionX - AlignedTextOffset * s, A + 2 * s + textLengthScratch / 2);
                if (stacked)
                    linear.Add(new(Section((x + x2) / 2, -A), Section((x + x2) / 2, A), Plan(0, 0), Orient("vertical"), outerText, null));
                else
                {
                    // A diameter that has an outboard row is dimensioned beyond the part end: the
                    // line sits just inside that end's edge cut, and the text is in the row's
                    // column.
                    int diameterRow = DiameterNoteRow(I, SEG.D);
                    if (diameterRow >= 0)
                    {
                        int endPair = HoleAdjacentEndPair(I, SEG.D);
                        double anchor = endPair < 0 ? x + RevolveEdges.Cut(p, I, false) : x2 - RevolveEdges.Cut(p, I, true);
                        double upper = HoleLevelOffset(endPair, diameterRow);
                        double textLength = DimensionTextLength(outerText, SEG.D) * s;
                        linear.Add(new(Section(anchor, -A), Section(anchor, A),
                            Section(upper, 0), Orient("vertical"), outerText,
                            InsideText(outerText, SEG.D, s) ? null
                                : Section(upper - AlignedTextOffset * s, A + 2 * s + textLength / 2)));
                    }
                    else
                    {
                        textLengthScratch = DimensionTextLength(outerText, SEG.D) * s;
                        // End segments are dimensioned 8*s beyond their own face, with the
                        // extension taken just inside the end cut.
                        if (isFirst || isLast)
                        {
                            double anchor = isFirst ? x + RevolveEdges.EndCut(p, false) : x2 - RevolveEdges.EndCut(p, true);
                            double targetY = isFirst ? -8 * s : TOTAL + 8 * s;
                            linear.Add(new(Section(anchor, -A), Section(anchor, A), Section(targetY, 0),
                                Orient("vertical"), outerText, outerArch(targetY)));
                        }
                        else
                        {
                            double pitch = DimensionX(I, x, x2);
                            double upper = pitch + 2 * s;
                            // When the free length is under 7*s the text is moved off the line. It
                            // goes below the axis when the segment is at least 8*s long or the
                            // previous crowded segment already went above, so neighbours
                            // alternate. Example: two short neighbours put their text up and then
                            // down.
                            bool coaxial = ShoulderDimensionLength(I, x, x2) < 7 * s;
                            bool outside = coaxial && (SEG.L >= 8 * s || holeTieLevel == I - 1);
                            if (coaxial && !outside) holeTieLevel = I;
                            linear.Add(new(Section(pitch, -A), Section(pitch, A),
                                Section(upper, 0), Orient("vertical"), outerText,
                                coaxial
                                    ? Section(upper - AlignedTextOffset * s,
                                        (outside ? -1 : 1) * (A + 2 * s + textLengthScratch / 2))
                                    : outerArch(upper)));
                            // When more than 16*s remains after the outer-diameter line, the
                            // gear's pitch diameter is dimensioned 2*s before the end of the text
                            // area.
                            if (I == gearRim && p.Gear is { } dimensionGear && x2 - upper > 16 * s)
                            {
                                double pitchY = RevolveGears.Pitch(dimensionGear) / 2;
                                double toothAreaEnd = upper + Math.Min(10 * s, (x2 - upper) / 2);
                                linear.Add(new(Section(toothAreaEnd - 2 * s, -pitchY), Section(toothAreaEnd - 2 * s, pitchY),
                                    Section(toothAreaEnd, 0), Orient("vertical"), "%%c<>", null));
                            }
                        }
                    }
                }
                foreach (RevolveRecesses.Pocket pocket in pockets)
                {
                    // Each pocket radius is dimensioned once, and not when it equals any segment's
                    // outer or bore diameter. Add runs first, so a matching diameter is still
                    // recorded.
                    foreach (double radius in new[] { pocket.High, pocket.Low })
                        if (holeDiameters.Add(radius * 2) && !SEGS.Any(other =>
                                Math.Abs(other.D - radius * 2) < 1e-9 || Math.Abs(other.Bore - radius * 2) < 1e-9))
                        {
                            int level = DiameterNoteRow(-1, radius * 2);
                            if (level >= 0)
                                linear.Add(new(Section(pocket.Floor, -radius), Section(pocket.Floor, radius),
                                    Section(HoleLevelOffset(HoleAdjacentEndPair(-1, radius * 2), level), 0), Orient("vertical"), "%%c<>", null));
                            else linear.Add(new(Section(pocket.Floor, -radius), Section(pocket.Floor, radius),
                                Plan(pocket.Floor + (pocket.Left ? 6 : -6) * s, radius + 14 * s), Orient("vertical"), "%%c<>", null));
                        }
                    // The pocket's axial length is dimensioned along its inner edge; when its text
                    // plus s is longer than the pocket, the text moves outside on the open side.
                    double chordLength = DimensionTextLength("", pocket.To - pocket.From) * s;
                    double centre = -(pocket.Low + pocket.High) / 2;
                    linear.Add(new(Section(pocket.From, -pocket.Low), Section(pocket.To, -pocket.Low),
                        Section((pocket.From + pocket.To) / 2, centre), Orient("horizontal"), "",
                        chordLength + s <= pocket.To - pocket.From
                            ? null : Section(pocket.Left ? pocket.From - chordLength / 2 - 1.5 * s : pocket.To + chordLength / 2 + 1.5 * s, centre)));
                }
                // Each distinct bore is dimensioned once in the main view, with BoreTail's suffix.
                if (INR > 0 && boreFrontier.Add(SEG.Bore))
                {
                    if (SIDE)
                        linear.Add(new(Section((x + x2) / 2, -INR), Section((x + x2) / 2, INR), Section((x + x2) / 2 + 2 * s, 0),
                            Orient("vertical"), "%%c<>" + BoreTail(p, SEG.Bore), null));
                    else
                        linear.Add(new(Section((x + x2) / 2, -INR), Section((x + x2) / 2, INR), Plan((x + x2) / 2 - 8 * s, INR + 14 * s),
                            Orient("vertical"), "%%c<>" + BoreTail(p, SEG.Bore), null));
                }
            }
            x = x2;
        }
        if (stacked)
        {
            // Stacked diameter notes are sorted by x and put one per 12*s row below the part.
            int[] order = [.. stackedDiameterNotes.OrderBy(index => linear[index].Position.X)];
            for (int row = 0; row < order.Length; row++)
                linear[order[row]] = linear[order[row]] with { Position = new CadPoint(at.X, at.Y + TOTAL + (12 + 12 * row) * s) };
        }
        // Advanced holes are drawn in the main view from their pieces. Each piece gives two wall
        // lines around the pitch radius (mirrored for an even count), steps join pieces whose ends
        // differ, and a thread is drawn from x = 0 over ThreadLength, with a closing line when the
        // hole is blind.
        if (advanced && p.BoltCircle is { } drilled)
        {
            string holeLayer = SECTION ? OUTLINE : "4虚线层";
            string threadLayer = SECTION ? DETAIL : "4虚线层";
            double middle = drilled.Pcd / 2;
            var pieces = RevolveHoles.Pieces(p);
            foreach (double sign in drilled.N % 2 == 0 ? new[] { -1.0, 1 } : new[] { 1.0 })
            {
                double R(double offset) => sign * (middle + offset);
                foreach (RevolveHoles.Piece piece in pieces)
                {
                    Line(piece.From, R(piece.Start), piece.To, R(piece.End), holeLayer);
                    Line(piece.From, R(-piece.Start), piece.To, R(-piece.End), holeLayer);
                }
                foreach (var (previous, next) in pieces.Zip(pieces.Skip(1)))
                    if (Math.Abs(previous.End - next.Start) > 1e-9)
                    {
                        Line(previous.To, R(next.Start), previous.To, R(previous.End), holeLayer);
                        Line(previous.To, R(-previous.End), previous.To, R(-next.Start), holeLayer);
                    }
                if (RevolveHoles.Thread(drilled.Thread) is { } thread)
                {
                    double depth = RevolveHoles.ThreadLength(p), major = thread.Major / 2;
                    Line(0, R(major), depth, R(major), threadLayer);
                    Line(0, R(-major), depth, R(-major), threadLayer);
                    if (RevolveHoles.Blind(p)) Line(depth, R(-major), depth, R(major), holeLayer);
                }
            }
        }
        // Shoulder line at position: in section only the solid part from max(bore, sectionFrom) up
        // to top on each half; externally one line across the full height.
        void ShoulderLine(double position, double top, double bore, double sectionFrom)
        {
            if (SECTION)
            {
                double bottom = Math.Max(bore, sectionFrom);
                Line(position, bottom, position, top, OUTLINE);
                Line(position, -bottom, position, -top, OUTLINE);
            }
            else Line(position, -top, position, top, OUTLINE);
        }
        // A second pass over the faces needs the finished segment data for both neighbours, so
        // shoulderX tracks each segment's left face separately.
        double shoulderX = 0;
        for (int i = 0; i < SEGS.Length; i++)
        {
            RevolveSegment segment = SEGS[i];
            if (i > 0 && segment.D != SEGS[i - 1].D)
            {
                var (outerRound, innerRound) = RevolveEdges.Shoulder(p, i);
                // The line is shortened by the outer round at the top and starts above the smaller
                // radius plus the inner round. Example: D 50 to 40 with rounds of 1 gives 24 and
                // 21.
                ShoulderLine(shoulderX, Math.Max(segment.D, SEGS[i - 1].D) / 2 - outerRound,
                    Math.Min(segment.Bore, SEGS[i - 1].Bore) / 2, Math.Min(segment.D, SEGS[i - 1].D) / 2 + innerRound);
            }
            // In the external view, end chamfers and non-end convex chamfer corners show their
            // edge as a full-height line.
            if (i == 0 && RevolveEdges.EndChamfer(p, false) > 0 && !SECTION)
                ShoulderLine(RevolveEdges.EndChamfer(p, false), segment.D / 2, segment.Bore / 2, 0);
            if (i == SEGS.Length - 1 && RevolveEdges.EndChamfer(p, true) > 0 && !SECTION)
                ShoulderLine(TOTAL - RevolveEdges.EndChamfer(p, true), segment.D / 2, segment.Bore / 2, 0);
            if (!SECTION)
                foreach (RevolveEdges.Corner corner in RevolveEdges.Corners(p).Where(ec => ec.Edge.Segment == i && ec.Convex && !ec.End && ec.Edge.Kind == "chamfer"))
                    ShoulderLine(corner.X + corner.Inward * corner.Edge.Size, segment.D / 2, segment.Bore / 2, 0);
            // An external view gets a hidden line across the larger bore at each bore step; a
            // section shows the step edge across the smaller bore when both bores exist.
            if (!SECTION && i > 0 && segment.Bore != SEGS[i - 1].Bore)
                Line(shoulderX, -Math.Max(segment.Bore, SEGS[i - 1].Bore) / 2, shoulderX, Math.Max(segment.Bore, SEGS[i - 1].Bore) / 2, "4虚线层");
            if (SECTION && i > 0 && segment.Bore != SEGS[i - 1].Bore && Math.Min(segment.Bore, SEGS[i - 1].Bore) > 0)
                Line(shoulderX, -Math.Min(segment.Bore, SEGS[i - 1].Bore) / 2, shoulderX, Math.Min(segment.Bore, SEGS[i - 1].Bore) / 2, OUTLINE);
            shoulderX += segment.L;
        }
        // Upper points left to right followed by the reversed lower points close the outline;
        // consecutive repeated points (for example from zero chamfers) are dropped.
        CadPoint[] rawPerimeter = [.. upperProfile.Concat(lowerProfile.AsEnumerable().Reverse())];
        CadPoint[] perimeter = [.. rawPerimeter.Where((point, index) => index == 0 ||
            Math.Abs(point.X - rawPerimeter[index - 1].X) > 1e-9 || Math.Abs(point.Y - rawPerimeter[index - 1].Y) > 1e-9)];
        (CadPoint, double, bool)[] corners = [.. RevolveEdges.Corners(p).SelectMany(ec => new[] { 1.0, -1 }
            .Select(es => (new CadPoint(ec.X, es * ec.Radius), ec.Edge.Size, ec.Edge.Kind == "fillet")))];
        (CadPoint[] rounded, double[] bulges) = RevolveEdges.Round(perimeter, corners, true);
        perimeter = rounded;
        // The axis runs 8*s beyond both faces.
        Line(-8 * s, 0, TOTAL + 8 * s, 0, CENTER);
        int observedIndex = fromRight ? SEGS.Length - 1 : 0;
        RevolveSegment endSegment = SEGS[observedIndex];
        // End view: the outer circle, the chamfer's inner edge circle, and the bore circle unless
        // a bore keyway draws it as an arc.
        double endCut = RevolveEdges.EndCut(p, fromRight);
        // What the end view adds to the shared lists, so that hiding it removes that alone.
        HashSet<object> endViewItems = new(ReferenceEqualityComparer.Instance);
        int linesBefore = CL.Count, roundsBefore = ROUND.Count, linearBefore = linear.Count;
        CC.Add(new(endAt, endSegment.D / 2, "1轮廓实线层"));
        if (endCut > 0) CC.Add(new(endAt, endSegment.D / 2 - endCut, "1轮廓实线层"));
        if (endSegment.Bore > 0 && boreKey == null) CC.Add(new(endAt, endSegment.Bore / 2, "1轮廓实线层"));
        // Walking inward from the observed face, each larger outer diameter shows as a new circle
        // and each smaller non-zero bore as one; a zero bore ends the bore tracking. Example from
        // the left with D 40, 60, 50: only 60 is added.
        double reachD = endSegment.D, reachBore = endSegment.Bore;
        foreach (int index in fromRight ? Enumerable.Range(0, SEGS.Length).Reverse() : Enumerable.Range(0, SEGS.Length))
        {
            RevolveSegment next = SEGS[index];
            if (next.D > reachD)
            {
                CC.Add(new(endAt, next.D / 2, "1轮廓实线层"));
                reachD = next.D;
            }
            if (reachBore > 0 && next.Bore < reachBore)
            {
                if (next.Bore > 0) CC.Add(new(endAt, next.Bore / 2, "1轮廓实线层"));
                reachBore = next.Bore;
            }
        }
        // In the external view, every remaining distinct diameter or bore without a circle yet
        // becomes a hidden circle, except the keyed bore.
        if (!SECTION)
            foreach (double diameter in SEGS.SelectMany(segment => new[] { segment.D, segment.Bore }).Where(value => value > 0).Distinct())
                if (!CC.Any(circle => Math.Abs(circle.Radius - diameter / 2) < 1e-8) &&
                    (boreKey == null || !(Math.Abs(diameter - boreKey.Bore) < 1e-9)))
                    CC.Add(new(endAt, diameter / 2, "4虚线层"));
        if (p.Gear is { } endGear)
        {
            CC.Add(new(endAt, RevolveGears.Pitch(endGear) / 2, CENTER));
            CC.Add(new(endAt, RevolveGears.Root(endGear) / 2, DETAIL));
        }
        // The bore keyway in the end view opens upward. The bore arc leaves a gap of
        // asin(Half/Radius) each side, for example asin(4/15) ≈ 15.5°, and the side and floor
        // lines close it.
        if (boreKey != null)
        {
            CadPoint keyDir = stacked ? new CadPoint(-1, 0) : new CadPoint(0, 1);
            CadPoint keyAcross = new(-keyDir.Y, keyDir.X);
            CadPoint KeyPoint(double along, double side) =>
                new(endAt.X + keyDir.X * along + keyAcross.X * side, endAt.Y + keyDir.Y * along + keyAcross.Y * side);
            double angle = Math.Asin(boreKey.Half / boreKey.Radius);
            double direction = Math.Atan2(keyDir.Y, keyDir.X);
            CARC.Add(new(endAt, boreKey.Radius, direction + angle, direction - angle + Math.PI * 2, OUTLINE));
            foreach (double across in new[] { -boreKey.Half, boreKey.Half })
                CL.Add(new(KeyPoint(boreKey.Edge, across), KeyPoint(boreKey.Floor, across), OUTLINE));
            CL.Add(new(KeyPoint(boreKey.Floor, -boreKey.Half), KeyPoint(boreKey.Floor, boreKey.Half), OUTLINE));
            if (p.Dimensions)
            {
                // Key width is dimensioned 8*s above the floor; depth runs from the opposite bore
                // wall (-Radius) to the floor.
                linear.Add(new(KeyPoint(boreKey.Floor, -boreKey.Half), KeyPoint(boreKey.Floor, boreKey.Half),
                    KeyPoint(boreKey.Floor + 8 * s, 0), stacked ? "vertical" : "horizontal", "", null));
                linear.Add(new(KeyPoint(-boreKey.Radius, 0), KeyPoint(boreKey.Floor, 0),
                    KeyPoint((boreKey.Floor - boreKey.Radius) / 2, boreKey.Radius + 10 * s),
                    stacked ? "horizontal" : "vertical", "", null));
            }
        }
        foreach (var (radius, hidden) in RevolveRecesses.Circles(p, fromRight))
            if (hidden || !SECTION)
            {
                // Recess circles are skipped when a circle of the same radius already exists.
                if (!CC.Any(circle => Math.Abs(circle.Radius - radius) < 1e-8))
                    CC.Add(new(endAt, radius, hidden ? OUTLINE : "4虚线层"));
            }
        RevolveBoltCircle? bolts = p.BoltCircle;
        if (bolts != null)
        {
            // Hole angles are counter-clockwise from +X, starting at FirstHoleDegrees or 0.
            CC.Add(new(endAt, bolts.Pcd / 2, "3中心线层"));
            bool blindFromHere = fromRight && RevolveHoles.Blind(p);
            void AddAdvancedHole(CadPoint hole)
            {
                // Advanced holes seen from the right of a blind pattern are hidden; a wider
                // counterbore adds a second circle.
                string layer = blindFromHere ? "4虚线层" : OUTLINE;
                CC.Add(new(hole, RevolveHoles.Drill(bolts) / 2, layer));
                if (RevolveHoles.Width(bolts) > RevolveHoles.Drill(bolts) + 1e-9)
                    CC.Add(new(hole, RevolveHoles.Width(bolts) / 2, layer));
            }
            // Leader point: the hole is moved along the given angle to a radius of endRadius +
            // 12*s. Example: PCD 100, endRadius 60, s 1 moves it 22 outward to 72.
            CadPoint radialNote(CadPoint hole, double degrees)
            {
                double outward = endRadius + 12 * s -
                                 Math.Sqrt((hole.X - endAt.X) * (hole.X - endAt.X) + (hole.Y - endAt.Y) * (hole.Y - endAt.Y));
                return new(hole.X + outward * Math.Cos(degrees * Math.PI / 180), hole.Y + outward * Math.Sin(degrees * Math.PI / 180));
            }
            double bearing(double degrees) => degrees * Math.PI / 180;
            CadPoint Outside(double direction) =>
                new(endAt.X + (endRadius + 10 * s) * Math.Cos(direction), endAt.Y + (endRadius + 10 * s) * Math.Sin(direction));
            for (int i = 0; i < bolts.N; i++)
            {
                double angle = (bolts.FirstHoleDegrees ?? 0) * Math.PI / 180 + 2 * Math.PI * i / bolts.N;
                CadPoint hole = new(endAt.X + bolts.Pcd / 2 * Math.Cos(angle), endAt.Y + bolts.Pcd / 2 * Math.Sin(angle));
                if (advanced)
                    AddAdvancedHole(hole);
                else CC.Add(new(hole, bolts.D / 2, OUTLINE));
                // Each hole gets a centre cross reaching 2*s past half the hole's Width.
                double crossHalf = RevolveHoles.Width(bolts) / 2 + 2 * s;
                CL.Add(new(new(hole.X - crossHalf, hole.Y), new(hole.X + crossHalf, hole.Y), CENTER));
                CL.Add(new(new(hole.X, hole.Y - crossHalf), new(hole.X, hole.Y + crossHalf), CENTER));
            }
            if (p.Dimensions)
            {
                // Picks the hole at or next clockwise from 12 o'clock. Example: 6 holes from 0°
                // give offsets 90, 30, 330, …, so the hole at 60° is chosen.
                int firstHole = Enumerable.Range(0, bolts.N)
                    .OrderBy(item => ((90 - ((bolts.FirstHoleDegrees ?? 0) + 360.0 * item / bolts.N)) % 360 + 360) % 360).First();
                double firstAngle = (bolts.FirstHoleDegrees ?? 0) + 360.0 * firstHole / bolts.N;
                if (advanced)
                {
                    double angle = firstAngle * Math.PI / 180;
                    CadPoint marker = new(endAt.X + bolts.Pcd / 2 * Math.Cos(angle), endAt.Y + bolts.Pcd / 2 * Math.Sin(angle));
                    ROUND.Add(new(marker, RevolveHoles.Drill(bolts) / 2, radialNote(marker, firstAngle), true, RevolveHoles.Callout(p)));
                }
                else
                {
                    // Simple holes add one circle each, and they are the last N circles, so ^(N -
                    // firstHole) picks the chosen hole. The text gives the count times the
                    // diameter, evenly spaced.
                    ROUND.Add(new(CC[^(bolts.N - firstHole)].Center, bolts.D / 2, radialNote(CC[^(bolts.N - firstHole)].Center, firstAngle), true, $"{bolts.N}×<> 均布"));
                }
                // The pitch-circle diameter note leads out at -45°.
                ROUND.Add(new(endAt, bolts.Pcd / 2, Outside(bearing(-45)), true, "<>"));
            }
        }
        CL.Add(new(new(endAt.X - endRadius - 5 * s, endAt.Y), new(endAt.X + endRadius + 5 * s, endAt.Y), CENTER)); // 横中心线
        CL.Add(new(new(endAt.X, endAt.Y - endRadius - 5 * s), new(endAt.X, endAt.Y + endRadius + 5 * s), CENTER));    // 竖中心线
        endViewItems.UnionWith([.. CL.Skip(linesBefore), .. ROUND.Skip(roundsBefore), .. linear.Skip(linearBefore)]);
        RevolveEndNotch? END = null;
        double endOffset = 0;
        foreach (RevolveKeyway k in p.Keyways ?? [])
        {
            // Keyway start and end are made absolute by adding the lengths of the segments before
            // its own.
            endOffset = SEGS.Take(k.Segment).Sum(v => v.L);
            double st = endOffset + k.From, en = st + k.L;
            double EA = SEGS[k.Segment].D / 2, KH = k.W / 2, KF = EA - k.Depth;
            // In the external view a keyway seen from above has its open ends drawn at the face. A
            // closed keyway is drawn with two edge lines inset by KH and semicircular ends of
            // radius KH.
            if (!SECTION)
            {
                bool openLeft = RevolveViews.OpenLeft(p, k), openRight = RevolveViews.OpenRight(p, k);
                double visibleL = st + (openLeft ? 0 : KH), visibleR = en - (openRight ? 0 : KH);
                if (openLeft) Line(st, -KH, st, KH, OUTLINE);
                if (openRight) Line(en, -KH, en, KH, OUTLINE);
                if (!openLeft && !openRight) { Line(visibleL, KH, visibleR, KH, OUTLINE); Line(visibleL, -KH, visibleR, -KH, OUTLINE); }
                double offset = stacked ? Math.PI / 2 : 0;
                if (!openLeft && !openRight)
                    CARC.Add(new(Section(visibleL, 0), KH, Math.PI / 2 + offset, 3 * Math.PI / 2 + offset, OUTLINE));
                if (!openLeft && !openRight)
                    CARC.Add(new(Section(visibleR, 0), KH, -Math.PI / 2 + offset, Math.PI / 2 + offset, OUTLINE));
            }
            // When the keyway opens toward the observed face, the end view gets a notch. It runs
            // from where the slot sides meet the circle, sqrt(EA² − KH²), down to the floor.
            // Example: EA 20, KH 3 gives 19.77.
            if (k.Segment == observedIndex)
            {
                if (fromRight ? RevolveViews.OpenRight(p, k) : RevolveViews.OpenLeft(p, k))
                {
                    double inner = Math.Sqrt(EA * EA - KH * KH);
                    END = new RevolveEndNotch(endAt, EA, KH, KF);
                    CL.Add(new(new(endAt.X - KH, endAt.Y + inner), new(endAt.X - KH, endAt.Y + KF), OUTLINE));
                    CL.Add(new(new(endAt.X - KH, endAt.Y + KF), new(endAt.X + KH, endAt.Y + KF), OUTLINE));
                    CL.Add(new(new(endAt.X + KH, endAt.Y + KF), new(endAt.X + KH, endAt.Y + inner), OUTLINE));
                    endViewItems.UnionWith(CL.TakeLast(3));
                }
            }
            // Middle segments whose diameter text sits outside push the keyway length dimension
            // above that text: EA + (2 + text length + 8)*s.
            double keyDimensionOffset = EA + 12 * s;
            if (!stacked && k.Segment > 0 && k.Segment < SEGS.Length - 1 &&
                !InsideText("%%c<>" + OuterTolerance(SEGS[k.Segment]), SEGS[k.Segment].D, s))
                keyDimensionOffset = Math.Max(
                    keyDimensionOffset, EA + (2 + DimensionTextLength("%%c<>" + OuterTolerance(SEGS[k.Segment]), SEGS[k.Segment].D) + 8) * s);
            // When there is at least 6.5*s between the slot edge and the outer radius, the length
            // dimension goes on the part itself, halfway between them.
            bool shallowMarkAbove = !stacked && !SECTION && EA - KH >= 6.5 * s;
            if (p.Dimensions)
                linear.Add(shallowMarkAbove
                    ? new(Section(st, 0), Section(en, 0), Section((st + en) / 2, (KH + EA) / 2), Orient("horizontal"), "", null)
                    : new(Section(st, k.W / 2), Section(en, k.W / 2), Section((st + en) / 2, keyDimensionOffset), Orient("horizontal"), "", null));
            // Closed keyways are located from the part's left face or from their segment's left
            // face; nothing is added when the keyway starts at that reference.
            double from = k.LocateFromPartLeft ? 0 : endOffset;
            if (p.Dimensions && !RevolveViews.OpenLeft(p, k) && !RevolveViews.OpenRight(p, k) && st > from)
            {
                double lengthOffset = k.LocateFromPartLeft ? Math.Max(MAXD / 2 + 26 * s, keyDimensionOffset + 12 * s) : keyDimensionOffset;
                linear.Add(new(Section(from, KH), Section(st, KH), Section((from + st) / 2, lengthOffset), Orient("horizontal"), "", null));
            }
        }
        if (p.Dimensions)
        {
            // The overall length sits at 36*s, below the segment chain at 22*s.
            linear.Add(new(Section(0, 0), Section(TOTAL, 0), Section(TOTAL / 2, -MAXD / 2 - 36 * s), Orient("horizontal"), "", null));
            // In the external view the observed face's bore is dimensioned in the end view at
            // 150°; the main view skipped it through boreFrontier.
            if (observedFace.Bore > 0 && !SECTION)
            {
                ROUND.Add(new(endAt, observedFace.Bore / 2,
                    new CadPoint(endAt.X + (endRadius + 10 * s) * Math.Cos(150 * Math.PI / 180), endAt.Y + (endRadius + 10 * s) * Math.Sin(150 * Math.PI / 180)),
                    true, BoreTail(p, observedFace.Bore) is { Length: > 0 } t ? "<>" + t : ""));
                endViewItems.Add(ROUND[^1]);
            }
        }
        // A labelled section gets arrows and letters on both sides of the end view, plus a
        // "name-name" title above the main view.
        if (RevolveViews.SectionLabelled(p))
        {
            double arrowOffset = endRadius + 6 * s;
            foreach (double sign in new[] { -1.0, 1 })
            {
                CadPoint tip = stacked ? new(endAt.X + sign * arrowOffset, endAt.Y) : new(endAt.X, endAt.Y + sign * arrowOffset);
                CadPoint tail = stacked ? new(tip.X, tip.Y - 7 * s) : new(tip.X - 7 * s, tip.Y);
                CadPoint tickEnd = stacked ? new(tip.X - sign * 5 * s, tip.Y) : new(tip.X, tip.Y - sign * 5 * s);
                CL.Add(new(tip, tickEnd, "8符号标注层"));
                CARROW.Add(new(tip, tail));
                CLABEL.Add(new(p.Views?.SectionName ?? "A",
                    stacked ? new(tip.X + sign * 4 * s, tail.Y) : new(tail.X - 4 * s, tip.Y + sign * 4 * s), 5));
            }
            string sectionName = p.Views?.SectionName ?? "A";
            CLABEL.Add(new($"{sectionName}-{sectionName}",
                stacked ? new(at.X, at.Y + TOTAL + (24 + 12 * diameterLevels) * s) : Section(TOTAL / 2, MAXD / 2 + 20 * s),
                5));
        }
        RevolveCrossGeometry? FIRST = null;
        List<RevolveKeyMarks> MARKS = [];
        List<LayoutBox> boxes = [];
        // Taken after every main-view note is placed: the lowest note below the origin, or the
        // part's bottom when there is none. Cross sections go under it.
        double dimensionBottom = linear.Where(n => n.Position.Y < at.Y).Select(n => n.Position.Y).DefaultIfEmpty(at.Y - MAXD / 2).Min();
        foreach (RevolveCrossSection request in RevolveViews.Sections(p))
        {
            double start = 0; int RI = 0;
            while (RI < SEGS.Length - 1 && start + SEGS[RI].L < request.Position) start += SEGS[RI++].L;
            RevolveSegment segment = SEGS[RI];
            double radius = segment.D / 2;
            RevolveKeyway? KWAY = (p.Keyways ?? []).FirstOrDefault(k => k.Segment == RI);
            // KMARK reserves extra room for symmetry or roughness marks on the section's keyway.
            bool KMARK = KWAY != null && p.Dimensions &&
                         (KWAY.Symmetry ?? KWAY.SideRa ?? KWAY.FloorRa) != null;
            string keyFit = KWAY?.WidthFit == null ? "" : "<>" + KWAY.WidthFit;
            double matchHalf = KWAY == null ? 0 : Math.Max(KWAY.W / 2 + 5 * s, DimensionTextLength(keyFit, KWAY.W) * s / 2 + 3 * s);
            double px = request.Position, keyHalf = KWAY == null ? 0 : KWAY.W / 2;
            double XA = px - (KMARK ? Math.Max(keyHalf + 10.5 * s, 8 * s) : Math.Max(keyHalf + 2 * s, 8 * s));
            double XB = px + (KMARK
                ? new[] { keyHalf + 4 * s, KWAY!.Symmetry == null ? 0 : matchHalf + 32 * s, KWAY.FloorRa == null ? 0 : keyHalf + 24 * s }.Max()
                : Math.Max(keyHalf + 2 * s, 8 * s));
            double SY1 = px - radius - (KMARK ? 16 : 4) * s;
            double SY2 = px + radius + ((KWAY == null || KMARK ? 4 : 18) * s);
            double upperHeight = (KWAY == null ? 15 : KMARK ? 38 : 25) * s;
            double stackedY = stacked ? at.Y - MAXD / 2 - (KMARK ? 82 : 70) * s
                : Math.Max(at.Y - MAXD / 2 - (KMARK ? 82 : 70) * s, dimensionBottom - (KWAY == null ? 20 : KMARK ? 42 : 30) * s);
            double CROSS_LABEL_OFFSET = 0;
            // Tries up to 16 downward shifts (0, 7s, 3s, 10s, … 21s, 28s). The first one whose
            // three boxes miss every earlier section is kept; if none fits, the last shift is used
            // and no boxes are recorded.
            foreach (double lift in Enumerable.Range(0, 8).SelectMany(n => new[] { n * 3 * s, n * 3 * s + 7 * s }))
            {
                double baseY = stackedY - lift;
                CROSS_LABEL_OFFSET = lift;
                var mine = new[]
                {
                    new LayoutBox(XA, baseY - 3 * s, px + keyHalf, baseY + upperHeight),
                    new LayoutBox(px + keyHalf, baseY + 2 * s, XB, baseY + upperHeight),
                    new LayoutBox(SY1 - 2 * s, baseY - 2 * radius - 2 * s, SY2 + 2 * s, baseY)
                };
                if (!boxes.Any(o => mine.Any(o.Overlaps))) { boxes.AddRange(mine); break; }
            }
            // The section circle's centre is below the cut position, lowered by the chosen shift
            // plus its radius.
            CadPoint G = new(at.X + request.Position, stackedY - CROSS_LABEL_OFFSET - radius);
            RevolveEndNotch? NOTCH = KWAY == null ? null : new(G, radius, KWAY.W / 2, radius - KWAY.Depth);
            var geometry = new RevolveCrossGeometry(G, radius, segment.Bore, NOTCH, request.Name);
            CCS.Add(geometry);
            FIRST ??= geometry;
            CLABEL.Add(new(request.Name + "-" + request.Name,
                new(G.X, G.Y + radius + (KWAY == null ? 12 : KMARK ? 34 : 22) * s), 5));
            if (KWAY != null && p.Dimensions)
            {
                double chordY = G.Y + radius - KWAY.Depth;
                // Key width is dimensioned across the floor chord with its fit; depth runs from
                // the circle bottom to the chord, with its text on the side away from the marks.
                linear.Add(new(new(G.X - KWAY.W / 2, chordY), new(G.X + KWAY.W / 2, chordY), new(G.X, G.Y + radius + 8 * s), "horizontal", keyFit, null));
                linear.Add(new(new(G.X, G.Y - radius), new(G.X, chordY), new(G.X + (KMARK ? -1 : 1) * (radius + 12 * s), G.Y - KWAY.Depth / 2), "vertical",
                    KWAY.FloorUpper is { } u ? "<>" + ToleranceText(null, u, KWAY.FloorLower) : "", null));
                if (KMARK)
                {
                    double visibleRadius = radius, leaderBaseY = G.Y + visibleRadius + 8 * s;
                    // Height where the slot sides meet the circle; the side roughness mark sits
                    // 1.5*s above it.
                    double floorLeaderY = G.Y + Math.Sqrt(Math.Max(0, visibleRadius * visibleRadius - KWAY.W * KWAY.W / 4));
                    CadPoint symmetryArrow = new(G.X + KWAY.W / 2, leaderBaseY);
                    CadPoint symmetryOrigin = new(G.X + matchHalf, leaderBaseY);
                    CadPoint side = new(G.X - KWAY.W / 2, floorLeaderY + 1.5 * s);
                    CadPoint floor = new(G.X + KWAY.W / 2 - Math.Min(1 * s, KWAY.W / 8), chordY);
                    CadPoint floorOrigin = new(floor.X, leaderBaseY + 12 * s);
                    double widthEnd = G.X + DimensionTextLength(keyFit, KWAY.W) * s / 2 + 0.5 * s, extensionEnd = leaderBaseY - 2.5 * s;
                    // If the width text reaches past the floor point, the floor leader's origin
                    // slides right along the line from the floor point toward the text end, so the
                    // leader clears the text.
                    if (widthEnd > floor.X) floorOrigin = new(floor.X + (widthEnd - floor.X) * (floorOrigin.Y - chordY) / (extensionEnd - chordY), floorOrigin.Y);
                    List<LayoutBox> marks = [];
                    if (KWAY.Symmetry != null)
                        marks.Add(new(symmetryOrigin.X - 1 * s, leaderBaseY - 4 * s, symmetryOrigin.X + 32 * s, leaderBaseY + 4 * s));
                    if (KWAY.SideRa != null)
                        marks.Add(new(side.X - 10 * s, side.Y - 3 * s, side.X + 0.5 * s, side.Y + 19 * s));
                    if (KWAY.FloorRa != null)
                        marks.Add(new(floorOrigin.X - 1 * s, floorOrigin.Y - 1 * s, floorOrigin.X + 23 * s, floorOrigin.Y + 10 * s));
                    MARKS.Add(new(Array.IndexOf(p.Keyways!, KWAY), KWAY.Symmetry, symmetryArrow, symmetryOrigin,
                        KWAY.SideRa, side, KWAY.FloorRa, floor, floorOrigin, [.. marks]));
                }
            }
            foreach (double sign in new[] { -1.0, 1 })  // 剖切位置线与剖视方向箭头。
            {
                CadPoint tip = Section(request.Position, sign * (radius + 6 * s));
                CadPoint tail = Section(request.Position + (request.Direction == "right" ? 7 : -7) * s, sign * (radius + 6 * s));
                CL.Add(new(tip, Section(request.Position, sign * (radius + 1 * s)), "8符号标注层")); // 剖切位置线（粗实线）。
                CARROW.Add(new(tip, tail));
                CLABEL.Add(new(request.Name, Section(request.Position - 4 * s, sign * (radius + 6 * s)), 5));  // 字母靠箭头内侧。
            }
        }
        // Runs after every end-view item is added, so hiding the end view removes all of them
        // together and leaves the main view's items near it.
        if (!ShowsEndView(p))
        {
            CC.Clear();
            END = null;
            CL.RemoveAll(endViewItems.Contains);
            ROUND.RemoveAll(endViewItems.Contains);
            linear.RemoveAll(endViewItems.Contains);
        }
        string? boreRequest = p.CenterHole;
        // Centre holes: two thin 30° lines form the cone at the left face, and a 15° leader ends
        // in a shoulder sized at 2.4*s per character plus 2*s for the note.
        if (boreRequest != null && !stacked)
        {
            double rz = SEGS[0].D / 2 + 6 * s;
            CadPoint tip = Section(-rz * Math.Tan(15.0 * Math.PI / 180), -rz);
            CadPoint origin = Section(0, 0);
            string note = "2×GB/T 4459.5-" + boreRequest;
            double textLength = (note.Length * 2.4 + 2) * s;
            foreach (double sign in new[] { -1.0, 1 })
                Line(0, 0, -4 * s, sign * 4 * s * Math.Tan(30.0 * Math.PI / 180), DETAIL);
            CL.Add(new(origin, tip, DETAIL));
            CL.Add(new(tip, new(tip.X - textLength, tip.Y), DETAIL));
            CLABEL.Add(new(note, new(tip.X - textLength / 2, tip.Y + 2.5 * s), 3.5));
        }
        List<CadPoint> contourPoints = [];
        List<double> contourBulges = [];
        void Contour(CadPoint point, double bulge)
        {
            contourPoints.Add(Section(point.X, point.Y));
            contourBulges.Add(bulge);
        }
        // In the external view, at a vertical edge on either end face where a keyway opens, the
        // notch outline is inserted into the contour. The bulge of 1 makes the far end a
        // semicircle.
        for (int index = 0; index < perimeter.Length; index++)
        {
            CadPoint current = perimeter[index], next = perimeter[(index + 1) % perimeter.Length];
            Contour(current, bulges[index]);
            if (!SECTION && !(Math.Abs(current.X - next.X) > 1e-8) && !(Math.Abs(current.Y - next.Y) < 1e-8))
            {
                bool left = current.X == 0;
                bool right = Math.Abs(current.X - TOTAL) < 1e-8;
                RevolveKeyway? open = (p.Keyways ?? []).FirstOrDefault(k => left ? RevolveViews.OpenLeft(p, k) : right && RevolveViews.OpenRight(p, k));
                if (open != null)
                {
                    double half = open.W / 2;
                    double side = left ? 1 : -1;
                    double reach = left ? open.From + open.L - half : TOTAL - open.L + half;
                    Contour(new(current.X, -side * half), 0);
                    Contour(new(reach, -side * half), 1);
                    Contour(new(reach, side * half), 0);
                    Contour(new(current.X, side * half), 0);
                }
            }
        }
        CadPoint[] contour = [.. contourPoints];
        // Estimated label box: 0.7·length·height·s wide and twice the height tall.
        CadPoint[] LabelCorners(RevolveLabel label)
        {
            double half = label.Text.Length * label.Height * 0.35 * s;
            return [new(label.Position.X - half, label.Position.Y - label.Height * s), new(label.Position.X + half, label.Position.Y + label.Height * s)];
        }
        // Extent collects every drawn point, the circle and arc bounding corners, and the
        // estimated label boxes.
        CadPoint[] extent = [.. contour
            .Concat(CL.SelectMany(l => new[] { l.Start, l.End }))
            .Concat(CC.SelectMany(c => new[] { new CadPoint(c.Center.X - c.Radius, c.Center.Y - c.Radius), new CadPoint(c.Center.X + c.Radius, c.Center.Y + c.Radius) }))
            .Concat(linear.Select(n => n.Position))
            .Concat(ROUND.Select(n => n.Position))
            .Concat(CLABEL.SelectMany(LabelCorners))
            .Concat(CARROW.SelectMany(arrow => new[] { arrow.Tail, arrow.Tip }))];
        extent = [.. extent
            .Concat(CCS.SelectMany(c => new[] { new CadPoint(c.Center.X - c.Radius, c.Center.Y - c.Radius), new CadPoint(c.Center.X + c.Radius, c.Center.Y + c.Radius) }))
            .Concat(CARC.SelectMany(c => new[] { new CadPoint(c.Center.X - c.Radius, c.Center.Y - c.Radius), new CadPoint(c.Center.X + c.Radius, c.Center.Y + c.Radius) }))];
        // Segments with geometric tolerances reserve 20*s above the highest note over them for the
        // tolerance frame.
        if (!stacked && p.Frame)
        {
            double segmentStart = 0;
            for (int i = 0; i < SEGS.Length; i++)
            {
                if ((p.Geometric ?? []).Any(geometric => geometric.Segment == i))
                {
                    double from = at.X + segmentStart, to = from + SEGS[i].L;
                    double top = at.Y + SEGS[i].D / 2;
                    foreach (RevolveLinearNote note in linear.Where(n => n.Position.X >= from && n.Position.X <= to))
                        top = Math.Max(top, note.Position.Y);
                    extent = [.. extent.Append(new CadPoint((from + to) / 2, top + 20 * s))];
                }
                segmentStart += SEGS[i].L;
            }
        }
        extent = [.. extent.Concat(MARKS.SelectMany(m => m.Boxes).SelectMany(b => new[] { new CadPoint(b.Left, b.Bottom), new CadPoint(b.Right, b.Top) }))];
        // Bounds add a 10*s margin, or 15*s on the right.
        PlateBounds bounds = new(extent.Min(v => v.X) - 10 * s, extent.Min(v => v.Y) - 10 * s,
            extent.Max(v => v.X) + 15 * s, extent.Max(v => v.Y) + 10 * s);
        // Without a frame the notes sit right of and below the part; with one they are placed by
        // TechnicalNoteLayout.
        CadPoint notesAt = frame == null
            ? Section(TOTAL + 20 * s, -MAXD)
            : TechnicalNoteLayout.Top(frame, s, TechnicalHeight(p), 0, TechnicalWidth(p));
        // The default chamfer note goes two lines below the technical requirement lines.
        if (frame != null && p.ExactTechnicalRequirements && RevolveEdges.DefaultChamferNote(p) is { } chamferNote)
            CLABEL.Add(new(chamferNote, new(notesAt.X + 30 * s, notesAt.Y - (TechnicalLines(p).Length + 2) * 6 * s), 5));
        // The first cross section is passed on its own and the remaining sections after it.
        return new RevolveLayout(frame, s, at, endAt, [.. CL], [.. CC], END, [.. CH], [.. linear], [.. ROUND], bounds, notesAt,
            frame == null ? [] : TechnicalLines(p), contour, stacked, [.. CLABEL], [.. CARROW], fromRight, FIRST, [.. CARC],
            [.. CCS.Skip(1)], [.. contourBulges], "below", null, null, null, null, [.. MARKS]);
    }
}
