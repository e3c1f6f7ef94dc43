/*
 * Sets up a drawing database to the GB drafting defaults and produces a metric template file from
 * which new drawings are opened. Apply runs inside a caller's transaction: it ensures layers,
 * text, dimension and multileader styles and sets scale-dependent header values. EnsureTemplate
 * regenerates RenvaTro-GB.dwt when it is missing or older than the add-in assembly, running
 * GbLayerExecutor.Apply and then Apply against a fresh database. RequestNewDrawing queues the
 * RENVATRO_NEW_GB command, and NewDrawing opens a document from the template and then sets DIMLAYER
 * and HPLAYER on it.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Contracts;

namespace RenvaTro.AutoCAD;

public static class GbEnvironment
{
    /// <summary>
    /// These names have to appear in GbLayerSetupTool.Layers, because EnsureForDrawing throws
    /// layer_missing for any absent layer it cannot find in that list.
    /// </summary>
    public const string OutlineLayer = "1轮廓实线层";
    public const string DimensionLayer = "7标注层";
    public const string HatchLayer = "5剖面线层";
    public const string LeaderStyleName = "GB-引线";
    public const string TemplateName = "RenvaTro-GB.dwt";
    /// <summary>
    /// The same string serves as the CommandMethod name and as the text that RequestNewDrawing
    /// queues, so the two always agree.
    /// </summary>
    private const string NewCommand = "RENVATRO_NEW_GB";

    /// <summary>
    /// Text styles are ensured before EnsureLeaderStyle runs, because that method looks up the
    /// "GB-汉字" text style by indexing, and indexing throws if the style is absent.
    /// </summary>
    internal static void Apply(Database db, Transaction tx, double scale)
    {
        GbLayerExecutor.EnsureForDrawing(db, tx, OutlineLayer);
        GbLayerExecutor.EnsureForDrawing(db, tx, HatchLayer);
        db.Textstyle = ExtendedDrawingExecutor.EnsureTextStyles(db, tx);
        var dimensionStyle = DimensionExecutor.EnsureStyle(db, tx, false);
        // The style from the true call is created or ensured but not made current; only the
        // false-flag style becomes db.Dimstyle.
        DimensionExecutor.EnsureStyle(db, tx, true);
        db.Dimstyle = dimensionStyle;
        // SetDimstyleData copies the style's values into the database's current dimension
        // variables, so new dimensions match the style without overrides.
        db.SetDimstyleData((DimStyleTableRecord)tx.GetObject(dimensionStyle, OpenMode.ForRead));
        db.MLeaderstyle = EnsureLeaderStyle(db, tx, scale);
        // With scale 2, Dimscale becomes 2, Textsize 7.0 and Ltscale 0.6. The template is built
        // with scale 1, giving 3.5 and 0.3.
        db.Dimscale = scale;
        db.Dimlfac = 1.0;
        db.Textsize = 3.5 * scale;
        db.Ltscale = 0.3 * scale;
        db.LineWeightDisplay = false;
        var layers = (LayerTable)tx.GetObject(db.LayerTableId, OpenMode.ForRead);
        // A frozen layer cannot be made current, so in that case the current layer is left
        // unchanged.
        if (!((LayerTableRecord)tx.GetObject(layers[OutlineLayer], OpenMode.ForRead)).IsFrozen)
        {
            db.Clayer = layers[OutlineLayer];
        }
    }

    internal static void ApplyDocumentVariables(Database db)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // System variables act on the active document, so nothing is set unless db belongs to that
        // document.
        if (document is null || document.Database.UnmanagedObject != db.UnmanagedObject) return;
        Set("DIMLAYER", DimensionLayer);
        Set("HPLAYER", HatchLayer);
    }

    private static void Set(string name, string value)
    {
        try
        {
            // The variable is written only when its ordinal value differs. Any failure is
            // swallowed, which leaves the variable as it was.
            if (!string.Equals(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(name) as string,
                    value, StringComparison.Ordinal))
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable(name, value);
        }
        catch (Exception)
        {
            // The guaranteed document database properties are still set.
        }
    }

    /// <summary>
    /// An existing style keeps all of its settings except Scale, which is rewritten only when it
    /// differs by more than 1e-9. A new style takes its text and leader colours from the named
    /// layers, or ACI 7 when a layer is absent.
    /// </summary>
    private static ObjectId EnsureLeaderStyle(Database db, Transaction tx, double scale)
    {
        var dictionary = (DBDictionary)tx.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
        if (dictionary.Contains(LeaderStyleName))
        {
            var existing = (MLeaderStyle)tx.GetObject(dictionary.GetAt(LeaderStyleName), OpenMode.ForRead);
            if (Math.Abs(existing.Scale - scale) > 1e-9)
            {
                existing.UpgradeOpen();
                existing.Scale = scale;
            }
            return existing.ObjectId;
        }

        var styles = (TextStyleTable)tx.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        var layers = (LayerTable)tx.GetObject(db.LayerTableId, OpenMode.ForRead);
        Autodesk.AutoCAD.Colors.Color Of(string layer) => layers.Has(layer)
            ? ((LayerTableRecord)tx.GetObject(layers[layer], OpenMode.ForRead)).Color
            : Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
        var mleader = new MLeaderStyle
        {
            ContentType = ContentType.MTextContent,
            TextStyleId = styles["GB-汉字"],
            TextHeight = 3.5,
            TextColor = Of("6文字层"),
            LeaderLineColor = Of(DimensionLayer),
            LeaderLineWeight = LineWeight.LineWeight025,
            ArrowSymbolId = ObjectId.Null,
            ArrowSize = 3.5,
            EnableLanding = true,
            EnableDogleg = true,
            DoglegLength = 3.5,
            LandingGap = 1,
            Scale = scale
        };
        // The style is posted under its dictionary name, and the transaction must then take
        // ownership of the new object.
        var id = mleader.PostMLeaderStyleToDb(db, LeaderStyleName);
        tx.AddNewlyCreatedDBObject(mleader, true);
        return id;
    }

    internal static void Register()
    {
    }

    internal static void Unregister()
    {
    }

    /// <summary>
    /// Example: with no usable preference path, the result is
    /// %LOCALAPPDATA%\RenvaTro\Templates\RenvaTro-GB.dwt.
    /// </summary>
    internal static string TemplatePath()
    {
        string? directory = null;
        try
        {
            // Preferences is reached through dynamic, so a missing member or a non-string value
            // leaves directory null and falls through to the local fallback.
            directory = ((dynamic)Autodesk.AutoCAD.ApplicationServices.Application.Preferences).Files.TemplateDwgPath as string;
        }
        catch (Exception)
        {
            // The drawing-template path is only an optional support directory.
        }
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaTro", "Templates");
        return Path.Combine(directory, TemplateName);
    }

    internal static string EnsureTemplate()
    {
        var path = TemplatePath();
        var assembly = typeof(GbEnvironment).Assembly.Location;
        // The template is reused only while its write time is at least the assembly's, so a
        // rebuilt add-in forces regeneration.
        if (File.Exists(path) && File.GetLastWriteTimeUtc(path) >= File.GetLastWriteTimeUtc(assembly)) return path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var acad = Path.Combine(Path.GetDirectoryName(path)!, "acadiso.dwt");
        var hasSeed = File.Exists(acad);
        // If acadiso.dwt sits beside the template it is read as the seed. Otherwise the
        // Database(true, …) constructor builds a default drawing.
        using var template = new Database(!hasSeed, true);
        if (hasSeed)
        {
            template.ReadDwgFile(acad, FileOpenMode.OpenForReadAndAllShare, true, "");
            template.CloseInput(true);
        }
        // The template is made the working database while it is set up, and the previous one is
        // restored in finally even if setup throws.
        var oldDb = HostApplicationServices.WorkingDatabase;
        try
        {
            HostApplicationServices.WorkingDatabase = template;
            template.DisableUndoRecording(false);
            template.Measurement = MeasurementValue.Metric;
            template.Insunits = UnitsValue.Millimeters;
            using var tx = template.TransactionManager.StartTransaction();
            GbLayerExecutor.Apply(template, tx);
            Apply(template, tx, 1);
            tx.Commit();
        }
        finally
        {
            HostApplicationServices.WorkingDatabase = oldDb;
        }
        // Saving to a .tmp file first and then moving it over the target means an interrupted save
        // never replaces an existing template.
        var temp = path + ".tmp";
        template.SaveAs(temp, DwgVersion.Newest);
        File.Move(temp, path, true);
        return path;
    }

    internal static ToolExecutionResult RequestNewDrawing(Autodesk.AutoCAD.ApplicationServices.Document document)
    {
        // The command only runs after this method returns; the trailing space submits it. The
        // result reports that the request was queued, not that a drawing exists.
        document.SendStringToExecute(NewCommand + " ", true, false, false);
        return ToolExecutionResult.Completed("正在用国标模板新建图纸（RenvaTro-GB.dwt）……");
    }

    /// <summary>
    /// Session context lets the command add and switch documents. NoHistory keeps it out of command
    /// history.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.CommandMethod(NewCommand,
        Autodesk.AutoCAD.Runtime.CommandFlags.Session | Autodesk.AutoCAD.Runtime.CommandFlags.NoHistory)]
    public static void NewDrawing()
    {
        string path;
        // If template generation fails, a message is written to the active editor when there is
        // one, and no document is opened.
        try { path = EnsureTemplate(); }
        catch (Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                .WriteMessage($"\n国标模板生成失败：{ex.Message}\n");
            return;
        }
        var document = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Add(
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, path);
        // The new document is made active first so that ApplyDocumentVariables passes its
        // active-document check.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
        using (document.LockDocument())
            ApplyDocumentVariables(document.Database);
    }
}
