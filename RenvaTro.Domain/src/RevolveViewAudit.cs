/*
 * Validates a drawn revolved part against its resolved parameters and returns pass or fail, a
 * message and a running tally of the checks it made. It first checks the cutting arrows and the
 * hatch pattern of the axial section, segment by segment. Along the way it also checks the keyway
 * floors and profiles. Next it confirms that each keyway has a removed section through it. Last,
 * it examines each removed section for circles, slot outline, dimensions, labels, arrows and
 * hatching. Every check searches the supplied lines, circles, labels, hatches, arrow tips and
 * dimensions by coordinate with a 1e-7 tolerance, and the first failed check ends the run.
 */
namespace RenvaTro.Domain;

/// <summary>
/// Checks the drawn axial section and removed sections of a revolved part:
/// outlines, hatching, cutting arrows, labels and slot dimensions.
/// </summary>
public static class RevolveViewAudit
{
  /// <summary>
  /// Coordinates come in two frames: x runs along the axis from the axis point, and y is the radial
  /// offset from it, with positive values for the upper half and negative for the lower. The local
  /// abs converts these into drawing coordinates. The count captured by fail is the number of
  /// counted checks reached before the failure.
  /// </summary>
  public static FeatureAuditResult Check(
    RevolveDrawingArguments p,
    CadPoint axis,
    CadPoint end,
    bool stacked,
    bool fromRight,
    double scale,
    IReadOnlyList<FrameLine> lines,
    IReadOnlyList<FeatureCircle> circles,
    IReadOnlyList<string> labels,
    IReadOnlyList<FeatureHatch> hatches,
    IReadOnlyList<CadPoint> arrowTips,
    IReadOnlyList<FeatureDimension>? dimensions = null
  )
  {
    var count = 0;
    // Stacked turns the layout a quarter turn, so the axis runs upward. With axis (100,50) and
    // local (10,5), stacked gives (95,60) and unstacked gives (110,55).
    CadPoint abs(double x, double y) =>
      stacked ? new(axis.X - y, axis.Y + x) : new(axis.X + x, axis.Y + y);
    FeatureAuditResult fail(string message) =>
      new(false, $"视图特征核验未通过：{message}；本次事务未提交。", count);
    bool line(CadPoint a, CadPoint b, string layer = "1轮廓实线层") =>
      FeatureCoverage.Covers(a, b, lines, layer);
    // A point counts as hatched only if a hatch on the section-hatch layer at 45° (within 1e-7
    // rad) contains it. A null hatch list reads as unhatched.
    bool hatch(CadPoint point) =>
      hatches is not null
      && hatches.Any(hatch =>
        hatch.Layer == "5剖面线层"
        && Math.Abs(hatch.Angle - Math.PI / 4) < 1e-7
        && hatch.Contains(point)
      );
    // An arrow needs both its shaft on the symbol layer and a recorded arrow tip at exactly the
    // tip point.
    bool arrow(CadPoint tail, CadPoint tip) =>
      line(tail, tip, "8符号标注层")
      && arrowTips is { } tips
      && tips.Any(point =>
        Math.Abs(point.X - tip.X) < 1e-7 && Math.Abs(point.Y - tip.Y) < 1e-7
      );

    var resolved = RevolveViews.Resolve(p);
    var boreKey = RevolveBoreKeys.Resolve(resolved);
    var gearRim = RevolveGears.Rim(resolved);
    count = 0;
    var segs = resolved.Segments;
    var total = segs.Sum(segment => segment.L);
    var maxRadius = segs.Max(segment => segment.D) / 2;
    // Since && binds tighter than ||, this is true for an explicit "section" view. It is also true
    // for an unset or "auto" view when there is any bore, a bolt circle or a recess.
    var axialRequired =
      resolved.Views?.Axial == "section"
      || resolved.Views?.Axial is null or "auto"
        && (
          segs.Any(segment => segment.Bore > 0)
          || resolved.BoltCircle is not null
          || resolved.Recesses is { Length: > 0 }
        );
    // These arrows are skipped when no arrow tips are supplied. They are also skipped when the
    // part is framed, its total length is at most its largest diameter, and view names are not
    // enabled.
    if (
      axialRequired
      && arrowTips is not null
      && !(resolved.Frame && total <= maxRadius * 2 && resolved.Views?.Names != true)
    )
    {
      // Tails sit cutLength to each side of the end point, across the axis, and each tip lies
      // 7·scale back along the axis. With maxRadius 20 and scale 1, the tails are 26 above and
      // below the end point, and the tips are 7 to the left.
      var cutLength = maxRadius + 6 * scale;
      foreach (var sign in new[] { -1d, 1d })
      {
        var tail = stacked
          ? new CadPoint(end.X + sign * cutLength, end.Y)
          : new CadPoint(end.X, end.Y + sign * cutLength);
        var tip = stacked
          ? new CadPoint(tail.X, tail.Y - 7 * scale)
          : new CadPoint(tail.X - 7 * scale, tail.Y);
        if (!arrow(tail, tip))
          return fail("轴向剖视缺少剖切方向箭头");
        count++;
      }
    }
    if (axialRequired && hatches is not null)
    {
      var advanced = RevolveHoles.Advanced(resolved.BoltCircle);
      var offset = 0d;
      // Once cleared by a segment no larger than Pcd plus the hole diameter, this flag is never
      // set again. Segments after that one therefore skip the paired hole-edge checks too.
      var requireBoltBorePair =
        resolved.BoltCircle is not null && !advanced;
      for (var i = 0; i < segs.Length; i++)
      {
        var seg = segs[i];
        var outer = seg.D / 2;
        var bore = seg.Bore / 2;
        if (
          resolved.BoltCircle is { } layout
          && seg.D <= layout.Pcd + layout.D
        )
          requireBoltBorePair = false;
        var keys = (resolved.Keyways ?? []).Where(key => key.Segment == i)
          .ToArray();
        // These are the axial breakpoints inside the segment: its two ends, the chamfer ends on
        // the first and last segments, and the keyway ends. With L 50 and no chamfers or keys, the
        // list collapses to {0,50}.
        var boundaries = new[]
          {
            offset,
            offset + (i == 0 ? RevolveEdges.EndChamfer(resolved, false) : 0),
            offset + seg.L - (i == segs.Length - 1
              ? RevolveEdges.EndChamfer(resolved, true)
              : 0),
            offset + seg.L
          }
          .Concat(keys.SelectMany(key => new[]
          {
            offset + key.From,
            offset + key.From + key.L
          }))
          .Distinct()
          .Order()
          .ToArray();
        // Samples are taken at 23% and 77% of the segment and at the middle of each breakpoint
        // interval. For L 50 with no extras, this gives 11.5, 38.5 and 25 past the offset.
        var stations = new[]
          {
            offset + seg.L * 0.23,
            offset + seg.L * 0.77
          }
          .Concat(
            boundaries
              .Zip(boundaries.Skip(1))
              .Select(pair => (pair.First + pair.Second) / 2)
          );
        foreach (var station in stations)
        {
          for (var sign = -1d; sign <= 1; sign += 2)
          {
            // Keyways are only expected on the upper half (sign +1). The lower half is sampled as
            // if uncut.
            var key = sign > 0
              ? keys.FirstOrDefault(key =>
                  station > offset + key.From
                  && station < offset + key.From + key.L
                )
              : null;
            // Near a chamfered end, the radius shrinks one for one with the distance from the end.
            // With outer 20 and chamfer 2, a station 0.5 from the start gives 18.5.
            var top = Math.Min(outer, Math.Min(
              i == 0
                ? outer - RevolveEdges.EndChamfer(resolved, false) +
                  station - offset
                : outer,
              i == segs.Length - 1
                ? outer - RevolveEdges.EndChamfer(resolved, true) +
                  offset + seg.L - station
                : outer
            ));
            if (key is not null)
              top = Math.Min(top, outer - key.Depth);
            // Gear teeth must stay unhatched between the root radius and the outer radius. The
            // material is then capped at the root.
            if (i == gearRim)
            {
              var root = RevolveGears.Root(resolved.Gear) / 2;
              count++;
              if (
                hatch(abs(station, sign * (root + outer) / 2))
              )
                return fail("轮齿按不剖处理，齿根线以外不应有剖面线");
              top = Math.Min(top, root);
            }
            // These radial breakpoints run from the bore (or the keyed bore floor on the upper
            // half) up to the material top. Bolt-hole, recess and void edges are added only where
            // they fall strictly between the two.
            var depths = new List<double>
            {
              sign > 0 && boreKey is not null && bore > 0
                ? boreKey.Floor
                : bore,
              top
            };
            if (requireBoltBorePair && resolved.BoltCircle is { } bolts)
            {
              // Bolt holes are expected in the upper half only, or in both halves when the hole
              // count is even.
              if (sign > 0 || bolts.N % 2 == 0)
                depths.AddRange(new[]
                {
                  (bolts.Pcd - bolts.D) / 2,
                  (bolts.Pcd + bolts.D) / 2
                }.Where(value => value > bore && value < top));
            }
            var void_ =
              advanced
              && resolved.BoltCircle is { } every
              && (sign > 0 || every.N % 2 == 0)
                ? RevolveHoles.Void(resolved, station)
                : 0;
            var recessEmpties = RevolveRecesses.VoidAt(resolved, station).ToArray();
            depths.AddRange(recessEmpties
              .SelectMany(empty => new[] { empty.Low, empty.High })
              .Where(value => value > bore && value < top));
            if (void_ > 0)
              depths.AddRange(new[]
              {
                resolved.BoltCircle.Pcd / 2 - void_,
                resolved.BoltCircle.Pcd / 2 + void_
              }.Where(value => value > bore && value < top));
            var pattern = depths.Distinct().Order().ToArray();
            // Each radial interval between breakpoints is either empty (a hole, void or recess) or
            // solid material. Hatch presence at its midpoint must be the opposite of empty, so a
            // hatched void and an unhatched solid both fail.
            for (var d = 0; d < pattern.Length - 1; d++)
            {
              var midpoint = (pattern[d] + pattern[d + 1]) / 2;
              var empty =
                requireBoltBorePair
                  && resolved.BoltCircle is { } holes
                  && (sign > 0 || holes.N % 2 == 0)
                  && midpoint > (holes.Pcd - holes.D) / 2
                  && midpoint < (holes.Pcd + holes.D) / 2
                || void_ > 0
                  && Math.Abs(midpoint - resolved.BoltCircle!.Pcd / 2) < void_
                || recessEmpties.Any(empty =>
                  midpoint > empty.Low && midpoint < empty.High
                );
              count++;
              if (hatch(abs(station, sign * midpoint)) == empty)
                return fail(empty
                  ? "轴向孔道内错误填充了剖面线"
                  : $"轴向剖视第{i + 1}轴段缺少材料剖面线");
            }
            // This point, at 0.43 of the bore radius, lies inside the bore and must not be
            // hatched.
            if (bore > 0 && hatch(abs(station, sign * bore * 0.43)))
              return fail("轴向内孔被剖面线填满");
            // The y here is unsigned because a key is only ever found on the upper half.
            if (key is not null && hatch(abs(station, (top + outer) / 2)))
              return fail("键槽空腔内错误填充了剖面线");
          }
        }
        // The slot floor must be one covered line along the whole keyway at radius outer minus
        // depth.
        foreach (var key in keys)
        {
          var slotStart = offset + key.From;
          var slotEnd = slotStart + key.L;
          var slotFloor = outer - key.Depth;
          if (
            !line(
              abs(slotStart, slotFloor),
              abs(slotEnd, slotFloor)
            )
          )
            return fail("轴向剖视缺少键槽槽底");
        }
        if (keys.Length > 0)
        {
          var finish = offset + seg.L;
          var left = i == 0 ? RevolveEdges.EndChamfer(resolved, false) : 0;
          var right = i == segs.Length - 1
            ? RevolveEdges.EndChamfer(resolved, true)
            : 0;
          // The upper outline is rebuilt piecewise over these breakpoints. Each piece must be
          // drawn, and where consecutive pieces do not meet, the step between them must be drawn
          // too.
          var axialProfile = new[]
          {
            offset,
            offset + left,
            finish - right,
            finish
          }.Concat(keys.SelectMany(key => new[]
          {
            offset + key.From,
            offset + key.From + key.L
          })).Distinct().Order().ToArray();
          CadPoint? previous = null;
          for (var j = 0; j < axialProfile.Length - 1; j++)
          {
            var lower = axialProfile[j];
            var upper = axialProfile[j + 1];
            var middle = (lower + upper) / 2;
            var key = keys.FirstOrDefault(key =>
              middle > offset + key.From
              && middle < offset + key.From + key.L
            );
            // The radius is the smallest of the outer radius, the keyway floor where this piece
            // lies in a key, and both chamfer ramps.
            double ProfileRadius(double station)
            {
              return Math.Min(key is null ? outer : outer - key.Depth, Math.Min(
                outer,
                Math.Min(
                  outer - left + station - offset,
                  outer - right + finish - station
                )
              ));
            }

            var a = abs(lower, ProfileRadius(lower));
            var b = abs(upper, ProfileRadius(upper));
            if (!line(a, b))
              return fail("轴向剖视的键槽边缘、台阶或倒角轮廓缺失");
            if (previous is { } q && !line(q, a))
              return fail("轴向剖视的键槽边缘、台阶或倒角轮廓缺失");
            previous = b;
          }
        }
        // The offset carries each segment's start position along the axis into the next pass.
        offset += seg.L;
      }
    }
    // Unless suppressed, each keyway needs a removed section strictly inside its absolute span.
    // That span is the preceding segment lengths plus From, and then L further.
    if (resolved.Views?.SuppressKeywaySection != true)
      foreach (var key in resolved.Keyways ?? [])
      {
        var first = segs.Take(key.Segment).Sum(segment => segment.L)
          + key.From;
        if (
          !RevolveViews
            .Sections(resolved)
            .Any(cut => cut.Position > first && cut.Position < first + key.L)
        )
          return fail($"第{key.Segment + 1}轴段键槽缺少必要的移出断面");
      }
    var sectionCell = 0;
    foreach (var cut in RevolveViews.Sections(resolved))
    {
      var start = 0d;
      var index = 0;
      // A cut exactly on a shared end belongs to the earlier segment. With lengths 40 and 30,
      // position 40 selects index 0 and position 55 selects index 1.
      while (index < segs.Length - 1 && start + segs[index].L < cut.Position)
        start += segs[index++].L;
      var selected = segs[index];
      var outer = selected.D / 2;
      var bore = selected.Bore / 2;
      // Section cells are stacked below the part. With maxRadius 20, scale 1 and outer 15, the
      // second cell is centred 20+70+15+85 = 190 below the axis.
      var expected = new CadPoint(
        axis.X + cut.Position,
        axis.Y - maxRadius - 70 * scale
          - outer - sectionCell++ * (maxRadius * 2 + 45 * scale)
      );
      // Among the outline circles below the part with matching x and radius, the highest one is
      // taken. If none matches, the computed position is used.
      var center = circles
        .Where(circle =>
          Math.Abs(circle.Center.X - expected.X) < 1e-7
          && Math.Abs(circle.Radius - outer) < 1e-7
          && circle.Layer == "1轮廓实线层"
          && circle.Center.Y < axis.Y - maxRadius
        )
        .OrderByDescending(circle => circle.Center.Y)
        .Select(circle => (CadPoint?)circle.Center)
        .FirstOrDefault() ?? expected;
      var slot = (resolved.Keyways ?? []).FirstOrDefault(key =>
        key.Segment == index
        && cut.Position > start + key.From
        && cut.Position < start + key.From + key.L
      );
      count++;
      bool section(double radius, bool full) =>
        circles.Any(circle =>
          Math.Abs(circle.Center.X - center.X) < 1e-7
          && Math.Abs(circle.Center.Y - center.Y) < 1e-7
          && Math.Abs(circle.Radius - radius) < 1e-7
          && circle.FullCircle == full
          && circle.Layer == "1轮廓实线层"
        );
      // The outer circle must be full without a slot, and only an arc when a slot opens it.
      if (!section(outer, slot is null))
        return fail($"{cut.Name}-{cut.Name}断面缺少 Ø{selected.D:0.###} {
          (slot is null ? "外轮廓" : "键槽开口圆弧")}");
      if (bore > 0 && !section(bore, true))
        return fail($"{cut.Name}-{cut.Name}断面缺少 Ø{selected.Bore:0.###} 内孔");
      if (slot is not null)
      {
        var half = slot.W / 2;
        // This is the height where a slot side meets the outer circle. With outer 10 and
        // half-width 3, it is √91 ≈ 9.54; with depth 4 the floor is at 6, and the cavity point is
        // (6+9.54)/2.
        var edgeY = Math.Sqrt(outer * outer - half * half);
        var floorY = outer - slot.Depth;
        if (
          !line(new(center.X - half, center.Y + edgeY), new(center.X - half, center.Y + floorY))
          || !line(new(center.X - half, center.Y + floorY), new(center.X + half, center.Y + floorY))
          || !line(new(center.X + half, center.Y + floorY), new(center.X + half, center.Y + edgeY))
        )
          return fail($"{cut.Name}-{cut.Name}断面键槽宽度或深度轮廓不完整");
        if (hatch(new(center.X, center.Y + (floorY + edgeY) / 2)))
          return fail("断面键槽被剖面线填满");
        // The slot-width dimension must sit 8·scale above the circle top, horizontally within the
        // outer radius.
        if (resolved.Dimensions && (dimensions is null
              || !dimensions.Any(dimension =>
                !dimension.Diameter
                && Math.Abs(dimension.Measurement - slot.W) < 1e-7
                && dimension.Position is { } p
                && Math.Abs(p.X - center.X) <= outer + 1e-7
                && Math.Abs(p.Y - center.Y - outer - 8 * scale) < 1e-7
              )))
          return fail($"{cut.Name}-{cut.Name}断面缺少槽宽 {slot.W:0.###} 尺寸");
        // The d−t dimension must sit 12·scale beyond the outer radius, on either side.
        if (resolved.Dimensions && (dimensions is null
              || !dimensions.Any(dimension =>
                !dimension.Diameter
                && Math.Abs(dimension.Measurement - (selected.D - slot.Depth)) < 1e-7
                && dimension.Position is { } p
                && Math.Abs(Math.Abs(p.X - center.X) - outer - 12 * scale) < 1e-7
              )))
          return fail($"{cut.Name}-{cut.Name}断面缺少 d−t={selected.D - slot.Depth:0.###} 尺寸");
      }
      // The cut name must appear exactly twice, once per cutting mark, and the "N-N" title exactly
      // once.
      if (labels.Count(label => label == cut.Name) != 2
          || labels.Count(label => label == $"{cut.Name}-{cut.Name}") != 1)
        return fail($"缺少断面 {cut.Name} 剖切标记或 {cut.Name}-{cut.Name} 名称");
      foreach (var sign in new[] { -1d, 1d })
      {
        // Both arrows sit 6·scale outside the section radius and point 7·scale along the axis in
        // the cut's direction.
        var tail = abs(cut.Position, sign * (outer + 6 * scale));
        var tip = abs(
          cut.Position
            + (cut.Direction == "right" ? 7 : -7) * scale,
          sign * (outer + 6 * scale)
        );
        if (!arrow(tail, tip))
          return fail($"断面 {cut.Name} 缺少正确观察方向的箭头");
      }
      if (hatches is null)
        return fail("断面缺少可读取的实际剖面线");
      foreach (var fraction in new[] { 0.35, 0.87 })
        for (var hatchIndex = 0; hatchIndex < 12; hatchIndex++)
        {
          // Twelve samples per ring start 0.37 of a 30° step in, so no sample lies on the 0°, 90°,
          // 180° or 270° lines. With bore 5 and outer 15, the inner ring radius is 8.5.
          var phase = (hatchIndex + 0.37) * Math.PI * 2 / 12;
          var gap = bore + (outer - bore) * fraction;
          var point = new CadPoint(
            center.X + gap * Math.Cos(phase),
            center.Y + gap * Math.Sin(phase)
          );
          // Samples inside the slot cavity are skipped and are not counted.
          if (slot is not null
              && Math.Abs(point.X - center.X) < slot.W / 2
              && point.Y > center.Y + outer - slot.Depth)
          {
            continue;
          }
          count++;
          if (!hatch(point))
            return fail($"{cut.Name}-{cut.Name}断面缺少材料剖面线");
        }
      // This point lies about 0.21 of the bore radius from the centre, inside the bore, and must
      // be unhatched.
      if (bore > 0
          && hatch(new(center.X + 0.13 * bore, center.Y + 0.17 * bore)))
        return fail("断面内孔被剖面线填满");
    }
    return new(true, "视图定义与断面核验通过。", count);
  }
}
