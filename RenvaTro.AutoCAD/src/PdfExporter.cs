/*
 * Exports the drawing's sheet frames from model space into one multi-page PDF beside the saved
 * drawing, using the DWG To PDF device. It refuses early when the drawing is unsaved, when paper
 * space is current, when a plot is running or when the folder is missing. It then forces
 * BACKGROUNDPLOT to 0 and restores the earlier value in finally. Inside a locked document and a
 * transaction, it orders the frames (or only the selected ones), builds one validated PlotSettings
 * and PlotInfo per page, and drives the publish engine through one document with a page per frame.
 * The written file is read back and checked against the expected sheet sizes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class PdfExporter
{
    private const string Device = "DWG To PDF.pc3";
    private const string StyleSheet = "monochrome.ctb";

    internal static ToolExecutionResult Export(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        var database = doc.Database;

        if (!doc.IsNamedDrawing)
        {
            return ToolExecutionResult.Failed("pdf_unsaved", "图纸还没有保存，请先保存 DWG 再导出 PDF。");
        }

        if (!database.TileMode)
        {
            return ToolExecutionResult.Failed("pdf_layout", "当前不在模型空间，未导出。请切回模型空间再试。");
        }

        if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
        {
            return ToolExecutionResult.Failed("pdf_busy", "CAD 正在打印，请稍后再试。");
        }

        var directory = Path.GetDirectoryName(doc.Name);

        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return ToolExecutionResult.Failed("pdf_unsaved", "找不到图纸所在文件夹，未导出。");
        }

        // CAD's background plot preference must be off.
        var backgroundPlot = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BACKGROUNDPLOT");
        // These locals are shared with the catch and finally blocks: step names the stage shown in
        // a failure message, inPage and opened record which engine phases still need closing, and
        // every PlotSettings in settings is disposed in finally.
        string? pdfPath = null;
        var sheetSizes = new List<(double Width, double Height)>();
        string pageNote = "";
        var settings = new List<PlotSettings>();
        PlotEngine? engine = null;
        string step = "准备";
        var inPage = false;
        var opened = false;

        try
        {
            // Foreground plotting makes the engine calls finish writing the file before the
            // existence and content checks after the try block read it.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", 0);
            using (doc.LockDocument())
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var frames = SheetFrames.WithIds(database, transaction);

                if (frames.Count == 0)
                {
                    return ToolExecutionResult.Failed("pdf_no_frame", "图中没有产品图框，未导出。");
                }

                IEnumerable<(FrameOptions Frame, ObjectId Id)> pages = frames.ToList();

                // When only some frames are selected, export only those instead of every frame.
                var selection = doc.Editor.SelectImplied();

                // When nothing is preselected, or no picked object is a frame, pages keeps every
                // frame.
                if (selection.Status == PromptStatus.OK)
                {
                    var picked = selection.Value.GetObjectIds().ToHashSet();
                    var chosen = frames.Where(item => picked.Contains(item.Item2)).ToList();

                    if (chosen.Count > 0)
                    {
                        pages = chosen;
                    }
                }

                // Pages are ordered by each frame's outer box, keyed on its left and top edges.
                var ordered = PdfFacts.PageOrder(pages, item =>
                {
                    var outer = Outer(item.Frame);
                    return (outer.Left, outer.Top);
                });

                // Pick a free output name next to the drawing and make sure the folder is writable.
                var source = Path.GetFileNameWithoutExtension(doc.Name);
                // NextName is given a predicate telling whether a candidate name already exists in
                // the drawing's folder.
                pdfPath = Path.Combine(directory, PdfFacts.NextName(source, name => File.Exists(Path.Combine(directory, name))));
                try
                {
                    // Writing and deleting an empty file probes write access; only IO and access
                    // errors are caught here, so anything else goes to the outer catch.
                    File.WriteAllBytes(pdfPath, Array.Empty<byte>());
                    File.Delete(pdfPath);
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    return ToolExecutionResult.Failed("pdf_write", "无法在图纸所在文件夹写入文件，未导出。");
                }

                var model = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
                var layout = (Layout)transaction.GetObject(model.LayoutId, OpenMode.ForRead);

                // Use AutoCAD's own PDF plotter; each page gets its own override settings on the model layout.
                var validator = PlotSettingsValidator.Current;

                var infos = new List<PlotInfo>();

                foreach (var (frame, _) in ordered)
                {
                    var outer = Outer(frame);
                    var landscape = frame.Orientation == "landscape";
                    var media = FrameTools.Papers.First(p => p.Id == frame.Paper);
                    // The paper's long side becomes the width in landscape and the height
                    // otherwise; e.g. long 400, short 300 gives 400×300 landscape, 300×400
                    // portrait.
                    var width = landscape ? media.LongSide : media.ShortSide;
                    var height = landscape ? media.ShortSide : media.LongSide;
                    // sheetSizes follows page order and is compared with the PDF's pages after
                    // plotting.
                    sheetSizes.Add((width, height));
                    var setting = new PlotSettings(layout.ModelType);
                    settings.Add(setting);
                    // Each page starts from the model layout's settings and then only overrides
                    // the device, media, window, scale, centering and style.
                    setting.CopyFrom(layout);
                    step = "选择 PDF 打印机";

                    try
                    {
                        // If setting the device without a media name throws a CAD exception, the
                        // call is retried with a named media.
                        validator.SetPlotConfigurationName(setting, Device, null);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        validator.SetPlotConfigurationName(setting, Device, "ISO_A4_(210.00_x_297.00_MM)");
                    }

                    step = "读取打印机列表";
                    validator.RefreshLists(setting);

                    if (!validator.GetPlotDeviceList().Cast<string>().Any(device =>
                            string.Equals(device, Device, StringComparison.OrdinalIgnoreCase)))
                    {
                        return ToolExecutionResult.Failed("pdf_device", "CAD 里没有打印机 DWG To PDF.pc3，未导出。");
                    }

                    // Full-bleed media of the exact paper size keeps the picture edge to edge; without it, nothing is exported.
                    step = "查找纸张";
                    // A media name must contain both the full_bleed marker and the size formatted
                    // to two decimals; e.g. 400×300 must contain "(400.00_x_300.00_MM)".
                    var mediaName = validator.GetCanonicalMediaNameList(setting).Cast<string>().FirstOrDefault(m =>
                        m.Contains("full_bleed", StringComparison.OrdinalIgnoreCase)
                        && m.Contains($"({width:0.00}_x_{height:0.00}_MM)", StringComparison.OrdinalIgnoreCase));

                    if (mediaName is null)
                    {
                        return ToolExecutionResult.Failed("pdf_media", $"PDF 打印机没有 {width:0.#}×{height:0.#} mm 的全出血纸张，未导出。");
                    }

                    if (!validator.GetPlotStyleSheetList().Cast<string>().Any(s =>
                            string.Equals(s, StyleSheet, StringComparison.OrdinalIgnoreCase)))
                    {
                        return ToolExecutionResult.Failed("pdf_style", "CAD 里没有打印样式 monochrome.ctb，未导出。");
                    }

                    step = "设置纸张 " + mediaName;
                    validator.SetCanonicalMediaName(setting, mediaName);
                    step = "设置纸张单位";
                    validator.SetPlotPaperUnits(setting, PlotPaperUnit.Millimeters);
                    step = "设置方向";
                    validator.SetPlotRotation(setting, PlotRotation.Degrees000);
                    step = $"设置窗口 {outer.Left:0.#},{outer.Bottom:0.#} - {outer.Right:0.#},{outer.Top:0.#}";
                    // The window is the frame's outer box in drawing units, as computed by Outer.
                    validator.SetPlotWindowArea(setting, new Extents2d(outer.Left, outer.Bottom, outer.Right, outer.Top));
                    step = "设置范围类型";
                    validator.SetPlotType(setting, PlotType.Window);
                    step = "设置比例 " + DrawingScale.Text(frame.Scale);
                    validator.SetUseStandardScale(setting, false);
                    // One paper millimetre per frame.Scale drawing units; e.g. a frame 400 wide at
                    // Scale 2 spans 800 units and plots back to 400 mm, filling the full-bleed
                    // sheet.
                    validator.SetCustomPrintScale(setting, new CustomScale(1.0, frame.Scale));
                    step = "设置居中";
                    validator.SetPlotCentered(setting, true);
                    step = "设置打印样式";
                    validator.SetCurrentStyleSheet(setting, StyleSheet);
                    step = "校验打印信息";
                    var info = new PlotInfo { Layout = layout.ObjectId, OverrideSettings = setting };
                    // Validation throws when the settings cannot be matched; the catch then
                    // reports the current step.
                    new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(info);
                    infos.Add(info);
                }

                pageNote = ordered.Count == 1
                    ? ordered[0].Frame.Paper + (ordered[0].Frame.Orientation == "landscape" ? "横向" : "纵向") + "，1 页"
                    : $"{ordered.Count} 页";

                // One document, then one page per sheet.
                step = "开始打印";
                engine = PlotFactory.CreatePublishEngine();
                // Each flag is set right after its Begin call, so the catch closes only the phases
                // that actually opened.
                engine.BeginPlot(null, null);
                opened = true;
                // The document is opened with the first page's info, one copy, plotting to the
                // file at pdfPath.
                engine.BeginDocument(infos[0], doc.Name, null, 1, true, pdfPath);
                inPage = true;

                for (var pageIndex = 0; pageIndex < infos.Count; pageIndex++)
                {
                    step = $"生成第 {pageIndex + 1} 页";
                    using var pageInfo = new PlotPageInfo();
                    // The last page is flagged so the engine knows no further page follows.
                    engine.BeginPage(pageInfo, infos[pageIndex], pageIndex == infos.Count - 1, null);
                    engine.BeginGenerateGraphics(null);
                    engine.EndGenerateGraphics(null);
                    engine.EndPage(null);
                }

                step = "结束打印";
                engine.EndDocument(null);
                inPage = false;
                engine.EndPlot(null);
                opened = false;
                // Commit happens only after the whole plot has ended; every early return leaves
                // the using blocks without committing.
                transaction.Commit();
            }
        }
        catch (Exception error)
        {
            try
            {
                // Closing is best-effort and its own errors are swallowed, so the reported message
                // describes the first failure.
                if (inPage) engine?.EndDocument(null);
            }
            catch (Exception) { }

            try
            {
                if (opened) engine?.EndPlot(null);
            }
            catch (Exception) { }

            inPage = opened = false;
            var status = error is Autodesk.AutoCAD.Runtime.Exception cad ? $"，CAD 错误码 {cad.ErrorStatus}" : "";
            // The message is cut to its first 100 characters to keep the failure text short.
            var message = error.Message.Length > 100 ? error.Message[..100] : error.Message;
            return ToolExecutionResult.Failed("pdf_failed", $"导出 PDF 未完成（步骤：{step}；{error.GetType().Name}{status}：{message}），图纸没有被改动。");
        }
        finally
        {
            // finally also runs on the early returns inside the try, so the engine, the settings
            // and BACKGROUNDPLOT are handled on every path.
            try { engine?.Dispose(); } catch (Exception) { }
            foreach (var setting in settings) setting.Dispose();

            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", backgroundPlot);
            }
            catch (Exception) { }
        }

        // A missing or zero-length file counts as no output even when the engine raised no error.
        if (pdfPath is null || !File.Exists(pdfPath) || new FileInfo(pdfPath).Length == 0)
        {
            return ToolExecutionResult.Failed("pdf_missing", "没有生成 PDF 文件，请检查 CAD 的打印设置。");
        }

        var verified = PdfFacts.Check(PdfFacts.Read(File.ReadAllBytes(pdfPath)), sheetSizes);
        // Long paths keep only their last 150 characters after an ellipsis.
        var shown = pdfPath.Length <= 150 ? pdfPath : "…" + pdfPath[^150..];
        return verified.Passed
            ? ToolExecutionResult.Completed($"已导出 PDF（{pageNote}，已核验）：{shown}")
            : ToolExecutionResult.Failed("pdf_unverified", $"导出未通过核验：{verified.Message}文件：{shown}");
    }

    /// <summary>
    /// The outer box is the origin plus the frame layout's size times the scale; e.g. origin
    /// (100,50), layout 400×300 and Scale 2 give (100,50)-(900,650).
    /// </summary>
    private static LayoutBox Outer(FrameOptions frame)
    {
        var layout = FrameTools.Layout(frame);
        return new LayoutBox(frame.Origin.X, frame.Origin.Y, frame.Origin.X + layout.Width * frame.Scale, frame.Origin.Y + layout.Height * frame.Scale);
    }
}
