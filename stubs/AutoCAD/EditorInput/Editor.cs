/*
 * Stand-in for the AutoCAD managed API, namespace Autodesk.AutoCAD.EditorInput: a plain version
 * written for this project because the CAD host cannot be had here; it is not Autodesk code.
 * The Editor of one document. Prompts print their message to standard output and take their answer
 * from the running command's own text (SendStringToExecute), else from TypedInput, the lines the
 * host program reads from standard input; no answer left cancels the prompt. Points are typed
 * "x,y[,z]" or "@dx,dy" (from the base or last point); an entity is picked by a point (the nearest
 * allowed entity of the current space) or by its handle in hex. Also the implied (pickfirst)
 * selection, the current view and the user coordinate system.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        /// <summary>Width over height of the stand-in's drawing window; applied views keep it.</summary>
        private const double Aspect = 1.6;

        private readonly Document _document;
        private Queue<string> _answers = new();
        private bool _cancelled;
        private Point3d _lastPoint;
        private ObjectId[] _implied = Array.Empty<ObjectId>();
        private Point2d _center = new(210, 148.5);
        private double _width = 475.2, _height = 297;
        private Point3d _target = Point3d.Origin;
        private Vector3d _direction = Vector3d.ZAxis;
        private double _twist;
        private bool _perspective;

        internal Editor(Document document) => _document = document;

        /// <summary>Stand-in entry for the host program: answer lines typed on standard input.</summary>
        public static ConcurrentQueue<string> TypedInput { get; } = new();

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        /// <summary>True while no command runs in the document.</summary>
        public bool IsQuiescent => string.IsNullOrEmpty(_document.CommandInProgress);

        public void WriteMessage(string message) => Console.Out.Write(message);

        public void Regen() { }

        public void UpdateScreen() { }

        internal (Queue<string> Answers, bool Cancelled) BeginCommand(IEnumerable<string> answers)
        {
            var previous = (_answers, _cancelled);
            _answers = new Queue<string>(answers);
            _cancelled = false;
            return previous;
        }

        /// <summary>Restores the outer command's state; true when a prompt of this command was cancelled.</summary>
        internal bool EndCommand((Queue<string> Answers, bool Cancelled) previous)
        {
            var cancelled = _cancelled;
            (_answers, _cancelled) = previous;
            return cancelled;
        }

        /// <summary>Shows the prompt and returns the next answer, or null (cancel) when none is left.</summary>
        private string Answer(string message)
        {
            WriteMessage(message);
            var line = _answers.Count > 0 ? _answers.Dequeue() : TypedInput.TryDequeue(out var typed) ? typed : null;
            WriteMessage((line ?? "*取消*") + "\n");
            if (line is null) _cancelled = true;
            return line?.Trim();
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                var text = Answer(options.Shown);
                if (text is null) return new(PromptStatus.Cancel, default, null);
                if (text.Length == 0)
                {
                    if (options.AllowNone) return new(PromptStatus.None, default, null);
                    continue;
                }
                if (options.Keywords.Match(text) is { } keyword) return new(PromptStatus.Keyword, default, keyword);
                if (TryPoint(text, options.UseBasePoint ? options.BasePoint : _lastPoint, out var point))
                {
                    _lastPoint = point;
                    return new(PromptStatus.OK, point, null);
                }
                WriteMessage("\n需要点或选项关键字。");
            }
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var text = Answer(options.Shown);
                if (text is null) return new(PromptStatus.Cancel, ObjectId.Null, default, null);
                if (text.Length == 0)
                {
                    if (options.AllowNone) return new(PromptStatus.None, ObjectId.Null, default, null);
                    continue;
                }
                if (options.Keywords.Match(text) is { } keyword) return new(PromptStatus.Keyword, ObjectId.Null, default, keyword);
                var (id, picked, rejected) = Pick(text, options);
                if (!id.IsNull)
                {
                    _lastPoint = picked;
                    return new(PromptStatus.OK, id, picked, null);
                }
                WriteMessage(rejected && options.RejectMessage is not null ? options.RejectMessage : "\n未选中对象。");
            }
        }

        public PromptResult GetString(PromptStringOptions options)
        {
            var text = Answer(options.Shown);
            if (text is null) return new(PromptStatus.Cancel, null);
            if (!options.AllowSpaces && text.IndexOf(' ') is var space and >= 0) text = text[..space];
            return new(PromptStatus.OK, text);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var text = Answer(options.Shown);
                if (text is null) return new(PromptStatus.Cancel, null);
                if (text.Length == 0)
                {
                    if (options.AllowNone) return new(PromptStatus.None, "");
                    continue;
                }
                if (options.Keywords.Match(text) is { } keyword) return new(PromptStatus.OK, keyword);
                WriteMessage("\n无效的选项关键字。");
            }
        }

        public PromptSelectionResult SelectImplied()
        {
            var ids = _implied.Where(id => !id.IsNull && !id.IsErased).ToArray();
            return ids.Length == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) => _implied = selectedObjects?.ToArray() ?? Array.Empty<ObjectId>();

        public ViewTableRecord GetCurrentView() => new()
        {
            CenterPoint = _center,
            Width = _width,
            Height = _height,
            Target = _target,
            ViewDirection = _direction,
            ViewTwist = _twist,
            PerspectiveEnabled = _perspective,
        };

        /// <summary>Applies the view, widening it to the window's aspect ratio as a screen would.</summary>
        public void SetCurrentView(ViewTableRecord value)
        {
            double width = value.Width, height = value.Height;
            if (width > 0 && height > 0)
            {
                if (width / height > Aspect) height = width / Aspect;
                else width = height * Aspect;
            }
            (_center, _width, _height) = (value.CenterPoint, width, height);
            (_target, _direction, _twist, _perspective) = (value.Target, value.ViewDirection, value.ViewTwist, value.PerspectiveEnabled);
        }

        /// <summary>"x,y[,z]" absolute or "@dx,dy[,dz]" relative to the given point.</summary>
        private static bool TryPoint(string text, Point3d from, out Point3d point)
        {
            point = default;
            var relative = text.StartsWith('@');
            var parts = text.TrimStart('@').Split(',');
            var values = new double[3];
            if (parts.Length is < 2 or > 3) return false;
            for (var i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            point = relative ? from + new Vector3d(values[0], values[1], values[2]) : new Point3d(values[0], values[1], values[2]);
            return true;
        }

        /// <summary>
        /// The entity named by a hex handle, or the one nearest to a typed point (see Nearest).
        /// Rejected tells that only entities of other classes were there.
        /// </summary>
        private (ObjectId Id, Point3d Picked, bool Rejected) Pick(string text, PromptEntityOptions options)
        {
            var database = _document.Database;
            var ucs = CurrentUserCoordinateSystem;
            if (TryPoint(text, _lastPoint, out var picked))
            {
                var id = Nearest(picked.TransformBy(ucs), options.Allows, out var rejected);
                return (id, picked, rejected && id.IsNull);
            }
            if (long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
                && database.TryGetObjectId(new Handle(value), out var handleId) && !handleId.IsErased
                && handleId.GetObject(OpenMode.ForRead) is Entity named)
            {
                if (!options.Allows(named.GetType())) return (ObjectId.Null, default, true);
                var extents = named.GeometricExtents;
                var center = extents.MinPoint + (extents.MaxPoint - extents.MinPoint) * 0.5;
                if (named is Curve curve) center = curve.GetClosestPointTo(center, false);
                return (handleId, center.TransformBy(ucs.Inverse()), false);
            }
            return (ObjectId.Null, default, false);
        }

        /// <summary>
        /// The allowed entity of the current space nearest to a world point (curves by their closest
        /// point, others by their extents), within 1 % of the view height.
        /// </summary>
        internal ObjectId Nearest(Point3d world, Func<Type, bool> allows, out bool rejected)
        {
            var best = (Id: ObjectId.Null, Distance: double.MaxValue);
            rejected = false;
            var space = (BlockTableRecord)_document.Database.CurrentSpaceId.GetObject(OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (id.IsErased || id.GetObject(OpenMode.ForRead) is not Entity entity) continue;
                var distance = Distance(entity, world);
                if (distance > _height / 100) continue;
                if (!allows(entity.GetType())) { rejected = true; continue; }
                if (distance < best.Distance) best = (id, distance);
            }
            return best.Id;
        }

        private static double Distance(Entity entity, Point3d point)
        {
            try
            {
                if (entity is Curve curve) return curve.GetClosestPointTo(point, false).DistanceTo(point);
                var extents = entity.GeometricExtents;
                var dx = Math.Max(0, Math.Max(extents.MinPoint.X - point.X, point.X - extents.MaxPoint.X));
                var dy = Math.Max(0, Math.Max(extents.MinPoint.Y - point.Y, point.Y - extents.MaxPoint.Y));
                return Math.Sqrt(dx * dx + dy * dy);
            }
            catch (System.Exception)
            {
                return double.MaxValue;
            }
        }
    }
}
