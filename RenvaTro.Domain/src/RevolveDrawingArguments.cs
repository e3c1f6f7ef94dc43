/*
 * Carries every setting for one revolved-part drawing as an immutable record; deserialization
 * fills the parameters from JSON, and any setting the JSON omits takes its constructor default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

/// <summary>
/// Deserialization throws when Segments is absent because of JsonRequired. Otherwise the frame and
/// dimensions are on by default, the parts list and balloons are off, and EndView starts as auto.
/// </summary>
public sealed record RevolveDrawingArguments([property: JsonRequired] RevolveSegment[] Segments,string Name="回转零件",string? Material=null,double Chamfer=0,RevolveBoltCircle? BoltCircle=null,RevolveKeyway[]? Keyways=null,string[]? Tech=null,string[]? Assumptions=null,string? Paper=null,double? Scale=null,CadPoint? Origin=null,bool Frame=true,bool Dimensions=true,Dictionary<string,string>? Title=null,string EndView="auto",string? Orientation=null,RevolveViewDefinition? Views=null,RevolveEndConstraint? EndConstraint=null,bool ExactTechnicalRequirements=false,PlatePartItem[]? Parts=null,bool Bom=false,bool Balloons=false,string? Roughness=null,RevolveDatum[]? Datums=null,RevolveGeometric[]? Geometric=null,RevolveRecess[]? Recesses=null,RevolveBoreKeyway? BoreKeyway=null,RevolveGear? Gear=null,RevolveEdge[]? Edges=null,PartDesign? Design=null,string? CenterHole=null);
