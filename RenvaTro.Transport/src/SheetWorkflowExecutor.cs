/*
 * Drives a flange drawing job as a chain of plugin tool calls and accepts a stage only when the
 * plugin returns a receipt that matches it. Create builds the stage plan. PreflightAsync checks
 * the session, the plugin capability version and the sheet layout. ExecuteAsync sends each stage
 * under a fresh request id. ValidateAsync, InspectAsync and VerifyCompletedAsync later probe those
 * ids again. The executor keeps two pieces of state: the request id last sent for each stage, and
 * the set of stages confirmed committed. Preflight and validation both change their behaviour
 * depending on that state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTro.Contracts;
using RenvaTro.Domain;
namespace RenvaTro.Transport;
// Ordered host for a flange drawing: sheet, geometry, views, dimensions, bolts, then information.
// An executed mutation is never claimed complete unless its exact request receipt validates afterwards.
public sealed class SheetWorkflowExecutor(SheetDrawingArguments arguments,Func<WorkflowTarget,CancellationToken,Task<CadStatus>> status,Func<WorkflowTarget,string,string,JsonElement,CancellationToken,Task<ToolExecutionResult>> send,Func<ToolExecutionResult,Task>? display=null):IWorkflowExecutor{
    /// <summary>
    /// A normalized copy of the constructor arguments that every stage and probe reads.
    /// </summary>
    readonly SheetDrawingArguments _arguments=Initial(arguments);
    /// <summary>
    /// Maps each stage id to the request id last sent for it. A retry replaces the earlier id, so
    /// later probes only look for the newest receipt.
    /// </summary>
    readonly Dictionary<string,string> _requests=[];
    /// <summary>
    /// Stages whose receipt matched, either right after execution or through InspectAsync.
    /// Preflight leaves these stages out of its layout probe.
    /// </summary>
    readonly HashSet<string> _committed=[];
    static SheetDrawingArguments Initial(SheetDrawingArguments arguments){
        // An encode and decode round trip gives a copy parsed the same way the create tool parses
        // it. A null result means the arguments could not be decoded, and construction fails.
        SheetDrawingTools.Decode("drawing.sheet.create",SheetDrawingTools.Encode(arguments),out var initial,out _);
        return SheetDetails.Canonical(SheetDetails.WithSection(initial??throw new ArgumentException("图纸参数无效。")));
    }
    /// <summary>
    /// Returns the four numbers only when every one is finite and ordered pairwise. For example,
    /// [0,0,420,297] is returned as is, while [10,0,5,5] gives null because 10 &gt; 5. A non-number
    /// entry becomes NaN and therefore also gives null.
    /// </summary>
    public static double[]?Extents(ToolExecutionResult capability){return!capability.Success||capability.Data is not {ValueKind:JsonValueKind.Object}d||!d.TryGetProperty("extents",out var e)||e.ValueKind!=JsonValueKind.Array||e.GetArrayLength()!=4?null:e.EnumerateArray().Select(v=>v.ValueKind==JsonValueKind.Number&&v.TryGetDouble(out var n)?n:double.NaN).ToArray() is var a&&a.All(double.IsFinite)&&a[0]<=a[2]&&a[1]<=a[3]?a:null;}
    public static DrawingWorkflow Create(WorkflowTarget target,SheetDrawingArguments args,string request,string?id=null){
        // The plan is built from validated, canonical arguments, so each stage's encoded
        // parameters follow the same normalization as the executor's own copy.
        if(SheetDrawingTools.Validate(args) is var v&&!v.Valid)throw new ArgumentException(v.Message);args=SheetDetails.Canonical(SheetDetails.WithSection(args));List<WorkflowStage>s=[];
        // Each stage encodes only its own parts and sets the unrelated parts to null. The views
        // and information stages receive the full arguments.
        if(args.Frame is not null)s.Add(new("sheet","建立图框并填写标题栏",WorkflowOperation.Sheet,[],[],[new("sheet.object","frame")],SheetDrawingTools.Encode(args with{Flange=null,Dimensions=null,Bolts=null,Information=null,Views=null})));
        // The flange depends on the sheet only when a frame stage exists. Without one it starts
        // with no prerequisites.
        if(args.Flange is not null)s.Add(new("flange","绘制法兰、均布孔和中心线",WorkflowOperation.Drawing,args.Frame is null?[]:["sheet"],args.Frame is null?[]:["sheet.object"],[new("flange.object","flange")],SheetDrawingTools.Encode(args with{Frame=null,Title=null,Dimensions=null,Bolts=null,Information=null,Views=null})));
        // The description picks the most specific view kind, in this order: detail, then
        // directional, then section, then plain association.
        if(args.Views is not null)s.Add(new("views",args.Views.Detail is not null?"生成A-A全剖主视图与局部放大":args.Views.Directional is not null?"生成A-A全剖主视图与向视图":args.Views.Section is not null?"生成A-A全剖主视图":"建立视图关联",WorkflowOperation.Drawing,["flange"],["flange.object"],[new("views.object","view-group")],SheetDrawingTools.Encode(args)));
        if(args.Dimensions is not null)s.Add(new("dimensions","标注法兰主要尺寸",WorkflowOperation.Annotations,args.Views is not null?["views"]:["flange"],args.Views is not null?["flange.object","views.object"]:["flange.object"],[new("dimensions.object","dimensions")],SheetDrawingTools.Encode(args with{Frame=null,Title=null,Information=null})));
        // Bolts run after the latest stage among dimensions, views and flange. The bolt count
        // shown comes from the flange's hole count.
        if(args.Bolts is not null)s.Add(new("bolts",$"按孔位布置{args.Flange!.HoleCount}个螺栓头端视示意",WorkflowOperation.Bolts,args.Dimensions is not null?["dimensions"]:args.Views is not null?["views"]:["flange"],["flange.object"],[new("bolts.object","part-group")],SheetDrawingTools.Encode(args with{Frame=null,Title=null,Information=null})));
        // Information runs last and consumes the output of every earlier stage, so it verifies
        // against everything produced before it.
        if(args.Information is not null)s.Add(new("information","填写明细表、关联球标与技术要求并核验",WorkflowOperation.Information,[s[^1].Id],[.. s.SelectMany(x=>x.Outputs).Select(o=>o.Id)],[new("information.object","information-group")],SheetDrawingTools.Encode(args)));
        return DrawingWorkflow.Create(request,[new("drawing","图纸",target,s)],id);
    }
    public async Task<WorkflowCheck> PreflightAsync(DrawingWorkflow plan,IReadOnlyList<WorkflowOutcome>selected,IReadOnlyDictionary<string,JsonElement>inputs,CancellationToken token){
        var context=await ValidateAsync(selected.Single(),[],token);if(!context.Allowed)return context;
        var capability=await send(selected.Single().Target,"drawing.sheet.capabilities",Guid.NewGuid().ToString("N"),SheetDrawingTools.Encode(new SheetCapabilityArguments()),token);
        if(!capability.Success)return new(false,capability.ErrorCode=="tool_not_registered"?"本次尺寸与螺栓工作流需要更新配套插件；请保存并关闭 AutoCAD，助手会自动安装更新，下次打开生效。尚未绘图。":capability.Message,capability.ErrorCode);
        // The minimum plugin version grows with the features requested. A section or detail needs
        // 6, other views need 5, information alone needs 4, and anything else needs 3. A job with
        // only a directional view therefore needs at least 5.
        var required=_arguments.Views?.Section is not null||_arguments.Views?.Detail is not null?6:_arguments.Views is not null?5:_arguments.Information is not null?4:3;
        // The capability reply must be a single object with no duplicate keys, no keys outside the
        // fixed set, and an integer version at or above the required level.
        if(capability.Data is not {ValueKind:JsonValueKind.Object}data||ToolCatalog.HasDuplicateFields(data)
            ||data.EnumerateObject().Any(p=>p.Name is not("version"or"extents"or"binaryHash"or"domainHash"or"contractsHash"or"transportHash"or"loadedPaths"))
            ||!data.TryGetProperty("version",out var version)||!version.TryGetInt32(out var level)||level<required)
            return new(false,"配套插件的图纸工作流能力尚未确认，请保存并关闭CAD等待自动更新；尚未绘图。","sheet_capability_invalid");
        // On a resumed run the probe leaves out parts that are already drawn, so committed frame,
        // title or views do not fail the layout check a second time.
        var layout=_committed.Contains("sheet")?_arguments with{Frame=null,Title=null}:_arguments;
        if(_committed.Contains("views"))layout=layout with{Views=null};
        var probe=await send(selected.Single().Target,"drawing.sheet.inspect",Guid.NewGuid().ToString("N"),SheetDrawingTools.Encode(new SheetProbeArguments(layout,null)),token);
        if(probe.ErrorCode=="tool_not_registered")return new(false,"当前配套插件需要更新；请保存并关闭 AutoCAD，助手会自动安装更新，下次打开生效。本次尚未绘图。",probe.ErrorCode);
        // The failure message says whether nothing has been drawn yet or whether completed stages
        // are being kept.
        return new(probe.Success,probe.Success?probe.Message:probe.Message+(_committed.Count==0?" 本次排版预检未通过，尚未开始绘图。":" 已完成阶段保留；本次尚未发送后续绘图。"),probe.ErrorCode);
    }
    public async Task<WorkflowCheck> ValidateAsync(WorkflowOutcome outcome,IReadOnlyList<WorkflowObject>existing,CancellationToken token){
        var now=await status(outcome.Target,token);
        // The session, process, document and idle readiness must all still match the target. Any
        // drift stops the next stage before it is sent.
        if(now.SessionId!=outcome.Target.SessionId||now.ProcessId!=outcome.Target.ProcessId||now.Document?.Id!=outcome.Target.DocumentId||now.Readiness!=CadReadiness.Ready)return new(false,"活动图纸、会话或空闲状态已变化；后续阶段未执行。","workflow_context_changed");
        // An object id such as "flange.object" yields the key "flange", which is its stage id.
        // Each prerequisite is probed by its exact request id, and the receipt id, version and
        // handle order must all be unchanged.
        foreach(var obj in existing){var stageId=obj.Id[..obj.Id.LastIndexOf('.')];if(!_requests.TryGetValue(stageId,out var exact))return new(false,"缺少本次CAD会话提交证据，请检查图纸后重新建立任务。");var probe=await send(outcome.Target,"drawing.sheet.inspect",Guid.NewGuid().ToString("N"),SheetDrawingTools.Encode(new SheetProbeArguments(null,exact)),token);if(!probe.Success)return new(false,probe.Message,probe.ErrorCode);var receipt=Decode(probe);if(receipt.ReceiptId!=exact||receipt.Version!=obj.Version||!receipt.Handles.SequenceEqual(obj.Handles))return new(false,"前置对象证据已变化；后续阶段未执行。");}
        return new(true,"",null);
    }
    public async Task<WorkflowCheck>VerifyCompletedAsync(WorkflowOutcome outcome,IReadOnlyList<WorkflowObject>objects,CancellationToken token){
        var expected=outcome.Stages.SelectMany(static s=>s.Outputs).Select(static o=>o.Id).ToHashSet(StringComparer.Ordinal);
        // Every output declared by the plan must appear among the objects before they are probed
        // again.
        if(expected.Any(id=>!objects.Any(o=>o.Id==id)))return new(false,"缺少阶段成果证据，不能报告全部完成。","sheet_evidence_missing");
        var final=await ValidateAsync(outcome,objects,token);
        return final.Allowed?new(true,$"已核验{expected.Count}组实际成果：图框、几何、视图、尺寸及本任务请求的图纸信息。"):final;
    }
    public async Task<WorkflowStageResult>ExecuteAsync(WorkflowStageRequest request,CancellationToken token){
        // The id is stored before sending. If the send result is lost, InspectAsync can still look
        // up the receipt for this exact attempt.
        var id=Guid.NewGuid().ToString("N");_requests[request.Stage.Id]=id;
        var tool="drawing.sheet.create";var parameters=request.Stage.Parameters;
        if(request.Stage.Id=="views"){
            // Views must reference the flange request id so they are tied to this job's flange
            // rather than to some other geometry.
            if(!_requests.TryGetValue("flange",out var flange))return new(WorkflowResultKind.NotApplied,"缺少本任务法兰证据，未建立视图关联。",null,null,false,"flange_receipt_missing");
            parameters=SheetDrawingTools.Encode(new SheetViewsArguments(_arguments,flange));tool="drawing.sheet.views";
        }
        else if(request.Stage.Id=="information"){
            // Information tolerates missing receipts for optional stages. Any id that was never
            // recorded is passed as null.
            _requests.TryGetValue("flange",out var flange);_requests.TryGetValue("bolts",out var bolts);_requests.TryGetValue("dimensions",out var dims);_requests.TryGetValue("views",out var views);
            parameters=SheetDrawingTools.Encode(new SheetInformationArguments(_arguments,flange,bolts,dims,views));tool="drawing.sheet.information";
        }
        else if(request.Stage.Id is "dimensions"or"bolts"){
            if(!_requests.TryGetValue("flange",out var flange))return new(WorkflowResultKind.NotApplied,"缺少本任务法兰证据，未执行标注或螺栓。",null,null,false,"flange_receipt_missing");
            // The stage parameters, which leave out frame, title and information, are read back
            // into typed arguments so they can be wrapped with the receipt ids.
            var sheet=JsonSerializer.Deserialize<SheetDrawingArguments>(parameters,new JsonSerializerOptions(JsonSerializerDefaults.Web))!;_requests.TryGetValue("views",out var views);
            parameters=SheetDrawingTools.Encode(new SheetDetailArguments(sheet,flange,request.Stage.Id=="dimensions",request.Stage.Id=="bolts",views));tool="drawing.sheet.detail";
        }
        var result=await send(request.Outcome.Target,tool,id,parameters,token);if(!result.Success)return new(WorkflowResultKind.NotApplied,result.Message,null,null,false,result.ErrorCode);
        // A successful reply whose receipt belongs to another request is treated as corrupt data
        // and throws. It is not reported as not applied.
        var receipt=Decode(result);if(receipt.ReceiptId!=id)throw new InvalidDataException("阶段提交身份不一致。");
        _committed.Add(request.Stage.Id);
        // The display is counted as refreshed unless the plugin's message reports an unfinished
        // refresh or the optional display callback throws. Any exception from that callback is
        // swallowed and only marks the refresh as incomplete.
        var refreshed=!result.Message.Contains("显示刷新未完成",StringComparison.Ordinal);
        if(display is not null){try{await display(result);}catch(Exception){refreshed=false;}}
        return Evidence(request,result,receipt,refreshed);
    }
    public async Task<WorkflowInspection>InspectAsync(WorkflowStageRequest request,CancellationToken token){
        // A stage never sent by this executor cannot be confirmed either way.
        if(!_requests.TryGetValue(request.Stage.Id,out var id))return new(WorkflowInspectionKind.Unknown,null);
        var result=await send(request.Outcome.Target,"drawing.sheet.inspect",Guid.NewGuid().ToString("N"),SheetDrawingTools.Encode(new SheetProbeArguments(null,id)),token);
        if(!result.Success)return new(WorkflowInspectionKind.Unknown,null);var receipt=Decode(result);if(receipt.ReceiptId!=id)return new(WorkflowInspectionKind.Unknown,null);
        // A matching receipt proves the earlier attempt was committed, even if its reply was never
        // received.
        _committed.Add(request.Stage.Id);return new(WorkflowInspectionKind.Committed,Evidence(request,result,receipt,false));
    }
    /// <summary>
    /// The receipt must decode without unknown members and must have at least one handle, with
    /// every handle valid, and a non-blank version. Anything else throws.
    /// </summary>
    static SheetReceipt Decode(ToolExecutionResult result)=>result.Data is {}d?JsonSerializer.Deserialize<SheetReceipt>(d,new JsonSerializerOptions(JsonSerializerDefaults.Web){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow})is {Handles.Length:>0}r&&r.Handles.All(static h=>ExtendedDrawingTools.ValidHandle(h))&&!string.IsNullOrWhiteSpace(r.Version)?r:throw new InvalidDataException("阶段实体回执缺失。"):throw new InvalidDataException("阶段实体回执缺失。");
    /// <summary>
    /// Each stage is expected to declare exactly one output. The receipt's handles and version
    /// become that output's evidence.
    /// </summary>
    static WorkflowStageResult Evidence(WorkflowStageRequest request,ToolExecutionResult result,SheetReceipt receipt,bool refreshed)=>new(WorkflowResultKind.Completed,result.Message,[new(request.Stage.Outputs.Single().Id,request.Stage.Outputs.Single().Kind,request.Outcome.Target,receipt.Handles,receipt.Version)],null,refreshed);
}
