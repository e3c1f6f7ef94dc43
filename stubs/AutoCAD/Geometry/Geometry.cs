/*
 * Stand-in for Autodesk.AutoCAD.Geometry (AutoCAD managed API): a plain in-memory implementation written
 * for this project because the CAD host cannot be had here. Not Autodesk code. Points, vectors, the 4x4
 * transform matrix, 2d segments and the small collections the RenvaTro plug-in uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public bool IsEqualTo(Point2d p) => GetDistanceTo(p) <= 1e-10;
        public bool Equals(Point2d p) => X == p.X && Y == p.Y;
        public override bool Equals(object obj) => obj is Point2d p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
        public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }

    public readonly struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public bool IsEqualTo(Point3d p) => DistanceTo(p) <= 1e-10;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public bool Equals(Point3d p) => X == p.X && Y == p.Y && Z == p.Z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public readonly struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(LengthSqrd);
        public double LengthSqrd => X * X + Y * Y + Z * Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d GetNormal() { var l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public bool IsEqualTo(Vector3d v) => (this - v).Length <= 1e-10;
        public bool IsParallelTo(Vector3d v)
        {
            var a = GetNormal(); var b = v.GetNormal();
            return a.Length > 0 && b.Length > 0 && a.CrossProduct(b).Length <= 1e-10;
        }
        public Vector3d TransformBy(Matrix3d m) => m.ApplyVector(this);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public bool Equals(Vector3d v) => X == v.X && Y == v.Y && Z == v.Z;
        public override bool Equals(object obj) => obj is Vector3d v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public readonly struct Scale3d
    {
        public Scale3d(double factor) { X = Y = Z = factor; }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>Row-major 4x4 affine transform acting on column vectors.</summary>
    public readonly struct Matrix3d
    {
        private readonly double[] _m;
        private Matrix3d(double[] m) { _m = m; }
        private double[] M => _m ?? IdentityArray();
        private static double[] IdentityArray() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public static Matrix3d Identity => new Matrix3d(IdentityArray());
        public double[] ToArray() => (double[])M.Clone();
        public static Matrix3d FromArray(double[] a) => new Matrix3d((double[])a.Clone());

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        public static Matrix3d Scaling(double s, Point3d center) =>
            new Matrix3d(new double[] { s, 0, 0, center.X * (1 - s), 0, s, 0, center.Y * (1 - s), 0, 0, s, center.Z * (1 - s), 0, 0, 0, 1 });

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = u.X, y = u.Y, z = u.Z;
            var r = new double[]
            {
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
                0, 0, 0, 1,
            };
            var rot = new Matrix3d(r);
            return Displacement(center.GetAsVector()) * rot * Displacement(-center.GetAsVector());
        }

        /// <summary>Reflection in the plane: p - 2((p - origin)·n)n.</summary>
        public static Matrix3d Mirroring(Plane plane)
        {
            var n = plane.Normal; var d = 2 * plane.PointOnPlane.GetAsVector().DotProduct(n);
            return new Matrix3d(new double[]
            {
                1 - 2 * n.X * n.X, -2 * n.X * n.Y, -2 * n.X * n.Z, d * n.X,
                -2 * n.Y * n.X, 1 - 2 * n.Y * n.Y, -2 * n.Y * n.Z, d * n.Y,
                -2 * n.Z * n.X, -2 * n.Z * n.Y, 1 - 2 * n.Z * n.Z, d * n.Z,
                0, 0, 0, 1,
            });
        }

        /// <summary>Plane (ECS) to world for the given normal, by the arbitrary axis rule.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var n = normal.GetNormal();
            var ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64) ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n);
            ax = ax.GetNormal();
            var ay = n.CrossProduct(ax).GetNormal();
            return AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, Point3d.Origin, ax, ay, n);
        }

        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();

        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromX, Vector3d fromY, Vector3d fromZ,
            Point3d toOrigin, Vector3d toX, Vector3d toY, Vector3d toZ)
        {
            var to = new Matrix3d(new double[] { toX.X, toY.X, toZ.X, toOrigin.X, toX.Y, toY.Y, toZ.Y, toOrigin.Y, toX.Z, toY.Z, toZ.Z, toOrigin.Z, 0, 0, 0, 1 });
            var from = new Matrix3d(new double[] { fromX.X, fromY.X, fromZ.X, fromOrigin.X, fromX.Y, fromY.Y, fromZ.Y, fromOrigin.Y, fromX.Z, fromY.Z, fromZ.Z, fromOrigin.Z, 0, 0, 0, 1 });
            return to * from.Inverse();
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var x = a.M; var y = b.M; var r = new double[16];
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (var k = 0; k < 4; k++) s += x[i * 4 + k] * y[k * 4 + j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        public Matrix3d Inverse()
        {
            var a = (double[])M.Clone(); var inv = IdentityArray();
            for (var c = 0; c < 4; c++)
            {
                var p = c;
                for (var r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (Math.Abs(a[p * 4 + c]) < 1e-300) throw new InvalidOperationException("Matrix3d is singular.");
                if (p != c)
                    for (var k = 0; k < 4; k++)
                    {
                        (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]);
                        (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]);
                    }
                var d = a[c * 4 + c];
                for (var k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (var r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    var f = a[r * 4 + c];
                    if (f == 0) continue;
                    for (var k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                }
            }
            return new Matrix3d(inv);
        }

        internal Point3d Apply(Point3d p)
        {
            var m = M;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }

        internal Vector3d ApplyVector(Vector3d v)
        {
            var m = M;
            return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[4] * v.X + m[5] * v.Y + m[6] * v.Z, m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }

        /// <summary>Uniform scale factor of the transform (cube root of the determinant's size).</summary>
        public double GetScale()
        {
            var m = M;
            var det = m[0] * (m[5] * m[10] - m[6] * m[9]) - m[1] * (m[4] * m[10] - m[6] * m[8]) + m[2] * (m[4] * m[9] - m[5] * m[8]);
            return Math.Pow(Math.Abs(det), 1.0 / 3.0);
        }
        public bool IsMirroring => M[0] * (M[5] * M[10] - M[6] * M[9]) - M[1] * (M[4] * M[10] - M[6] * M[8]) + M[2] * (M[4] * M[9] - M[5] * M[8]) < 0;
    }

    public sealed class Plane
    {
        public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
    }

    /// <summary>
    /// AutoCAD's LineSegment2d also offers length, direction and evaluation members. This stub only
    /// stores the two end points.
    /// </summary>
    public sealed class LineSegment2d
    {
        public LineSegment2d(Point2d start, Point2d end) { StartPoint = start; EndPoint = end; }
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
    }

    /// <summary>
    /// This stub keeps the centre, radius, end points and direction exactly as passed, with no
    /// check that the end points lie on the circle. It has none of the angle, length or evaluation
    /// members of AutoCAD's CircularArc2d.
    /// </summary>
    public sealed class CircularArc2d
    {
        public CircularArc2d(Point2d center, double radius, Point2d start, Point2d end, bool clockwise)
        {
            Center = center; Radius = radius; StartPoint = start; EndPoint = end; IsClockWise = clockwise;
        }
        public Point2d Center { get; }
        public double Radius { get; }
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
        public bool IsClockWise { get; }
    }

    /// <summary>
    /// AutoCAD's knot parameterization enum also has other members, such as Uniform. This stub
    /// defines only Chord.
    /// </summary>
    public enum KnotParameterizationEnum { Chord = 0 }

    /// <summary>List base for the stand-in's geometry collections.</summary>
    public class GeometryList<T> : IList<T>, IList
    {
        protected readonly List<T> Items = new List<T>();
        public GeometryList() { }
        public GeometryList(IEnumerable<T> items) { if (items != null) Items.AddRange(items); }
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        object IList.this[int index] { get => Items[index]; set => Items[index] = (T)value; }
        public int Count => Items.Count;
        public bool IsReadOnly => false;
        bool IList.IsFixedSize => false;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => Items;
        public int Add(T item) { Items.Add(item); return Items.Count - 1; }
        void ICollection<T>.Add(T item) => Items.Add(item);
        int IList.Add(object value) => Add((T)value);
        public void Clear() => Items.Clear();
        public bool Contains(T item) => Items.Contains(item);
        bool IList.Contains(object value) => value is T t && Items.Contains(t);
        public void CopyTo(T[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
        void ICollection.CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);
        public int IndexOf(T item) => Items.IndexOf(item);
        int IList.IndexOf(object value) => value is T t ? Items.IndexOf(t) : -1;
        public void Insert(int index, T item) => Items.Insert(index, item);
        void IList.Insert(int index, object value) => Items.Insert(index, (T)value);
        public bool Remove(T item) => Items.Remove(item);
        void IList.Remove(object value) { if (value is T t) Items.Remove(t); }
        public void RemoveAt(int index) => Items.RemoveAt(index);
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public sealed class Point2dCollection : GeometryList<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] points) : base(points) { }
    }

    public sealed class Point3dCollection : GeometryList<Point3d>, IDisposable
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(points) { }
        /// <summary>
        /// AutoCAD's Point3dCollection wraps native memory that Dispose releases. Here Dispose does
        /// nothing, so code that forgets to dispose a collection behaves the same against this stub
        /// and cannot show a leak.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DoubleCollection : GeometryList<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] values) : base(values) { }
    }
}
