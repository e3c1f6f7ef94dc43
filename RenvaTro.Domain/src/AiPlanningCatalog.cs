/*
 * Derives the planner's view of the tool catalog. Definitions is a fixed allow-list filtered from
 * ToolCatalog.Definitions. Schemas turns each allowed tool's JSON schema into a PlanningToolSchema
 * without selectionId, and Rules holds the fixed planning instructions. Allows and the AllowsBatch
 * overloads decide which tool ids a plan may use and which may share a batch.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTro.Domain;

/// <summary>Maps the editable tool definitions to model-facing planning schemas.</summary>
public static class AiPlanningCatalog
{
 /// <summary>
 /// Built once at type initialisation. All draw.* tools are admitted except parallel, perpendicular
 /// and offset, and the named editing, annotation and dimension sets are included whole.
 /// </summary>
 public static IReadOnlyList<ToolDefinition> Definitions { get; } = Array.AsReadOnly(ToolCatalog.Definitions
  .Where(t=>t.Id is "drawing.plate.create"or"drawing.profile.create"or"drawing.bend.create"or"drawing.revolve.create"or"drawing.part.update"
   ||t.Id.StartsWith("draw.",StringComparison.Ordinal)&&t.Id is not("draw.parallel"or"draw.perpendicular"or"draw.offset")
   ||EditingTools.Contains(t.Id)||t.Id=="dim.selected"||AnnotationTools.Contains(t.Id)
   ||t.Id is"example.flange.create"or"standard.builtin.insert"or"drawing.sheet.create"or"gb.layers.setup"
   ||DimensionTools.Contains(t.Id)
   ||t.Id is"frame.geometry.create"or"frame.geometry.modify"or"frame.geometry.read"or"title.draft.read"or"title.draft.write"
    or"bom.read"or"bom.add"or"bom.table.draw"or"bom.consistency.check")
  .ToArray());

 /// <summary>
 /// Every access re-parses and re-serialises each schema and returns a new array.
 /// </summary>
 public static IReadOnlyList<PlanningToolSchema> Schemas => Definitions.Select(t=>
 {
  var node=JsonNode.Parse(ToolCatalog.Schema(t.Id).GetRawText())!.AsObject();
  if(ToolPlanFactory.RequiresSelection(t.Id))
  {
   // For selection-based tools, selectionId is removed from both properties and required. This
   // matches the rule that selectionId is injected locally and must be omitted.
   node["properties"]?.AsObject().Remove("selectionId");
   if(node["required"] is JsonArray required)
    foreach(var value in required.Where(v=>v?.ToString()=="selectionId").ToArray())required.Remove(value);
  }
  return new PlanningToolSchema(t.Id,t.Name,JsonSerializer.SerializeToElement(node));
 }).ToArray();

 /// <summary>
 /// Holds the Chinese planning instructions. They cover building a sheet with drawing.sheet.create,
 /// the required flange parameters, automatic section and detail views, the bill of materials,
 /// balloons, technical requirements and title-block fields. They also tell the model to ask once
 /// for every truly missing parameter instead of guessing.
 /// </summary>
 public static string Rules => "图框、标题栏与任意尺寸的均布孔法兰组合请用单个drawing.sheet.create；frame.scale为1:N的N，frame.draftTitle=true；title使用DWG_NAME、DWG_CODE、DESIGNER等TAG。flange必须明确center、outerDiameter、innerDiameter、holeCount、holeDiameter、pitchDiameter；缺分布圆直径必须询问，不能猜。只画圆形视图可省略thickness；给出thickness时，程序自动在圆形视图左侧画A—A全剖主视图（轴线水平，孔按国标简化画法转到剖切面上，不画虚线），不需要填写views.section，sideTopY已不再使用，不要填写。用户显式坐标不改变。模型毫米尺寸不缩放。需要主要尺寸时dimensions={}，程序在剖视上标外径、内径和厚度，在圆形视图上标通孔数量与孔径、分布圆；scale默认继承图框。需要孔位螺栓时bolts={partId:目录完整ID,view:end}，数量和位置从孔组推导；必须先确认长度，M12可选40、50、60mm，不得猜测。view=end明确表示螺栓头端视布置示意并保留孔轮廓，不是侧视装配；侧视装配要求目前须先说明能力缺口。内部detail/inspect/information/views工具不能由AI直接调用，实体证据由程序注入。明细表、球标和技术要求用同一个drawing.sheet.create的information字段：items数组，每项source为flange或bolts，row为BomRowDraft（sequence、code、name、quantity、material、unitWeight、totalWeight、remark）。数量可留空由程序按实际实体填写；填写时必须为法兰1或螺栓孔数。balloons=true按明细来源自动放置关联球标，除非用户给出位置，否则不要生成balloonPosition；交给程序自动避让。balloonPosition为首选位置，冲突时程序会在附近寻找空位，保持引出锚点不变。technicalRequirements为每条一项的字符串数组，程序自动编号、换行；technicalPosition是首选左上角，除非用户提供否则省略，程序按实际文字范围自动换位避让；technicalWidth为纸面毫米首选宽度默认80，放不下时程序尝试其他宽度换行，textHeight默认3.5。不得把图框坐标当作纸面注释宽度，不主动猜测位置和字高。文字与字高不会自动删减或缩小。材料、质量没有数据时留空，不猜测。已有球标创建及关联能力已通过此组合工具接入，不能称其不存在。标题栏COMPANY、DWG_NAME、DWG_CODE、MATERIAL、WEIGHT、SHEET_TOTAL、PAGE_INDEX、DESIGNER、DATE、PROOFREADER、PROOFREADER_DATE、CHECKER、CHECKER_DATE、STANDARDIZER、STANDARDIZER_DATE、PROCESS、PROCESS_DATE、APPROVER、APPROVER_DATE都可填写静态文字；“见明细表”“待核算”和页数不是动态字段，不应拒绝。SCALE由frame.scale自动生成，不写title.SCALE。附加栏须frame.additional=true。已知参数化法兰的径向向视按需接入：views={projection:first,directional:{name:B,angleDegrees:0}}。圆形视图是沿法兰轴线观察的正面，A—A全剖主视图在其左侧，采用第一角布局；必须提供thickness。向视方向角为在圆形正面从+X逆时针转到观察者方向，0度从+X看向零件，90度从+Y；程序计算孔位投影，不由模型拼线。directional.center是厚度矩形的中心；省略时自动置于圆形视图下方，实际位置在视图记录中保存。不要添加任意零件视图，视图名称、符号和尺寸归属由程序建立，注释比例继承图框。第一角视图以这个已知法兰定义为限，不承诺任意零件或CAD原生编辑后自动更新。有厚度时A—A全剖主视图由程序自动生成：剖切线过轴心，剖切符号画在圆形视图上，只填充真实材料区域，不表示螺栓装配剖切；用户要求“A-A剖视”即指这张图，不另画第二张。局部放大用views.detail={name:Ⅰ,holeIndex:1,radius:20,scale:1,center:{x:900,y:1000}}，holeIndex必须由用户明确，从首孔开始1至孔数；radius是圆形视图的模型毫米裁剪半径，可省略按程序默认，scale是局部1:N中的N（0.5表示2:1），必须小于图框的N，center是放大图中心。程序裁剪圆形视图的圆弧和中心线并按独立比例放大，保留真实尺寸标注，不放大螺栓或伪造倒角细节。向视与剖视使用不同字母，例如B向视与A—A，缺目标孔或剖切方向须集中询问，不猜测。非过轴线剖切、阶梯/半剖、任意零件剖视、螺栓装配剖视或其他部位放大尚未接入；有这些需求时准确列出缺口，集中询问是否先完成现有部分，不虚报完成，也不把多行技术文字或静态标题字段误判为不支持。长命令须按用户整段需求完整覆盖图框、标题栏、视图、尺寸、螺栓、明细、球标和技术要求，不能省略后半段。缺关键参数时一次列出全部真正缺失项（分布圆、厚度、螺栓长度、剖切方向、放大目标孔），已提供的参数和排版默认不要重复问。后续补充与原请求合并，不只执行最后一句。只可使用提供的工具。编辑与选中标注只作用于本轮显式选择，selectionId由本地注入，请省略。不支持任意装配图或三维模型；图框draftTitle=true表示待审核标题栏草案，不能宣称GB审定。标准件只能使用本轮候选目录提供的准确ID，目录由程序按用户规格检索，不发送全库。未给出唯一规格或候选ID时集中追问，不猜ID、尺寸、标准号或采用近似规格。图框scale是1:N的N，模型保持真实毫米尺寸。标题栏只填写用户明确给出的字段，不猜材料、重量或签名。";

 public static readonly IReadOnlySet<string> CompilerGenerated = new HashSet<string>(StringComparer.Ordinal){"standard.builtin.row","draw.mtext"};
 /// <summary>
 /// standard.builtin.row is accepted even though it is not in Definitions.
 /// </summary>
 public static bool Allows(string id)=>Definitions.Any(t=>t.Id==id)||id=="standard.builtin.row";
 /// <summary>
 /// Besides individually batchable ids, any id passes when the batch holds only bom.add and at most
 /// one bom.table.draw. So [bom.add, bom.add, bom.table.draw] passes, two bom.table.draw entries
 /// fail, and an empty batch passes.
 /// </summary>
 public static bool AllowsBatch(string id,IReadOnlyCollection<string> batch)
  => AllowsBatch(id)||(batch.All(t=>t is"bom.add"or"bom.table.draw")&&batch.Count(t=>t=="bom.table.draw")<=1);
 /// <summary>
 /// An id must be allowed and must also be either a draw.* tool or one of the listed setup, insert,
 /// row or frame-creation ids.
 /// </summary>
 public static bool AllowsBatch(string id)=>Allows(id)&&(id.StartsWith("draw.",StringComparison.Ordinal)||id is"gb.layers.setup"or"gb.dimensions.setup"or"standard.builtin.insert"or"standard.builtin.row"or"frame.geometry.create");
}
