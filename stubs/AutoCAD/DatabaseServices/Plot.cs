/*
 * Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD managed API): a plain in-memory implementation
 * written for this project because the CAD host cannot be had here. Not Autodesk code. Plot settings,
 * layouts and the settings validator with the stand-in host's one PDF device ("DWG To PDF.pc3"), its
 * ISO full-bleed media (names carry the size in millimetres) and plot style tables.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotPaperUnit { Millimeters = 1 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotType { Extents = 1, Window = 4 }

    public readonly struct CustomScale
    {
        public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }
        public double Numerator { get; }
        public double Denominator { get; }
    }

    public class PlotSettings : DBObject
    {
        private bool _modelType;
        private string _device = "None", _media = "", _styleSheet = "";
        private PlotPaperUnit _units = PlotPaperUnit.Millimeters;
        private PlotRotation _rotation;
        private PlotType _plotType = PlotType.Extents;
        private Extents2d _window;
        private bool _useStandardScale = true, _centered;
        private CustomScale _scale = new CustomScale(1, 1);

        public PlotSettings(bool modelType) { _modelType = modelType; }
        public bool ModelType => _modelType;
        public string PlotConfigurationName => _device;
        public string CanonicalMediaName => _media;
        public PlotRotation PlotRotation => _rotation;
        public Extents2d PlotWindowArea => _window;

        public void CopyFrom(DBObject other)
        {
            if (other is not PlotSettings p) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            BeginWrite();
            _device = p._device; _media = p._media; _styleSheet = p._styleSheet; _units = p._units; _rotation = p._rotation;
            _plotType = p._plotType; _window = p._window; _useStandardScale = p._useStandardScale; _centered = p._centered; _scale = p._scale;
        }

        internal void Apply(Action<PlotSettings> change) { BeginWrite(); change(this); }
        internal void SetDevice(string device, string media) { _device = device; if (media is not null) _media = media; }
        internal void SetMedia(string media) => _media = media;
        internal void SetStyleSheet(string sheet) => _styleSheet = sheet;
        internal void SetUnits(PlotPaperUnit units) => _units = units;
        internal void SetRotation(PlotRotation rotation) => _rotation = rotation;
        internal void SetPlotType(PlotType type) => _plotType = type;
        internal void SetWindow(Extents2d window) => _window = window;
        internal void SetStandardScale(bool standard) => _useStandardScale = standard;
        internal void SetCentered(bool centered) => _centered = centered;
        internal void SetScale(CustomScale scale) => _scale = scale;
    }

    public sealed class Layout : PlotSettings
    {
        private string _layoutName = "";
        private ObjectId _block;
        public Layout(bool modelType) : base(modelType) { }
        public string LayoutName { get => _layoutName; set => Set(ref _layoutName, value); }
        public ObjectId BlockTableRecordId { get => _block; set => Set(ref _block, value); }
    }

    public sealed class PlotSettingsValidator
    {
        public const string PdfDevice = "DWG To PDF.pc3";
        private static readonly string[] Devices = { "None", PdfDevice };
        private static readonly string[] StyleSheets = { "acad.ctb", "monochrome.ctb", "Grayscale.ctb", "Screening 50%.ctb", "acad.stb", "monochrome.stb" };
        private static readonly (string Name, double Short, double Long)[] Sizes =
        {
            ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594), ("A3", 297, 420), ("A4", 210, 297),
            ("A0_x_2", 1189, 1682), ("A0_x_3", 1189, 2523), ("A1_x_3", 841, 1783), ("A1_x_4", 841, 2378),
            ("A2_x_3", 594, 1261), ("A2_x_4", 594, 1682), ("A2_x_5", 594, 2102), ("A3_x_3", 420, 891),
            ("A3_x_4", 420, 1189), ("A3_x_5", 420, 1486), ("A4_x_3", 297, 630), ("A4_x_4", 297, 841), ("A4_x_5", 297, 1051),
        };

        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        private static IEnumerable<string> MediaNames()
        {
            string Mm(double w, double h) => string.Format(CultureInfo.InvariantCulture, "({0:0.00}_x_{1:0.00}_MM)", w, h);
            foreach (var (name, s, l) in Sizes)
            {
                yield return $"ISO_full_bleed_{name}_{Mm(l, s)}";
                yield return $"ISO_full_bleed_{name}_{Mm(s, l)}";
                yield return $"ISO_expand_{name}_{Mm(l, s)}";
                yield return $"ISO_{name}_{Mm(l, s)}";
                yield return $"ISO_{name}_{Mm(s, l)}";
            }
        }

        private static StringCollection Of(IEnumerable<string> items) { var c = new StringCollection(); c.AddRange(items.ToArray()); return c; }

        /// <summary>
        /// The device list here is fixed to "None" and the PDF device, whereas AutoCAD lists the
        /// plot devices configured on the machine.
        /// </summary>
        public StringCollection GetPlotDeviceList() => Of(Devices);
        /// <summary>
        /// The style sheets are a fixed set of six names here, whereas AutoCAD lists the plot style
        /// files found in its plot styles folder.
        /// </summary>
        public StringCollection GetPlotStyleSheetList() => Of(StyleSheets);
        /// <summary>
        /// The media names come from the built-in ISO table for the PDF device, and
        /// "none_user_media" for any other device, rather than from the device's configuration as
        /// in AutoCAD.
        /// </summary>
        public StringCollection GetCanonicalMediaNameList(PlotSettings settings) =>
            Of(settings.PlotConfigurationName.Equals(PdfDevice, StringComparison.OrdinalIgnoreCase) ? MediaNames() : new[] { "none_user_media" });
        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, where it reloads the device and media lists;
        /// here those lists are fixed and need no refresh.
        /// </summary>
        public void RefreshLists(PlotSettings settings) { }

        public void SetPlotConfigurationName(PlotSettings settings, string plotDeviceName, string mediaName)
        {
            if (!Devices.Contains(plotDeviceName, StringComparer.OrdinalIgnoreCase)) throw new Runtime.Exception(ErrorStatus.InvalidInput, plotDeviceName);
            if (mediaName is not null && !MediaNames().Contains(mediaName)) throw new Runtime.Exception(ErrorStatus.InvalidInput, mediaName);
            settings.Apply(s => s.SetDevice(plotDeviceName, mediaName ?? (MediaNames().Contains(s.CanonicalMediaName) ? s.CanonicalMediaName : "ISO_full_bleed_A4_(210.00_x_297.00_MM)")));
        }

        public void SetCanonicalMediaName(PlotSettings settings, string mediaName)
        {
            if (!GetCanonicalMediaNameList(settings).Contains(mediaName)) throw new Runtime.Exception(ErrorStatus.InvalidInput, mediaName);
            settings.Apply(s => s.SetMedia(mediaName));
        }

        public void SetCurrentStyleSheet(PlotSettings settings, string styleSheetName)
        {
            if (!StyleSheets.Contains(styleSheetName, StringComparer.OrdinalIgnoreCase)) throw new Runtime.Exception(ErrorStatus.InvalidInput, styleSheetName);
            settings.Apply(s => s.SetStyleSheet(styleSheetName));
        }

        public void SetPlotPaperUnits(PlotSettings settings, PlotPaperUnit units) => settings.Apply(s => s.SetUnits(units));
        public void SetPlotRotation(PlotSettings settings, PlotRotation rotation) => settings.Apply(s => s.SetRotation(rotation));
        public void SetPlotWindowArea(PlotSettings settings, Extents2d window) => settings.Apply(s => s.SetWindow(window));
        public void SetPlotType(PlotSettings settings, PlotType plotType)
        {
            if (plotType == PlotType.Window && settings.PlotWindowArea.MaxPoint == settings.PlotWindowArea.MinPoint)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "No plot window set.");
            settings.Apply(s => s.SetPlotType(plotType));
        }
        public void SetUseStandardScale(PlotSettings settings, bool useStandard) => settings.Apply(s => s.SetStandardScale(useStandard));
        public void SetCustomPrintScale(PlotSettings settings, CustomScale scale)
        {
            if (scale.Numerator <= 0 || scale.Denominator <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            settings.Apply(s => s.SetScale(scale));
        }
        public void SetPlotCentered(PlotSettings settings, bool centered) => settings.Apply(s => s.SetCentered(centered));
    }
}
