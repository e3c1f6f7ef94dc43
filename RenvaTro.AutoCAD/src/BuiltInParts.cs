/*
 * Renders a catalogue deep-groove ball bearing section into a block definition and creates or
 * checks the GB dimension styles used to label it. Draw asks BuiltInDeepGrooveBearings for circles
 * and line segments, adds each to the block on the layer chosen for it, then adds three rotated
 * dimensions for bore, outside diameter and width. EnsureStyle builds the wanted style record and
 * compares it with any style that already has the same name, throwing on a mismatch rather than
 * overwriting. Linear and Append put user-placed dimensions through that same style.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Contracts;
using RenvaTro.Domain;

#pragma warning disable CA1861
namespace RenvaTro.AutoCAD;

internal sealed class DeepGrooveBearingPartRenderer : IBuiltInPartRenderer
{
    /// <summary>
    /// Fixed key for this renderer's part family, returned by the FamilyId property.
    /// </summary>
    public string FamilyId => "deep-groove-bearing-gb276";

    /// <summary>
    /// Only the standard section is supported, so any end-view request or part that is not a
    /// BuiltInDeepGrooveBearingPart is rejected before layers, styles or entities are created.
    /// </summary>
    public void Draw(
        Database db,
        Transaction tx,
        BlockTableRecord definition,
        BuiltInPart part,
        ObjectId outline,
        ObjectId thin,
        ObjectId center,
        bool endView = false)
    {
        if (endView || part is not BuiltInDeepGrooveBearingPart bearing)
            throw new CadOperationException("part_type_mismatch", "深沟球轴承只支持目录中的标准剖视图。");
        // The 5剖面线层 layer receives segments flagged Thin, not centre lines; centre lines go to the
        // separate center layer id passed in by the caller.
        var centerLayer = GbLayerExecutor.EnsureForStandardPart(db, tx, "5剖面线层");
        GbLayerExecutor.EnsureForStandardPart(db, tx, "6文字层");
        var dimensionLayer = GbLayerExecutor.EnsureForStandardPart(db, tx, "7标注层");
        // Resolving the style up front makes a conflicting GB-标注 style abort the draw before any
        // geometry is added to the block.
        var dimensionStyle = DimensionExecutor.EnsureStyle(db, tx);

        void Add(Entity entity, ObjectId layer)
        {
            using (entity)
            {
                entity.SetDatabaseDefaults(db);
                entity.LayerId = layer;
                BuiltInPartExecutor.ByLayer(entity, db);
                // Only entities on the caller's center layer get a linetype scale of 0.2; every
                // other entity uses 1.
                entity.LinetypeScale = layer == center ? 0.2 : 1;
                definition.AppendEntity(entity);
                tx.AddNewlyCreatedDBObject(entity, true);
            }
        }

        void AddDimension(double angle, CadPoint first, CadPoint second, CadPoint line, string label)
        {
            // The empty text argument is replaced by the label further down.
            using (var dimension = new RotatedDimension(angle, P(first), P(second), P(line), "", dimensionStyle))
            {
                dimension.SetDatabaseDefaults(db);
                dimension.LayerId = dimensionLayer;
                BuiltInPartExecutor.ByLayer(dimension, db);
                dimension.Normal = Vector3d.ZAxis;
                dimension.Dimscale = 1;
                dimension.Dimlfac = 1;
                dimension.Dimtxt = 3.5;
                dimension.Dimasz = 3.5;
                dimension.DimensionText = label;
                // The dimension block is recomputed after the text and size overrides are set, so
                // its graphics reflect them.
                dimension.RecomputeDimensionBlock(true);
                definition.AppendEntity(dimension);
                tx.AddNewlyCreatedDBObject(dimension, true);
            }
        }

        var geometry = BuiltInDeepGrooveBearings.Geometry(bearing);
        foreach (var circle in geometry.Circles)
            Add(new Circle(new Point3d(circle.Center.X, circle.Center.Y, 0),
                Vector3d.ZAxis, circle.Radius), outline);
        foreach (var segment in geometry.Lines)
            Add(new Line(new Point3d(segment.Start.X, segment.Start.Y, 0),
                    new Point3d(segment.End.X, segment.End.Y, 0)),
                segment.Thin ? centerLayer : outline);
        // CenterLines may be null, which is treated as no centre lines.
        foreach (var segment in geometry.CenterLines ?? [])
            Add(new Line(new Point3d(segment.Start.X, segment.Start.Y, 0),
                    new Point3d(segment.End.X, segment.End.Y, 0)), center);

        // The section is centred on the origin with the width along X. For example, width 15, OD
        // 47 and bore 20 give centerX 7.5, outerRadius 23.5 and boreRadius 10, so the bore
        // dimension spans y −10…10 at x −7.5, with its line at x −15.5.
        var centerX = bearing.Width / 2;
        var outerRadius = bearing.OutsideDiameter / 2;
        var boreRadius = bearing.BoreDiameter / 2;
        var distance = 8.0;
        // %%c is the AutoCAD diameter control code. The format "0.##" prints at most two decimals
        // and drops trailing zeros, so 47 becomes "%%c47".
        AddDimension(Math.PI / 2, new(-centerX, -boreRadius), new(-centerX, boreRadius),
            new(-centerX - distance, 0), $"%%c{bearing.BoreDiameter:0.##}");
        AddDimension(Math.PI / 2, new(centerX, -outerRadius), new(centerX, outerRadius),
            new(centerX + distance, 0), $"%%c{bearing.OutsideDiameter:0.##}");
        // The width dimension runs along the top outer edge, with its line placed 8 units above y
        // = outerRadius.
        AddDimension(0, new(-centerX, outerRadius),
            new(centerX, outerRadius), new(0, outerRadius + distance),
            $"{bearing.Width:0.##}");
    }

    private static Point3d P(CadPoint point) => new(point.X, point.Y, 0);
}

public static class DimensionExecutor
{
    /// <summary>
    /// These names are read by reflection in EnsureStyle, so each one must match a public
    /// DimStyleTableRecord property set in Profile. Any property left off this list is not checked
    /// for conflicts.
    /// </summary>
    private static readonly string[] ProfileProperties = new[]
    {
        "Dimtxt", "Dimasz", "Dimexo", "Dimexe", "Dimdli", "Dimgap",
        "Dimscale", "Dimlfac", "Dimtad", "Dimtih", "Dimtoh", "Dimlunit",
        "Dimdec", "Dimdsep", "Dimzin", "Dimaunit", "Dimadec", "Dimcen", "Dimalt",
        "Dimrnd", "Dimpost", "Dimsah", "Dimblk", "Dimblk1", "Dimblk2",
        "Dimtxsty", "Dimclrd", "Dimclre", "Dimclrt", "Dimtol", "Dimlim",
        "Dimsd1", "Dimsd2", "Dimse1", "Dimse2", "DimfxlenOn",
        "Dimlwd", "Dimlwe", "Dimtsz", "Dimsoxd", "Dimjust", "Dimtmove", "Dimatfit",
        "Dimtfill"
    };

    public const string StyleName = "GB-标注";

    /// <summary>
    /// Colour index 256 with the ByLayer method means the colour follows the entity's layer.
    /// </summary>
    private static Autodesk.AutoCAD.Colors.Color ByLayer() =>
        Autodesk.AutoCAD.Colors.Color.FromColorIndex(
            Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);

    /// <summary>
    /// Returns a new record that is not in the database; the caller either adds it or disposes it.
    /// </summary>
    private static DimStyleTableRecord Profile(
        ObjectId textStyle,
        Autodesk.AutoCAD.Colors.Color textColor)
    {
        return new DimStyleTableRecord
        {
            Dimtxt = 3.5, Dimasz = 3.5, Dimexo = 1,
            Dimexe = 2, Dimdli = 7, Dimgap = 0.875,
            Dimscale = 1, Dimlfac = 1, Dimtad = 1,
            Dimtih = false, Dimtoh = false, Dimlunit = 2,
            Dimdec = 2, Dimdsep = '.', Dimzin = 8,
            Dimaunit = 0, Dimadec = 0,
            Dimcen = 0, Dimalt = false, Dimrnd = 0, Dimpost = "",
            Dimsah = false,
            Dimblk = ObjectId.Null, Dimblk1 = ObjectId.Null,
            Dimblk2 = ObjectId.Null, Dimtxsty = textStyle,
            Dimclrd = ByLayer(), Dimclre = ByLayer(), Dimclrt = textColor,
            Dimtol = false, Dimlim = false, Dimsd1 = false, Dimsd2 = false,
            Dimse1 = false, Dimse2 = false, DimfxlenOn = false,
            Dimlwd = LineWeight.ByLayer, Dimlwe = LineWeight.ByLayer,
            Dimtsz = 0, Dimsoxd = false, Dimjust = 0, Dimtmove = 0,
            Dimatfit = 3, Dimtfill = 0
        };
    }

    /// <summary>
    /// Returns the id of the linear style or, when angular is true, the "$2" angular child style.
    /// It throws when the drawing precondition fails, when a required layer is missing, or when an
    /// existing style differs from the profile.
    /// </summary>
    public static ObjectId EnsureStyle(Database database, Transaction transaction, bool angular = false)
    {
        CadDrawingPreconditions.RequireWritableMillimeters(database, transaction);
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (!layers.Has("6文字层") || !layers.Has("7标注层"))
            throw new CadOperationException("layer_missing", "请先初始化 GB 图层或 GB 标注样式。");
        // Text styles are ensured first so that the GB-数字 lookup below finds a record.
        ExtendedDrawingExecutor.EnsureTextStyles(database, transaction);
        var textStyles = (TextStyleTable)transaction.GetObject(
            database.TextStyleTableId, OpenMode.ForRead);
        var dimensionLayer = (LayerTableRecord)transaction.GetObject(layers["6文字层"], OpenMode.ForRead);
        // The text colour is copied from the 6文字层 layer.
        using var desired = Profile(textStyles["GB-数字"], dimensionLayer.Color);
        var name = angular ? StyleName + "$2" : StyleName;
        // Angular dimensions keep their text horizontal both inside and outside the extension
        // lines.
        if (angular) { desired.Dimtih = true; desired.Dimtoh = true; }
        var table = (DimStyleTable)transaction.GetObject(database.DimStyleTableId, OpenMode.ForRead);
        if (table.Has(name))
        {
            var existing = (DimStyleTableRecord)transaction.GetObject(table[name], OpenMode.ForRead);
            foreach (var property in ProfileProperties)
            {
                var info = typeof(DimStyleTableRecord).GetProperty(property)!;
                var left = info.GetValue(existing);
                var right = info.GetValue(desired);
                // Doubles count as equal within 1e-9, which tolerates rounding in stored values;
                // all other types, including colours and ObjectIds, are compared with Equals.
                var equal = left is double l && right is double r
                    ? Math.Abs(l - r) < 1e-9 : Equals(left, right);
                if (!equal) throw new CadOperationException(
                    "dimension_style_conflict", $"已有 {name} 的 {property} 与 GB 配置冲突，未覆盖。");
            }
            return existing.ObjectId;
        }

        desired.Name = name;
        // The table is opened for write only when a new record is actually added.
        table.UpgradeOpen();
        var id = table.Add(desired);
        transaction.AddNewlyCreatedDBObject(desired, true);
        return id;
    }

    public static ToolExecutionResult Setup(Database database, Transaction transaction)
    {
        // Layers are applied first because EnsureStyle throws when 6文字层 or 7标注层 is missing.
        var created = GbLayerExecutor.Apply(database, transaction);
        EnsureStyle(database, transaction);
        EnsureStyle(database, transaction, true);
        return ToolExecutionResult.Completed(
            $"GB 标注样式已就绪；新建 {created} 个图层，保留匹配样式。测量比例恒为1。");
    }

    public static ObjectId Linear(
        Database database,
        Transaction transaction,
        LinearDimensionArguments arguments,
        string text = "",
        CadPoint? textAt = null)
    {
        // Validation runs before any style or entity is created, so invalid arguments leave the
        // database untouched.
        var validation = DimensionTools.Validate(arguments);
        if (!validation.Valid)
            throw new CadOperationException(validation.ErrorCode!, validation.Message);
        var style = EnsureStyle(database, transaction);
        var placement = DimensionTools.Placement(arguments);
        Point3d P(CadPoint value) => new(value.X, value.Y, 0);
        using Autodesk.AutoCAD.DatabaseServices.Dimension dimension = arguments.Mode == "aligned"
            ? new AlignedDimension(P(arguments.Start), P(arguments.End), P(placement), "", style)
            : new RotatedDimension(
                arguments.Mode == "horizontal" ? 0 : Math.PI / 2,
                P(arguments.Start), P(arguments.End), P(placement), "", style);
        // An explicit text position switches off default text placement, and Append later reads
        // that flag to restore the position.
        if (textAt != null)
        {
            dimension.TextPosition = P(textAt.Value);
            dimension.UsingDefaultTextPosition = false;
        }
        return Append(database, transaction, dimension, style,
            arguments.Scale, arguments.TextHeight, text);
    }


    internal static ObjectId Append(
        Database database,
        Transaction transaction,
        Autodesk.AutoCAD.DatabaseServices.Dimension dimension,
        ObjectId style,
        double scale,
        double textHeight,
        string text = "")
    {
        // The flag and position are captured before the style and overrides are applied. They are
        // reapplied after those changes and before the final recompute, so that a user-chosen text
        // position is kept.
        var custom = !dimension.UsingDefaultTextPosition;
        var position = dimension.TextPosition;
        var id = BasicGeometryExecutor.Append(database, transaction, dimension, "7标注层", "dim");
        // This is an alias of the same object, not a copy.
        var dimensionProperties = dimension;
        dimensionProperties.Normal = Vector3d.ZAxis;
        dimensionProperties.DimensionStyle = style;
        dimensionProperties.Color = ByLayer();
        dimensionProperties.Dimscale = scale;
        // Dimscale scales only the dimension's graphics. Dimlfac is pinned to 1 so measured values
        // are never scaled.
        dimensionProperties.Dimlfac = 1;
        dimensionProperties.Dimtxt = textHeight;
        dimensionProperties.Dimasz = textHeight;
        dimensionProperties.DimensionText = text;
        dimensionProperties.Dimtfill = 1;
        dimensionProperties.RecomputeDimensionBlock(true);
        // When DimensionPresentation reports a round dimension, its text is forced horizontal with
        // rotation 0 and Dimtmove 0. A second recompute is then needed because these changes come
        // after the first recompute.
        if (DimensionPresentation.IsRound(dimension))
        {
            dimensionProperties.Dimtih = true;
            dimensionProperties.Dimtoh = true;
            dimensionProperties.Dimtmove = 0;
            dimensionProperties.TextRotation = 0;
        }
        if (custom)
        {
            dimensionProperties.TextPosition = position;
            dimensionProperties.UsingDefaultTextPosition = false;
        }
        dimensionProperties.RecomputeDimensionBlock(true);
        return id;
    }
}
