/*
 * Stand-in for the AutoCAD managed API, namespace Autodesk.AutoCAD.PlottingServices: a plain
 * version written for this project because the CAD host cannot be had here; it is not Autodesk code.
 * The plot factory, plot info and its validator, and a publish engine that writes a plain PDF file:
 * one page per BeginPage, each page as large as the media of its plot settings, "(W_x_H_MM)" in the
 * canonical media name, turned for 90 and 270 degree rotations. The drawing itself is not rendered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState
    {
        NotPlotting = 0,
        ForegroundPlotting = 1,
    }

    public enum MatchingPolicy
    {
        MatchEnabled = 1,
    }

    public static class PlotFactory
    {
        internal static int Running;

        public static ProcessPlotState ProcessPlotState =>
            Running > 0 ? ProcessPlotState.ForegroundPlotting : ProcessPlotState.NotPlotting;

        public static PlotEngine CreatePublishEngine() => new();
    }

    public sealed class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
    }

    public sealed class PlotPageInfo : DisposableWrapper { }

    public sealed class PlotProgressDialog : DisposableWrapper { }

    public sealed class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }

        /// <summary>Throws InvalidInput when no layout is named or the page size cannot be told from the media.</summary>
        public void Validate(PlotInfo info)
        {
            if (info.Layout.IsNull) throw new Runtime.Exception(ErrorStatus.InvalidInput, "没有布局");
            PlotEngine.PageSize(info);
        }
    }

    public sealed class PlotEngine : DisposableWrapper
    {
        private static readonly Regex Media = new(@"\((\d+(?:\.\d+)?)_x_(\d+(?:\.\d+)?)_MM\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private readonly List<(double Width, double Height)> _pages = new();
        private string _fileName;
        private bool _plotting;

        internal PlotEngine() { }

        /// <summary>Page width and height in millimetres from the override settings' canonical media name.</summary>
        internal static (double Width, double Height) PageSize(PlotInfo info)
        {
            var settings = info.OverrideSettings ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "没有打印设置");
            var match = Media.Match(settings.CanonicalMediaName ?? "");
            if (!match.Success) throw new Runtime.Exception(ErrorStatus.InvalidInput, "无法识别纸张 " + settings.CanonicalMediaName);
            var width = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var height = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            return settings.PlotRotation is PlotRotation.Degrees090 or PlotRotation.Degrees270 ? (height, width) : (width, height);
        }

        public void BeginPlot(PlotProgressDialog plotProgressDialog, object parameters)
        {
            if (_plotting) throw new Runtime.Exception(ErrorStatus.InvalidContext);
            _plotting = true;
            PlotFactory.Running++;
        }

        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            _fileName = plotToFile ? fileName : null;
            _pages.Clear();
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters) => _pages.Add(PageSize(plotInfo));

        public void BeginGenerateGraphics(object parameters) { }

        public void EndGenerateGraphics(object parameters) { }

        public void EndPage(object parameters) { }

        /// <summary>Writes the PDF: catalog, page tree, one empty page per plotted sheet, cross-reference table.</summary>
        public void EndDocument(object parameters)
        {
            if (_fileName is null) return;
            var text = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            void Add(string body)
            {
                offsets.Add(Encoding.Latin1.GetByteCount(text.ToString()));
                text.Append(CultureInfo.InvariantCulture, $"{offsets.Count} 0 obj\n{body}\nendobj\n");
            }
            var kids = new StringBuilder();
            for (var i = 0; i < _pages.Count; i++) kids.Append(CultureInfo.InvariantCulture, $"{i + 3} 0 R ");
            Add("<< /Type /Catalog /Pages 2 0 R >>");
            Add($"<< /Type /Pages /Kids [{kids.ToString().TrimEnd()}] /Count {_pages.Count} >>");
            foreach (var (width, height) in _pages)
                Add(string.Create(CultureInfo.InvariantCulture,
                    $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width * 72 / 25.4:0.###} {height * 72 / 25.4:0.###}] /Resources << >> >>"));
            var xref = Encoding.Latin1.GetByteCount(text.ToString());
            text.Append(CultureInfo.InvariantCulture, $"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets) text.Append(CultureInfo.InvariantCulture, $"{offset:D10} 00000 n \n");
            text.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllBytes(_fileName, Encoding.Latin1.GetBytes(text.ToString()));
            _fileName = null;
        }

        public void EndPlot(object parameters)
        {
            if (!_plotting) return;
            _plotting = false;
            PlotFactory.Running--;
        }

        protected override void DeleteUnmanagedObject() => EndPlot(null);
    }
}
