/*
 * Stand-in for the AutoCAD managed API, namespace Autodesk.AutoCAD.EditorInput: a plain version
 * written for this project because the CAD host cannot be had here; it is not Autodesk code.
 * Prompt options, keywords, prompt results and the selection set, with the members the plug-in uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK = 5100,
        None = 5000,
        Keyword = -5005,
        Cancel = -5002,
        Error = -5001,
    }

    public sealed class Keyword
    {
        internal Keyword(string globalName, string localName, string displayName)
        {
            GlobalName = globalName;
            LocalName = localName;
            DisplayName = displayName;
        }

        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
    }

    public sealed class KeywordCollection
    {
        private readonly List<Keyword> _items = new();

        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName, string displayName) => _items.Add(new Keyword(globalName, localName, displayName));

        public int Count => _items.Count;

        /// <summary>The global name of the keyword typed (by its global or local name, any case).</summary>
        internal string Match(string text)
        {
            text = text.TrimStart('_');
            return _items.FirstOrDefault(k => string.Equals(k.GlobalName, text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k.LocalName, text, StringComparison.OrdinalIgnoreCase))?.GlobalName;
        }

        public override string ToString() => string.Join("/", _items.Select(k => k.DisplayName));
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) => Message = message;

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new();
        public bool AppendKeywordsToMessage { get; set; } = true;

        internal string Shown => AppendKeywordsToMessage && Keywords.Count > 0 && !Message.Contains('[')
            ? Message.TrimEnd().TrimEnd(':') + $" [{Keywords}]: "
            : Message;
    }

    public class PromptCornerOptions : PromptOptions
    {

        protected PromptCornerOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public sealed class PromptPointOptions : PromptCornerOptions
    {
        public PromptPointOptions(string message) : base(message) { }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type Type, bool ExactMatch)> _allowed = new();

        public PromptEntityOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
        internal string RejectMessage { get; private set; }

        public void SetRejectMessage(string message) => RejectMessage = message;

        /// <summary>
        /// AutoCAD expects SetRejectMessage to be called before AddAllowedClass and throws
        /// otherwise. This stub accepts an allowed class at any time.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => _allowed.Add((type, exactMatch));

        internal bool Allows(Type type) =>
            _allowed.Count == 0 || _allowed.Any(a => a.ExactMatch ? a.Type == type : a.Type.IsAssignableFrom(type));
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }

        public bool AllowSpaces { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value, string keyword) : base(status, keyword) => Value = value;

        public Point3d Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId, Point3d pickedPoint, string keyword) : base(status, keyword)
        {
            ObjectId = objectId;
            PickedPoint = pickedPoint;
        }

        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class SelectedObject
    {
        internal SelectedObject(ObjectId objectId) => ObjectId = objectId;

        public ObjectId ObjectId { get; }
    }

    /// <summary>
    /// AutoCAD's SelectionSet can be enumerated with foreach. This stub can only be read by index
    /// or through GetObjectIds, so code that loops over the set directly does not compile against
    /// it.
    /// </summary>
    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;

        internal SelectionSet(ObjectId[] ids) => _ids = ids;

        public int Count => _ids.Length;
        public SelectedObject this[int index] => new(_ids[index]);

        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }
}
