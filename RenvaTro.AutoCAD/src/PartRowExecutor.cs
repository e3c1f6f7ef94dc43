/*
 * Inserts a row of standard-part blocks in three passes: each instance is first inserted at the
 * origin and measured by its geometric extents, then the measured sizes go to
 * CompositeLayout.PlaceRow for a packed plan, and finally each reference is moved so its extents'
 * lower-left corner lands on its plan box. If the layout finds no room, Squeezed builds a fallback
 * row below the anchor, but only when the caller passed a notes list; otherwise the whole group is
 * refused. Every move is checked before the handles are returned.
 */
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>Places several standard-part blocks as one composite.</summary>
internal static class PartRowExecutor
{
    /// <summary>When the sheet cannot hold the row: note it and place the group below the drawing area,
    /// instead of refusing.</summary>
    private static LayoutBox[] Squeezed(List<(double Width, double Height)> sizes, PartRowArguments row, List<string> notes)
    {
        notes.Add("配件示意在图框内放不下，已排在视图下方，可按需挪动或加大图幅。");
        // Boxes run left to right from the anchor's left edge, all tops aligned Gap below the
        // anchor's bottom, each hanging down by its own height; one box per size, in the same
        // order, so plan[index] matches placed[index].
        var left = row.Anchor.Left;
        var top = row.Anchor.Bottom - row.Gap;
        var boxes = new List<LayoutBox>();
        foreach (var (width, height) in sizes)
        {
            boxes.Add(new LayoutBox(left, top - height, left + width, top));
            // Example: anchor left 0, bottom 100, Gap 10, Spacing 5, sizes (20,8) and (30,12) give
            // boxes (0,82)-(20,90) and (25,78)-(55,90).
            left += width + row.Spacing;
        }
        return boxes.ToArray();
    }

    /// <summary>
    /// Works inside the caller's transaction and returns the placed references' handles in the
    /// order of the flattened ids; any failure throws, so no partial row is ever reported as
    /// placed.
    /// </summary>
    internal static string[] Insert(Database database, Transaction transaction, PartRowArguments row, List<string>? notes = null)
    {
        // Flatten the per-part counts into one block per part instance.
        var ids = row.Items.SelectMany(item => Enumerable.Repeat(item.Id, item.Count)).ToArray();
        // 1) Insert every block at the origin and measure it: its placed geometry is the real footprint.
        var placed = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
        var sizes = new List<(double, double)>();
        var mins = new List<Autodesk.AutoCAD.Geometry.Point3d>();
        var definitions = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
        foreach (var id in ids)
        {
            var reference = BuiltInPartExecutor.Insert(database, transaction,
                new BuiltInPartInsertArguments(id, 0.0, 0.0, false), FaceView(id));
            var inserted = (BlockReference)transaction.GetObject(reference, OpenMode.ForRead);
            var bounds = inserted.GeometricExtents;
            placed.Add(reference);
            mins.Add(bounds.MinPoint);
            definitions.Add(inserted.BlockTableRecord);
            // The width and height come from the extents, not from catalog data, and feed both
            // CompositeLayout.PlaceRow and the Squeezed fallback.
            sizes.Add((bounds.MaxPoint.X - bounds.MinPoint.X, bounds.MaxPoint.Y - bounds.MinPoint.Y));
        }
        // 2) Let the domain pack them; if it finds no room and the caller collects notes, the parts still go in
        //    (squeezed below), with a plain note.
        var plan = CompositeLayout.PlaceRow(sizes, row)
                   ?? (notes != null ? Squeezed(sizes, row, notes) : null)
                   // No room and no notes → refuse.
                   ?? throw new CadOperationException("sheet_layout_conflict",
                       "配件组在图框可用区内放不下（已避开视图、技术要求、标题栏和代号栏），本组未插入。可加大图幅、换放置方向或减少配件。");
        // 3) Move each one into its place as a whole (an in-place move keeps the identity record valid).
        var outcomes = new List<string>();
        for (var index = 0; index < placed.Count; index++)
        {
            var reference = (BlockReference)transaction.GetObject(placed[index], OpenMode.ForWrite);
            // The shift takes the measured minimum corner to the plan box's lower-left; e.g. a min
            // of (-3,-2) and a box at left 50, bottom 40 give a move of (53,42).
            var move = new Autodesk.AutoCAD.Geometry.Vector3d(
                plan[index].Left - mins[index].X,
                plan[index].Bottom - mins[index].Y,
                0.0);
            reference.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(move));
            // Prove the move actually landed before claiming the group was placed.
            var expected = new Autodesk.AutoCAD.Geometry.Point3d(move.X, move.Y, 0.0);
            // Because the block was inserted at (0,0), its position after the displacement should
            // equal the move vector itself, which is why expected is built from move.
            if (reference.BlockTableRecord != definitions[index]
                || reference.Position.DistanceTo(expected) > 1e-7
                || Math.Abs(reference.Rotation) > 1e-12
                || Math.Abs(reference.ScaleFactors.X - 1.0) > 1e-12
                || Math.Abs(reference.ScaleFactors.Y - 1.0) > 1e-12
                || Math.Abs(reference.ScaleFactors.Z - 1.0) > 1e-12
                // The row must stay made of real benchmark parts: if an in-place move ever lost the identity,
                // the whole row is rolled back rather than claimed.
                || BuiltInPartIdentityNative.Read(reference, transaction)?.CatalogId != ids[index])
            {
                throw new CadOperationException("builtin_feature_missing",
                    "标准件移动后的位置或块定义与插入时不一致；本组未插入。");
            }
            // Handles are collected only after the checks pass, so a throw midway returns nothing.
            outcomes.Add(reference.Handle.ToString());
        }
        return outcomes.ToArray();
    }

    /// <summary>Whether a part is inserted in face view (plain washers).</summary>
    internal static bool FaceView(string id)
        => BuiltInStandardParts.Find(id) is BuiltInPlainWasherPart;
}
