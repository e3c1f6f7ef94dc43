/*
 * Pairs each sheet view definition with its entity handles, and groups views with their flange
 * part and source version.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenvaTro.Domain;
using System.Text.Json;
namespace RenvaTro.AutoCAD;
internal sealed record SheetViewBinding(SheetViewDefinition View,string[] Handles);
internal sealed record SheetViewRecord(string Id,string Projection,ParametricFlange Part,string[] SourceHandles,string SourceVersion,SheetViewBinding[] Views);
