/*
 * The registry of every public tool the assistant can send to the CAD plug-in. Definitions lists
 * each tool id with its Chinese display name, its argument record and whether it changes the
 * drawing; the plug-in adds its three internal ids itself, so they stay out of this list.
 * Validate runs the same id-to-decoder mapping the plug-in runs before execution and discards
 * the decoded records. Schema builds a JSON object schema from a tool's argument record by
 * reflection, with the decoders' camelCase names and JsonRequired members, and keeps it.
 * HasDuplicateFields finds a repeated property name in any object at any depth.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RenvaTro.Domain;

public static class ToolCatalog
{
    /// <summary>
    /// The argument type of tools whose only valid payload is an empty object.
    /// </summary>
    private sealed record NoArguments;

    /// <summary>
    /// The order here is the order /help shows. Edit and extended drawing names are taken from
    /// their own registries, so a label is written in one place only.
    /// </summary>
    public static IReadOnlyList<ToolDefinition> Definitions { get; } = Array.AsReadOnly<ToolDefinition>(
    [
        new("draw.line", "直线", typeof(DrawLineArguments), true),
        new("draw.circle", "圆", typeof(DrawCircleArguments), true),
        new("draw.rectangle", "矩形", typeof(DrawRectangleArguments), true),
        new("draw.polyline", "多段线", typeof(DrawPolylineArguments), true),
        new("draw.arc", "圆弧", typeof(DrawArcArguments), true),
        new("draw.path", "连续线弧轮廓", typeof(DrawPathArguments), true),
        .. ExtendedDrawingTools.Definitions.Select(item => new ToolDefinition(item.Id, item.DisplayName, item.Id switch
        {
            "draw.point" => typeof(PointArguments),
            "draw.xline" => typeof(XlineArguments),
            "draw.ellipse" => typeof(EllipseArguments),
            "draw.spline" => typeof(SplineArguments),
            "draw.donut" => typeof(DonutArguments),
            "draw.hatch" => typeof(HatchArguments),
            "draw.text" or "draw.mtext" => typeof(TextArguments),
            "draw.parallel" or "draw.perpendicular" => typeof(RelationArguments),
            _ => typeof(OffsetArguments)
        }, true)),
        .. EditingTools.Definitions.Select(item => new ToolDefinition(item.Id, item.Label, item.Id switch
        {
            "edit.move" or "edit.copy" => typeof(MoveArguments),
            "edit.rotate" => typeof(RotateArguments),
            "edit.mirror" => typeof(MirrorArguments),
            "edit.scale" => typeof(ScaleArguments),
            "edit.delete" => typeof(DeleteArguments),
            "edit.trim" => typeof(TrimArguments),
            "edit.extend" => typeof(ExtendArguments),
            _ => typeof(CornerArguments)
        }, true)),
        new("cad.selection.read", "选择", typeof(NoArguments), false),
        new("gb.layers.setup", "图层", typeof(NoArguments), true),
        new("gb.dimensions.setup", "标注样式", typeof(NoArguments), true),
        new("dim.linear", "线性标注", typeof(LinearDimensionArguments), true),
        new("dim.selected", "选中标注", typeof(SelectedDimensionArguments), true),
        new("dim.tolerance", "尺寸公差", typeof(DimensionToleranceArguments), true),
        new("annot.roughness", "粗糙度", typeof(SelectedRoughnessArguments), true),
        new("annot.datum", "基准", typeof(SelectedDatumArguments), true),
        new("annot.gtol", "形位公差", typeof(SelectedGeometricArguments), true),
        new("frame.geometry.create", "图框几何", typeof(FrameOptions), true),
        new("frame.geometry.modify", "修改图框", typeof(FramePatch), true),
        new("frame.geometry.read", "读取图框", typeof(NoArguments), false),
        new("title.draft.read", "读取标题栏", typeof(NoArguments), false),
        new("title.draft.write", "写入标题栏", typeof(DraftTitleWriteArguments), true),
        new("bom.read", "读取明细表", typeof(NoArguments), false),
        new("bom.add", "明细行新增", typeof(BomRowDraft), true),
        new("bom.update", "明细行更新", typeof(BomUpdateArguments), true),
        new("bom.delete", "明细行删除", typeof(BomDeleteArguments), true),
        new("bom.table.draw", "明细表", typeof(NoArguments), true),
        new("bom.table.save", "明细表保存", typeof(BomTableSaveArguments), true),
        new("bom.consistency.check", "明细一致性检查", typeof(NoArguments), false),
        new("bom.consistency.repair", "明细一致性修复", typeof(NoArguments), true),
        new("bom.balloons.order", "序号按位置重排", typeof(BomOrderArguments), true),
        new("drawing.plate.create", "参数化板件", typeof(PlateDrawingArguments), true),
        new("drawing.profile.create", "型材", typeof(ProfileDrawingArguments), true),
        new("drawing.bend.create", "钣金折弯件", typeof(BendDrawingArguments), true),
        new("drawing.revolve.create", "参数化回转体", typeof(RevolveDrawingArguments), true),
        new("drawing.assembly.bolted", "螺栓连接装配图", typeof(BoltedJointArguments), true),
        new("drawing.part.update", "参数化零件修改", typeof(ParametricPartUpdate), true),
        new("drawing.part.read", "读取参数化零件", typeof(NoArguments), false),
        new("drawing.sheet.create", "关联图纸", typeof(SheetDrawingArguments), true),
        new("drawing.sheet.inspect", "关联图纸检查", typeof(SheetProbeArguments), false),
        new("drawing.sheet.detail", "关联图纸尺寸", typeof(SheetDetailArguments), true),
        new("drawing.sheet.information", "关联图纸信息", typeof(SheetInformationArguments), true),
        new("drawing.sheet.views", "关联图纸视图", typeof(SheetViewsArguments), true),
        new("drawing.sheet.capabilities", "关联图纸能力", typeof(SheetCapabilityArguments), false),
        new("example.flange.create", "法兰二维示例", typeof(FlangeExampleArguments), true),
        new("standard.builtin.insert", "目录标准件", typeof(BuiltInPartInsertArguments), true),
        new("standard.builtin.row", "标准件组", typeof(PartRowArguments), true)
    ]);

    /// <summary>
    /// The plug-in's own decoder switch with the decoded records discarded. Ids that no arm names
    /// fall to ExtendedDrawingTools, which refuses an unknown id as tool_not_registered; the
    /// plug-in's internal ids are therefore refused here too.
    /// </summary>
    public static ToolArgumentValidation Validate(string toolId, JsonElement? arguments)
    {
        try
        {
            return toolId switch
            {
                "drawing.plate.create" => PlateDrawingTools.Decode(arguments, out _),
                "drawing.profile.create" => ProfileDrawingTools.Decode(arguments, out _),
                "drawing.bend.create" => BendDrawingTools.Decode(arguments, out _),
                "drawing.assembly.bolted" => BoltedJoint.Decode(arguments, out _),
                "drawing.revolve.create" => RevolveDrawingTools.Decode(arguments, out _),
                "drawing.part.update" => ParametricPartTools.Decode(arguments, out _),
                "drawing.part.read" or "drawing.sheet.capabilities" or "gb.layers.setup" => GbLayerSetupTool.Validate(arguments),
                "drawing.sheet.create" or "drawing.sheet.inspect" => SheetDrawingTools.Decode(toolId, arguments, out _, out _),
                "drawing.sheet.detail" => SheetDetails.Decode(arguments, out _),
                "drawing.sheet.information" => SheetInformation.Decode(arguments, out _),
                "drawing.sheet.views" => SheetViews.Decode(arguments, out _),
                "example.flange.create" => WelcomeExamples.DecodeFlange(arguments),
                "standard.builtin.insert" => BuiltInStandardParts.Decode(arguments, out _),
                "standard.builtin.row" => StandardPartRowTool.Decode(arguments, out _),
                "title.draft.write" or "title.draft.read" => DraftTitleTools.Decode(toolId, arguments, out _),
                _ when BomTools.Contains(toolId) => BomTools.Decode(toolId, arguments, out _),
                "draw.line" => DrawLineTool.Decode(arguments, out _),
                "draw.circle" => DrawCircleTool.Decode(arguments, out _),
                "draw.rectangle" => DrawRectangleTool.Decode(arguments, out _),
                "draw.polyline" => DrawPolylineTool.Decode(arguments, out _),
                "draw.path" => DrawPathTool.Decode(arguments, out _),
                "draw.arc" => DrawArcTool.Decode(arguments, out _),
                "gb.dimensions.setup" or "dim.linear" => DimensionTools.Decode(toolId, arguments, out _),
                "dim.selected" => SelectedDimensionTool.Decode(arguments, out _),
                "dim.tolerance" => AnnotationTools.Decode(arguments, out DimensionToleranceArguments? _),
                "annot.roughness" => AnnotationTools.Decode(arguments, out SelectedRoughnessArguments? _),
                "annot.datum" => AnnotationTools.Decode(arguments, out SelectedDatumArguments? _),
                "annot.gtol" => AnnotationTools.Decode(arguments, out SelectedGeometricArguments? _),
                _ when FrameTools.Contains(toolId) => FrameTools.Decode(toolId, arguments, out _, out _),
                _ when toolId == EditingTools.ReadSelectionId || EditingTools.Contains(toolId) => EditingTools.Decode(toolId, arguments, out _),
                _ => ExtendedDrawingTools.Decode(toolId, arguments, out _)
            };
        }
        // An undefined element (a default JsonElement) carries no payload at all, and the decoders
        // throw on reading it; it is reported as missing like a null payload.
        catch (InvalidOperationException)
        {
            return ToolArgumentValidation.Invalid("missing_arguments", "缺少工具参数。");
        }
    }

    private static readonly ConcurrentDictionary<string, JsonElement> Schemas = new(StringComparer.Ordinal);

    /// <summary>
    /// Callers check the id against Definitions first; an unknown id throws from Single. Each
    /// schema is built once and then served from the cache as an owned element.
    /// </summary>
    public static JsonElement Schema(string toolId) => Schemas.GetOrAdd(toolId, id =>
        JsonSerializer.SerializeToElement(Describe(Definitions.Single(t => t.Id == id).ArgumentType, [])));

    /// <summary>
    /// Follows the decoders' GeometryArguments.Options: camelCase names, JsonRequired members as
    /// required, and no unknown members. Only members a payload can set are listed. A type met
    /// again inside itself is described as a bare object.
    /// </summary>
    private static JsonObject Describe(Type type, HashSet<Type> open)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Boolean: return new() { ["type"] = "boolean" };
            case TypeCode.String: return new() { ["type"] = "string" };
            case TypeCode.SByte or TypeCode.Byte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64: return new() { ["type"] = "integer" };
            case TypeCode.Single or TypeCode.Double or TypeCode.Decimal: return new() { ["type"] = "number" };
        }
        if (type == typeof(object) || type == typeof(JsonElement) || typeof(JsonNode).IsAssignableFrom(type)) return new();
        var dictionary = Generic(type, typeof(IReadOnlyDictionary<,>)) ?? Generic(type, typeof(IDictionary<,>));
        if (dictionary is not null) return new() { ["type"] = "object", ["additionalProperties"] = Describe(dictionary[1], open) };
        var sequence = type.IsArray ? [type.GetElementType()!] : Generic(type, typeof(IEnumerable<>));
        if (sequence is not null) return new() { ["type"] = "array", ["items"] = Describe(sequence[0], open) };
        if (!open.Add(type)) return new() { ["type"] = "object" };
        var parameters = type.GetConstructors().SelectMany(c => c.GetParameters()).Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length > 0 || property.IsDefined(typeof(JsonIgnoreAttribute)) ||
                property.SetMethod?.IsPublic != true && !parameters.Contains(property.Name)) continue;
            var name = property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name
                ?? GeometryArguments.Options.PropertyNamingPolicy!.ConvertName(property.Name);
            if (properties.ContainsKey(name)) continue;
            properties[name] = Describe(property.PropertyType, open);
            if (property.IsDefined(typeof(JsonRequiredAttribute))) required.Add(name);
        }
        open.Remove(type);
        var schema = new JsonObject { ["type"] = "object", ["properties"] = properties };
        if (required.Count > 0) schema["required"] = required;
        schema["additionalProperties"] = false;
        return schema;
    }

    private static Type[]? Generic(Type type, Type definition) =>
        (type.IsGenericType && type.GetGenericTypeDefinition() == definition ? type : type.GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == definition))?.GetGenericArguments();

    /// <summary>
    /// Compares names ordinally, as the decoders' duplicate screens expect. Primitives, null and
    /// an undefined element have no properties and give false.
    /// </summary>
    public static bool HasDuplicateFields(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().GroupBy(p => p.Name, StringComparer.Ordinal).Any(g => g.Count() > 1)
            || element.EnumerateObject().Any(p => HasDuplicateFields(p.Value)),
        JsonValueKind.Array => element.EnumerateArray().Any(HasDuplicateFields),
        _ => false
    };
}
