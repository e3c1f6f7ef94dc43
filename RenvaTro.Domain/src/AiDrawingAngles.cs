/*
 * Rewrites draw.arc steps in a planning JSON object. An arc that sweeps exactly ±360 degrees
 * becomes an equivalent draw.circle step, and every other arc gets both angles wrapped into [0,
 * 360). Any step that fails to parse or validate is left as it was.
 */
using System.Text.Json;using System.Text.Json.Nodes;
namespace RenvaTro.Domain;

/// <summary>Normalises planning arc angles; full-turn arcs become circles.</summary>
public static class AiDrawingAngles
{
 public static string Bind(string planJson)
 {
  // Wraps angles into [0, 360): -90 gives 270, 450 gives 90, and both 360 and -360 give 0. The
  // zero check also turns -0 into 0.
  static double Normalize(double value){var whole=value%360d;if(whole<0)return whole+360d;return whole==0?0d:whole;}
  if(planJson.Length>16384) return planJson;
  using var doc=JsonDocument.Parse(planJson,new(){MaxDepth=32});var root=doc.RootElement;
  if(root.ValueKind!=JsonValueKind.Object||ToolCatalog.HasDuplicateFields(doc.RootElement)) return planJson;
  var obj=JsonNode.Parse(planJson)!.AsObject(); if(obj["steps"] is not JsonArray steps) return planJson;
  bool changed=false;
  foreach(var node in steps)
   if(node is JsonObject step && step["toolId"] is JsonValue id && id.TryGetValue<string>(out var toolId) && toolId=="draw.arc" && step["arguments"] is JsonObject args)
   {
    DrawArcArguments? arc;try{arc=JsonSerializer.Deserialize<DrawArcArguments>(args,GeometryArguments.Options);}catch(JsonException){continue;}
    if(arc is null||!double.IsFinite(arc.StartDegrees)||!double.IsFinite(arc.EndDegrees))continue;var sweep=arc.EndDegrees-arc.StartDegrees;
    if(!double.IsFinite(sweep))continue;
    // The sweep is checked before wrapping, because wrapping 0 and 360 would make both angles 0.
    if(Math.Abs(sweep)==360){var circle=new DrawCircleArguments(arc.Center,arc.Radius,arc.Layer,arc.Purpose);
     if(DrawCircleTool.Validate(circle).Valid){step["toolId"]="draw.circle";step["arguments"]=JsonNode.Parse(DrawCircleTool.Encode(circle).GetRawText());changed=true;}continue;}
    var normalized=arc with{StartDegrees=Normalize(arc.StartDegrees),EndDegrees=Normalize(arc.EndDegrees)};
    if(!DrawArcTool.Validate(normalized).Valid||normalized==arc)continue;step["arguments"]=JsonNode.Parse(DrawArcTool.Encode(normalized).GetRawText());changed=true;
   }
  // Returns the input string unchanged when nothing was rewritten, so its original formatting
  // survives.
  return changed?obj.ToJsonString():planJson;
 }
}
