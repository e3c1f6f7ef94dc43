/*
 * Keeps the planner from choosing layers unless a user message asks for them. Without such a
 * request, draw-tool schemas lose their layer property. After planning, draw steps then have any
 * layer argument removed and a purpose filled in from the tool kind. When a layer request is
 * present, both the schemas and the plan pass through untouched.
 */
using System.Text.Json;using System.Text.Json.Nodes;using System.Text.RegularExpressions;
namespace RenvaTro.Domain;

/// <summary>Hides layer parameters on draw steps unless the request explicitly names layers; binding drops the layer and fills in the purpose.</summary>
public static class AiDrawingLayers
{
 /// <summary>
 /// Only user-role messages are checked, for the escaped character or the whole word layer or
 /// layers in any case. A match that runs past 100 ms throws RegexMatchTimeoutException.
 /// </summary>
 public static bool HasLayerRequest(IReadOnlyList<PlanningMessage> messages)
  => messages.Any(m=>m.Role=="user"&&System.Text.RegularExpressions.Regex.IsMatch(m.Content,"\u5c42|\\blayers?\\b",System.Text.RegularExpressions.RegexOptions.CultureInvariant|System.Text.RegularExpressions.RegexOptions.IgnoreCase,TimeSpan.FromMilliseconds(100)));
 public static IReadOnlyList<PlanningToolSchema> Schemas(IReadOnlyList<PlanningMessage> messages)
  => HasLayerRequest(messages)?AiPlanningCatalog.Schemas:AiPlanningCatalog.Schemas.Select(tool=>
  {
   if(!tool.Id.StartsWith("draw.",StringComparison.Ordinal))return tool;
   var obj=JsonNode.Parse(tool.Parameters.GetRawText())!.AsObject();obj["properties"]?.AsObject().Remove("layer");
   return tool with{Parameters=JsonSerializer.SerializeToElement(obj)};
  }).ToArray();
 public static string Bind(string planJson,IReadOnlyList<PlanningMessage> messages)
 {
  if(HasLayerRequest(messages)||planJson.Length>16384)return planJson;
  using var doc=JsonDocument.Parse(planJson,new(){MaxDepth=32});var root=doc.RootElement;
  if(root.ValueKind!=JsonValueKind.Object||ToolCatalog.HasDuplicateFields(doc.RootElement))return planJson;
  var obj=JsonNode.Parse(planJson)!.AsObject();if(obj["steps"] is not JsonArray steps)return planJson;
  // Gives the default purpose for each draw tool. Tools not listed give null, and their steps are
  // skipped.
  string? Purpose(string id)=>id switch{"draw.line" or"draw.path" or"draw.circle" or"draw.spline" or"draw.rectangle" or"draw.polyline" or"draw.arc" or"draw.ellipse" or"draw.donut"=>"outline",
   "draw.text" or"draw.mtext"=>"text","draw.hatch"=>"hatch","draw.xline"=>"aux","draw.point"=>"aux",_=>null};
  var changed=false;
  foreach(var node in steps)if(node is JsonObject step&&step["toolId"]is JsonValue tv&&tv.TryGetValue<string>(out var toolId)&&AiPlanningCatalog.Allows(toolId)&&toolId.StartsWith("draw.",StringComparison.Ordinal)&&step["arguments"]is JsonObject args&&Purpose(toolId)is {} expected)
  {
   // A step is left entirely untouched if its purpose or layer is present but is not a string. The
   // same happens when the layer policy rejects its purpose.
   if(args["purpose"] is {} rawPurpose){if(rawPurpose is not JsonValue pv||!pv.TryGetValue<string>(out _))continue;}
   var purpose=args["purpose"]?.GetValue<string>()??expected;if(!DrawingLayerPolicy.Resolve(null,purpose).Valid)continue;
   if(args["layer"] is {} rawLayer){if(rawLayer is not JsonValue lv||!lv.TryGetValue<string>(out _))continue;}
   changed|=args.Remove("layer");if(args["purpose"]==null){args["purpose"]=purpose;changed=true;}
  }
  return changed?obj.ToJsonString():planJson;
 }
}
