/*
 * Scans model space for block references whose definition name matches the frame pattern, reading
 * paper size, orientation and option flags from that name, and scale and insertion point from the
 * reference itself. WithIds does the scan, and All drops the ids. At tests each frame's full-sheet
 * region from CompositeLayout against a point and keeps the frame with the smallest scale. Scale
 * falls back to the drawing's dimension scale when no frame matches, and every call reads objects
 * through the caller's transaction.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

// Reads back the library frames placed in model space, recognised by their block
// name. The frame's scale is taken from the block reference, not guessed from
// paper size or annotation tables.
internal static class SheetFrames
{
    /// <summary>
    /// The name must match exactly from start to end, and the draft part with its A or N flag is
    /// optional; the 100 ms timeout makes a pathological name throw instead of hanging.
    /// </summary>
    private static readonly Regex Name = new(
        "^RENVATRO_GF_FRAME_v1_(?<paper>A[0-4])" +
        "_(?<o>[LP])_(?<b>[BN])_(?<z>[ZN])_(?<c>[CN])" +
        "(?:_DRAFT\\d_(?<a>[AN]))?$",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    internal static IReadOnlyList<FrameOptions> All(Database db, Transaction tx)
        => WithIds(db, tx).Select(item => item.Frame).ToList();

    /// <summary>Returns each frame together with its block-reference ObjectId.</summary>
    internal static IReadOnlyList<(FrameOptions Frame, ObjectId Id)> WithIds(Database db, Transaction tx)
    {
        var ms = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var list = new List<(FrameOptions, ObjectId)>();
        foreach (ObjectId id in ms)
        {
            // Checking the object's class before opening it skips every entity that is not a block
            // reference.
            if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(BlockReference)))) continue;
            var br = (BlockReference)tx.GetObject(id, OpenMode.ForRead);
            if (br.IsErased || br.IsDynamicBlock) continue;
            var def = (BlockTableRecord)tx.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            var m = Name.Match(def.Name);
            if (!m.Success) continue;
            // canonical invariants: unrotated uniform positive scale
            if (Math.Abs(br.Rotation) > 1e-9) continue;
            // Only X and Y are compared, so a reference such as 50,50,1 is still accepted, with a
            // scale of 50.
            if (br.ScaleFactors.X <= 0 || Math.Abs(br.ScaleFactors.X - br.ScaleFactors.Y) > 1e-9) continue;
            // The last two values distinguish a name without a draft suffix (false, false) from
            // one ending in N (true, false) and one ending in A (true, true).
            var opt = new FrameOptions(
                m.Groups["paper"].Value,
                m.Groups["o"].Value == "L" ? "landscape" : "portrait",
                br.ScaleFactors.X,
                new CadPoint(br.Position.X, br.Position.Y),
                m.Groups["b"].Value == "B",
                m.Groups["z"].Value == "Z",
                m.Groups["c"].Value == "C",
                m.Groups["a"].Success,
                m.Groups["a"].Value == "A");
            list.Add((opt, id));
        }
        return list;
    }

    // The frame whose full-sheet region contains `point`; when regions overlap,
    // the frame with the smallest scale is returned.
    internal static FrameOptions? At(Database db, Transaction tx, CadPoint point)
        => All(db, tx)
            .Where(f => Inside(CompositeLayout.For(f).Region, point))
            .OrderBy(f => f.Scale)
            .FirstOrDefault();

    /// <summary>
    /// The bounds are inclusive, so a point lying exactly on the region's edge counts as inside.
    /// </summary>
    internal static bool Inside(LayoutBox box, CadPoint p)
        => p.X >= box.Left && p.X <= box.Right && p.Y >= box.Bottom && p.Y <= box.Top;

    /// <summary>
    /// For example, a Dimscale of 0 or NaN gives 1.0, while a Dimscale of 20 is returned unchanged.
    /// </summary>
    internal static double Scale(Database db, Transaction tx, CadPoint point)
        => At(db, tx, point)?.Scale
           ?? (db.Dimscale > 0 && double.IsFinite(db.Dimscale) ? db.Dimscale : 1.0);

    /// <summary>
    /// At most three decimals are kept, with no trailing zeros: 100.0 gives "100" and 0.12345 gives
    /// "0.123".
    /// </summary>
    internal static string Number(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
