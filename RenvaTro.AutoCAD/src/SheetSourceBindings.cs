/*
 * Stores sheet-to-source links as JSON in an Xrecord under a fixed key in the drawing's named
 * objects dictionary. Write serializes the bindings and splits the text into 120-character string
 * values. Read joins those values back together and checks every record before returning. Both
 * methods work inside the caller's open transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;
using System.Text.Json;
using AcadApp=Autodesk.AutoCAD.ApplicationServices.Application;
namespace RenvaTro.AutoCAD;
internal sealed record SheetSourceBinding(Guid RowId,string Source,string[] Handles,string Version,int Quantity);
internal static class SheetSourceBindings
{
 const string Key="RENVATRO_SHEET_SOURCE_BINDINGS_V1";
 internal static SheetSourceBinding[] Read(Database db,Transaction tx)
 {
  DBDictionary named=(DBDictionary)tx.GetObject(db.NamedObjectsDictionaryId,OpenMode.ForRead);
  // A drawing without the key yields an empty array, while an entry of any other object type
  // throws without being replaced.
  if(!named.Contains(Key))return Array.Empty<SheetSourceBinding>();
  Xrecord record=tx.GetObject(named.GetAt(Key),OpenMode.ForRead) as Xrecord??throw new CadOperationException("sheet_binding_invalid","图纸来源关联记录类型异常，未修改。");
  using ResultBuffer? buffer=record.Data;string text=string.Concat(buffer?.AsArray().Select(v=>v.Value as string??throw new CadOperationException("sheet_binding_invalid","图纸来源记录格式异常。"))??Array.Empty<string>());
  // The 131072-character cap is checked on the joined text, before any parsing.
  if(text.Length>131072)throw new CadOperationException("sheet_binding_invalid","图纸来源关联记录过大，未继续执行。");
  // Any rule failure is raised as JsonException so that the catch below reports it with one error
  // code. At most two records are accepted, and each needs a nonempty row id, a flange or bolts
  // source, at least one valid handle, a version and a positive quantity.
  try{SheetSourceBinding[] values=JsonSerializer.Deserialize<SheetSourceBinding[]>(text)??throw new JsonException();if(values.Length>2||values.Any(b=>b is null||b.RowId==Guid.Empty||(b.Source!="flange"&&b.Source!="bolts")||b.Handles is not {Length:>0}||b.Handles.Any(h=>!ExtendedDrawingTools.ValidHandle(h))||string.IsNullOrWhiteSpace(b.Version)||b.Quantity<=0))throw new JsonException();return values;}
  catch(JsonException){throw new CadOperationException("sheet_binding_invalid","图纸来源关联记录无法读取。请核对图纸。");}
 }
 internal static void Write(Database db,Transaction tx,IReadOnlyList<SheetSourceBinding> bindings)
 {
  // Nothing is created when the key already exists. Otherwise a 250-character JSON text is stored
  // as values of 120, 120 and 10 characters.
  DBDictionary named=(DBDictionary)tx.GetObject(db.NamedObjectsDictionaryId,OpenMode.ForWrite);if(named.Contains(Key))throw new CadOperationException("sheet_binding_existing","当前图纸已有来源关联，未覆盖。");
  using Xrecord record=new();named.SetAt(Key,record);tx.AddNewlyCreatedDBObject(record,true);var chunks=new List<TypedValue>();string json=JsonSerializer.Serialize(bindings);for(int offset=0;offset<json.Length;offset+=120)chunks.Add(new TypedValue(1,json.Substring(offset,Math.Min(120,json.Length-offset))));using ResultBuffer buffer=new(chunks.ToArray());record.Data=buffer;
 }
}
