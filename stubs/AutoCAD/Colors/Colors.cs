/*
 * Stand-in for Autodesk.AutoCAD.Colors (AutoCAD managed API): a plain implementation written for this project
 * because the CAD host cannot be had here. Not Autodesk code. Indexed (ACI) and by-layer/by-block colours and
 * transparency.
 */
using System;

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// Colours are stored as a method plus an ACI index, and FromColorIndex turns by-layer and
    /// by-block into indexes 256 and 0. Transparency is stored as a method plus an alpha byte,
    /// which is 255 unless the ByAlpha constructor sets it.
    /// </summary>
    public enum ColorMethod : byte { ByBlock = 193, ByLayer = 192, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, None = 200 }

    public sealed class Color : IEquatable<Color>
    {
        private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        public ColorMethod ColorMethod { get; }
        /// <summary>ACI 1..255; 256 for by-layer, 0 for by-block.</summary>
        public short ColorIndex { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;

        public static Color FromColorIndex(ColorMethod method, short index) => method switch
        {
            ColorMethod.ByLayer => new Color(ColorMethod.ByLayer, 256),
            ColorMethod.ByBlock => new Color(ColorMethod.ByBlock, 0),
            _ when index == 256 => new Color(ColorMethod.ByLayer, 256),
            _ when index == 0 => new Color(ColorMethod.ByBlock, 0),
            _ => new Color(method, index),
        };

        public bool Equals(Color other) => other is not null && other.ColorMethod == ColorMethod && other.ColorIndex == ColorIndex;
        public override bool Equals(object obj) => Equals(obj as Color);
        public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex);
        public override string ToString() => IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : ColorIndex.ToString();
    }

    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2, ErrorValue = 3 }

    public readonly struct Transparency : IEquatable<Transparency>
    {
        public Transparency(TransparencyMethod method) { TransparencyMethod = method; Alpha = 255; }
        public Transparency(byte alpha) { TransparencyMethod = TransparencyMethod.ByAlpha; Alpha = alpha; }
        public TransparencyMethod TransparencyMethod { get; }
        public byte Alpha { get; }
        public bool IsByLayer => TransparencyMethod == TransparencyMethod.ByLayer;
        public bool Equals(Transparency o) => o.TransparencyMethod == TransparencyMethod && o.Alpha == Alpha;
        public override bool Equals(object obj) => obj is Transparency t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(TransparencyMethod, Alpha);
    }
}
