/*
 * Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD managed API): a plain implementation written for
 * this project because the CAD host cannot be had here. Not Autodesk code. The stand-in's drawing file: not
 * DWG, but a JSON document of the object store (handles, object types and their fields, header variables)
 * that SaveAs writes and ReadDwgFile reads back; and WblockCloneObjects between databases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class FieldWalk
    {
        private static readonly Dictionary<Type, FieldInfo[]> Cache = new Dictionary<Type, FieldInfo[]>();

        public static FieldInfo[] Of(Type type)
        {
            if (typeof(DBObject).IsAssignableFrom(type)) return ObjectCopier.StateFields(type);
            lock (Cache)
            {
                if (Cache.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var t = type; t is not null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return Cache[type] = list.ToArray();
            }
        }

        public static bool IsLeaf(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)
            || t == typeof(Point2d) || t == typeof(Point3d) || t == typeof(Vector3d) || t == typeof(Scale3d) || t == typeof(Matrix3d)
            || t == typeof(Handle) || t == typeof(Color) || t == typeof(Transparency) || t == typeof(Extents2d) || t == typeof(CustomScale)
            || t == typeof(byte[]);

        /// <summary>Returns the value with every ObjectId passed through map (lists and nested data in place).</summary>
        public static object Rewrite(object value, Func<ObjectId, ObjectId> map)
        {
            switch (value)
            {
                case null: return null;
                case ObjectId id: return map(id);
                case TypedValue tv: return tv.Value is ObjectId oid ? new TypedValue(tv.TypeCode, map(oid)) : tv;
                case ResultBuffer rb: return new ResultBuffer(rb.AsArray().Select(x => (TypedValue)Rewrite(x, map)).ToArray());
            }
            var type = value.GetType();
            if (IsLeaf(type)) return value;
            if (value is Array a) { for (var i = 0; i < a.Length; i++) a.SetValue(Rewrite(a.GetValue(i), map), i); return a; }
            if (value is IDictionary d) { foreach (var k in d.Keys.Cast<object>().ToList()) d[k] = Rewrite(d[k], map); return d; }
            if (value is IList l) { for (var i = 0; i < l.Count; i++) l[i] = Rewrite(l[i], map); return l; }
            if (type.IsValueType || value is ICopyable || value is DBObject)
            {
                foreach (var f in Of(type)) f.SetValue(value, Rewrite(f.GetValue(value), map));
                return value;
            }
            return value;
        }
    }

    internal static class DwgFile
    {
        private const string Format = "RenvaTro AutoCAD stand-in drawing";

        public static void Write(Database db, string path)
        {
            var objects = new JsonArray();
            foreach (var pair in db.Objects.OrderBy(p => p.Key))
                objects.Add(new JsonObject { ["h"] = pair.Key, ["type"] = pair.Value.GetType().FullName, ["f"] = Fields(pair.Value, db) });
            var root = new JsonObject
            {
                ["format"] = Format,
                ["version"] = 1,
                ["nextHandle"] = db.NextHandle,
                ["roots"] = new JsonArray(db.Roots.Select(r => (JsonNode)(r.IsNull ? 0 : r.Handle.Value)).ToArray()),
                ["header"] = Fields(db.Header, db),
                ["objects"] = objects,
            };
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = false }));
        }

        public static void Read(Database db, string path)
        {
            JsonObject root;
            try { root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
            catch (JsonException) { throw new Runtime.Exception(ErrorStatus.FilerError, "Not a stand-in drawing: " + path); }
            if (root is null || (string)root["format"] != Format) throw new Runtime.Exception(ErrorStatus.FilerError, "Not a stand-in drawing: " + path);
            db.Loading = true;
            try
            {
                db.Objects.Clear();
                foreach (JsonObject o in root["objects"].AsArray())
                {
                    var type = typeof(Database).Assembly.GetType((string)o["type"]) ?? throw new Runtime.Exception(ErrorStatus.FilerError, (string)o["type"]);
                    var obj = (DBObject)RuntimeHelpers.GetUninitializedObject(type);
                    Fill(obj, (JsonObject)o["f"], db);
                    db.Restore(obj, (long)o["h"]);
                }
                db.NextHandle = Math.Max(db.NextHandle, (long)root["nextHandle"]);
                var roots = root["roots"].AsArray().Select(n => (long)n).ToArray();
                for (var i = 0; i < db.Roots.Length && i < roots.Length; i++) db.Roots[i] = roots[i] == 0 ? ObjectId.Null : new ObjectId(db, roots[i]);
                var header = new HeaderVars();
                Fill(header, (JsonObject)root["header"], db);
                db.Header = header;
            }
            finally { db.Loading = false; }
        }

        private static string Key(FieldInfo f) => f.DeclaringType.Name + "." + f.Name;

        private static JsonObject Fields(object obj, Database db)
        {
            var o = new JsonObject();
            foreach (var f in FieldWalk.Of(obj.GetType())) o[Key(f)] = Encode(f.GetValue(obj), f.FieldType, db);
            return o;
        }

        private static void Fill(object obj, JsonObject o, Database db)
        {
            foreach (var f in FieldWalk.Of(obj.GetType()))
                if (o.TryGetPropertyValue(Key(f), out var node)) f.SetValue(obj, Decode(node, f.FieldType, db));
        }

        private static JsonNode Nums(params double[] v) => new JsonArray(v.Select(x => (JsonNode)x).ToArray());

        private static JsonNode Encode(object value, Type declared, Database db)
        {
            if (value is null) return null;
            var type = value.GetType();
            if (declared == typeof(object)) return new JsonObject { ["t"] = type.FullName, ["v"] = Encode(value, type, db) };
            switch (value)
            {
                case string s: return s;
                case bool b: return b;
                case char c: return c.ToString();
                case Enum e: return Convert.ToInt64(e, CultureInfo.InvariantCulture);
                case double d: return double.IsFinite(d) ? d : (JsonNode)d.ToString("R", CultureInfo.InvariantCulture);
                case float or byte or sbyte or short or ushort or int or uint or long: return JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case byte[] bytes: return Convert.ToBase64String(bytes);
                case Point2d p: return Nums(p.X, p.Y);
                case Point3d p: return Nums(p.X, p.Y, p.Z);
                case Vector3d v: return Nums(v.X, v.Y, v.Z);
                case Scale3d s: return Nums(s.X, s.Y, s.Z);
                case Matrix3d m: return Nums(m.ToArray());
                case Extents2d x: return Nums(x.MinPoint.X, x.MinPoint.Y, x.MaxPoint.X, x.MaxPoint.Y);
                case CustomScale cs: return Nums(cs.Numerator, cs.Denominator);
                case Handle h: return h.Value;
                case ObjectId id: return id.IsNull || id.Database != db ? 0 : id.Handle.Value;
                case Color c: return Nums((double)c.ColorMethod, c.ColorIndex);
                case Transparency t: return Nums((double)t.TransparencyMethod, t.Alpha);
                case TypedValue tv: return new JsonObject { ["c"] = tv.TypeCode, ["v"] = Encode(tv.Value, typeof(object), db) };
                case ResultBuffer rb: return new JsonArray(rb.AsArray().Select(x => Encode(x, typeof(TypedValue), db)).ToArray());
                case Array a:
                    return new JsonArray(a.Cast<object>().Select(x => Encode(x, type.GetElementType(), db)).ToArray());
                case IDictionary d:
                    var map = new JsonObject();
                    var vt = type.GetGenericArguments()[1];
                    foreach (DictionaryEntry e in d) map[(string)e.Key] = Encode(e.Value, vt, db);
                    return map;
                case IList l:
                    var et = type.GetGenericArguments()[0];
                    return new JsonArray(l.Cast<object>().Select(x => Encode(x, et, db)).ToArray());
                default:
                    return new JsonObject { ["t"] = type.FullName, ["f"] = Fields(value, db) };
            }
        }

        private static double D(JsonNode n) => n.GetValueKind() == JsonValueKind.String ? double.Parse((string)n, CultureInfo.InvariantCulture) : (double)n;
        private static double[] Ds(JsonNode n) => n.AsArray().Select(D).ToArray();

        private static object Decode(JsonNode node, Type type, Database db)
        {
            if (node is null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(object))
            {
                var t = Type.GetType((string)node["t"]) ?? typeof(Database).Assembly.GetType((string)node["t"]);
                return Decode(node["v"], t, db);
            }
            if (type == typeof(string)) return (string)node;
            if (type == typeof(bool)) return (bool)node;
            if (type == typeof(char)) return ((string)node)[0];
            if (type.IsEnum) return Enum.ToObject(type, (long)node);
            if (type == typeof(double)) return D(node);
            if (type.IsPrimitive) return Convert.ChangeType((long)node, type, CultureInfo.InvariantCulture);
            if (type == typeof(byte[])) return Convert.FromBase64String((string)node);
            if (type == typeof(Point2d)) { var v = Ds(node); return new Point2d(v[0], v[1]); }
            if (type == typeof(Point3d)) { var v = Ds(node); return new Point3d(v[0], v[1], v[2]); }
            if (type == typeof(Vector3d)) { var v = Ds(node); return new Vector3d(v[0], v[1], v[2]); }
            if (type == typeof(Scale3d)) { var v = Ds(node); return new Scale3d(v[0], v[1], v[2]); }
            if (type == typeof(Matrix3d)) return Matrix3d.FromArray(Ds(node));
            if (type == typeof(Extents2d)) { var v = Ds(node); return new Extents2d(v[0], v[1], v[2], v[3]); }
            if (type == typeof(CustomScale)) { var v = Ds(node); return new CustomScale(v[0], v[1]); }
            if (type == typeof(Handle)) return new Handle((long)node);
            if (type == typeof(ObjectId)) { var h = (long)node; return h == 0 ? ObjectId.Null : new ObjectId(db, h); }
            if (type == typeof(Color)) { var v = Ds(node); return Color.FromColorIndex((ColorMethod)(int)v[0], (short)v[1]); }
            if (type == typeof(Transparency)) { var v = Ds(node); return (TransparencyMethod)(int)v[0] == TransparencyMethod.ByAlpha ? new Transparency((byte)v[1]) : new Transparency((TransparencyMethod)(int)v[0]); }
            if (type == typeof(TypedValue)) return new TypedValue((short)(long)node["c"], Decode(node["v"], typeof(object), db));
            if (type == typeof(ResultBuffer)) return new ResultBuffer(node.AsArray().Select(x => (TypedValue)Decode(x, typeof(TypedValue), db)).ToArray());
            if (type.IsArray)
            {
                var items = node.AsArray();
                var a = Array.CreateInstance(type.GetElementType(), items.Count);
                for (var i = 0; i < items.Count; i++) a.SetValue(Decode(items[i], type.GetElementType(), db), i);
                return a;
            }
            if (typeof(IDictionary).IsAssignableFrom(type))
            {
                var d = (IDictionary)Activator.CreateInstance(type, type.GetConstructor(new[] { typeof(IComparer<string>) }) is not null ? new object[] { StringComparer.OrdinalIgnoreCase }
                    : type.GetConstructor(new[] { typeof(IEqualityComparer<string>) }) is not null ? new object[] { StringComparer.OrdinalIgnoreCase } : Array.Empty<object>());
                var vt = type.GetGenericArguments()[1];
                foreach (var pair in node.AsObject()) d[pair.Key] = Decode(pair.Value, vt, db);
                return d;
            }
            if (typeof(IList).IsAssignableFrom(type))
            {
                var l = (IList)Activator.CreateInstance(type);
                foreach (var x in node.AsArray()) l.Add(Decode(x, type.GetGenericArguments()[0], db));
                return l;
            }
            var actual = typeof(Database).Assembly.GetType((string)node["t"]) ?? type;
            var obj = RuntimeHelpers.GetUninitializedObject(actual);
            Fill(obj, (JsonObject)node["f"], db);
            return obj;
        }
    }

    internal static class Cloner
    {
        public static void Clone(Database source, ObjectIdCollection ids, ObjectId ownerId, IdMapping mapping, DuplicateRecordCloning cloning)
        {
            var dest = ownerId.Database;
            mapping.OriginalDatabase = source; mapping.DestinationDatabase = dest; mapping.DuplicateRecordCloning = cloning;
            var map = new Dictionary<ObjectId, ObjectId>();
            var copies = new List<(ObjectId Source, DBObject Copy, ObjectId NewId, ObjectId NewOwner, bool Primary)>();
            var pending = new Queue<(ObjectId Source, ObjectId NewOwner, bool Primary, string NewName)>();

            void Plan(ObjectId id, ObjectId newOwner, bool primary, string newName)
            {
                if (map.ContainsKey(id)) return;
                map[id] = new ObjectId(dest, dest.NextHandle++);
                pending.Enqueue((id, newOwner, primary, newName));
            }

            foreach (var id in ids)
            {
                // Each id passed to this call must belong to the source database and must not be
                // erased, or the call stops with WrongDatabase before anything is copied.
                if (id.Database != source || id.IsErased) throw new Runtime.Exception(ErrorStatus.WrongDatabase);
                Plan(id, ownerId, true, null);
            }

            ObjectId Resolve(ObjectId id)
            {
                if (id.IsNull || id.Database != source) return id;
                if (map.TryGetValue(id, out var mapped)) return mapped;
                if (id.Target is SymbolTableRecord record && TableOf(dest, record) is { IsNull: false } tableId)
                {
                    var table = (SymbolTable)tableId.Target;
                    var existing = table.Find(record.Name);
                    var isBlock = record is BlockTableRecord;
                    // DuplicateRecordCloning.Replace does not replace anything in this stub. An
                    // existing record with the same name is reused, just as with Ignore, and
                    // MangleName renames only non-layout blocks. In AutoCAD, Replace overwrites
                    // the destination record with the clone, and MangleName also renames other
                    // symbol records that clash.
                    if (existing is not null && !(isBlock && (((BlockTableRecord)record).IsAnonymous || cloning == DuplicateRecordCloning.MangleName) && !((BlockTableRecord)record).IsLayout))
                    {
                        map[id] = existing.ObjectId;
                        mapping.Add(new IdPair(id, existing.ObjectId, false));
                        return existing.ObjectId;
                    }
                    string name = null;
                    if (existing is not null)
                    {
                        // Anonymous blocks take the next free *U number. Other clashing blocks get
                        // a $n$ prefix, where n is the first free number starting at 0.
                        if (((BlockTableRecord)record).IsAnonymous) { var n = 1; while (table.Has("*U" + n)) n++; name = "*U" + n; }
                        else { var n = 0; while (table.Has("$" + n + "$" + record.Name)) n++; name = "$" + n + "$" + record.Name; }
                    }
                    Plan(id, tableId, false, name);
                    return map[id];
                }
                // In this stub, any reference that is neither cloned nor a symbol record ends up
                // Null. AutoCAD's wblock cloning also copies objects reached through hard pointers
                // instead of dropping those references.
                return ObjectId.Null;
            }

            while (pending.Count > 0)
            {
                var (src, newOwner, primary, newName) = pending.Dequeue();
                var obj = src.Target;
                var copy = (DBObject)ObjectCopier.Copy(obj);
                if (newName is not null) ((SymbolTableRecord)copy).SetNameRaw(newName);
                copies.Add((src, copy, map[src], newOwner, primary));
                foreach (var child in obj.OwnedIds().Where(c => !c.IsNull && !c.IsErased)) Plan(child, map[src], false, null);
            }

            // References: owned ids and pointers to other clones go to the clones, symbol records to
            // the destination's records of the same name (cloned when missing), anything else to Null.
            for (var i = 0; i < copies.Count; i++)
            {
                var c = copies[i];
                foreach (var f in FieldWalk.Of(c.Copy.GetType()))
                    if (f.Name != "_ownerId") f.SetValue(c.Copy, FieldWalk.Rewrite(f.GetValue(c.Copy), Resolve));
                while (pending.Count > 0)
                {
                    var (src, newOwner, primary, newName) = pending.Dequeue();
                    var copy = (DBObject)ObjectCopier.Copy(src.Target);
                    if (newName is not null) ((SymbolTableRecord)copy).SetNameRaw(newName);
                    copies.Add((src, copy, map[src], newOwner, primary));
                    foreach (var child in src.Target.OwnedIds().Where(x => !x.IsNull && !x.IsErased)) Plan(child, map[src], false, null);
                }
            }

            foreach (var c in copies)
            {
                dest.AddObject(c.Copy, c.NewOwner, c.NewId.Handle.Value);
                mapping.Add(new IdPair(c.Source, c.NewId, true, c.Primary));
                if (!c.Primary && c.NewOwner.Target is not SymbolTable) continue;
                var owner = dest.Writable<DBObject>(c.NewOwner);
                switch (owner)
                {
                    case BlockTableRecord btr: btr.BeginWrite(); btr.Entities.Add(c.NewId); break;
                    case SymbolTable table: table.BeginWrite(); table.Records.Add(c.NewId); break;
                    case DBDictionary dict:
                        var key = (c.Source.Target.OwnerId.Target as DBDictionary)?.NameAt(c.Source) ?? c.NewId.Handle.ToString();
                        dict.BeginWrite(); dict.Entries[key] = c.NewId; break;
                }
                dest.CloseIfNoTransaction(owner);
            }
        }

        private static ObjectId TableOf(Database db, SymbolTableRecord record) => record switch
        {
            BlockTableRecord => db.BlockTableId,
            LayerTableRecord => db.LayerTableId,
            LinetypeTableRecord => db.LinetypeTableId,
            TextStyleTableRecord => db.TextStyleTableId,
            DimStyleTableRecord => db.DimStyleTableId,
            RegAppTableRecord => db.RegAppTableId,
            _ => ObjectId.Null,
        };
    }
}
