/*
 * Turns a failure code plus its raw message into one chat-ready Chinese sentence of reason, next
 * step and outcome. Present is the entry point: it switches on the code, takes the reason from the
 * raw message with Reason, which strips outcome tails and advice clauses using time-bounded
 * regexes, chooses a next step and passes both to Compose. Codes starting with invalid_ go through
 * Parameters, which rewrites English parameter paths into drafting terms with Plain and the Words
 * table. Outcome picks the closing phrase, and codes not named here return the message unchanged.
 */
using System;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain;

// Failures shown to the user: each is composed of the reason, a concrete next step and the
// outcome (whether the drawing was touched).
public static class UserFailure
{
    // The fixed outcome phrases.
    public const string NotDrawn = "尚未绘图";
    /// <summary>
    /// Also used as a search key: a raw message that already contains this phrase keeps it as its
    /// outcome.
    /// </summary>
    public const string NotModified = "原图未修改";
    public const string Untouched = "图纸未改动";

    // Follow-up phrases a generator message may end with ("本次事务未提交…", "本阶段未提交…",
    // "本次尚未绘图…", …); they are cut before the reason is reused.
    //
    // Bounded: the patterns run on messages whose text is not under our control.
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// A match is replaced with "。" rather than removed, so the clause boundary survives for Advice
    /// to anchor on.
    /// </summary>
    private static readonly Regex Tail = new(
        @"[；;，,。]?\s*(?:本次事务未提交|事务未提交|本次尚未绘图|本次未绘图|尚未绘图|本阶段未提交|整组未执行|整组未修改|本组未插入|未更新表格|未更改既有表格|未同步|未替换|原图未修改|图纸没有被改动)[。]?",
        RegexOptions.CultureInvariant, Limit);
    // A trailing advice clause ("，请…" / "；可…") up to the end of the message.
    private static readonly Regex Advice = new(
        @"[，,；;。]\s*(?:请|可).*$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant, Limit);

    /// <summary>
    /// Clean strips trailing punctuation first, so the "。" added here never doubles up. A null
    /// outcome leaves out the bracketed ending entirely.
    /// </summary>
    public static string Compose(string reason, string next, string outcome = NotDrawn) =>
        $"原因：{Clean(reason)}。下一步：{Clean(next)}。"
        + (outcome is null ? "" : $"（{outcome}）");

    /// <summary>
    /// Trims whitespace at both ends, then strips any run of trailing full- or half-width stops,
    /// semicolons, commas and spaces.
    /// </summary>
    private static string Clean(string text) => text.Trim().TrimEnd('。', '；', ';', '.', '，', ',', ' ');

    // Just "what went wrong": drops the trailing outcome phrases and a trailing "请…/可…" advice
    // clause; falls back to the whole message when nothing would be left.
    public static string Reason(string message)
    {
        // Example: "X，请检查。本次尚未绘图。" becomes "X，请检查。" here, then Advice cuts "，请检查。", leaving "X".
        var text = Tail.Replace(message ?? "", "。");
        var cut = Advice.Replace(text, "");
        // A message that is nothing but tails and advice would clean to empty, so the untouched
        // message is used instead.
        return Clean(cut).Length > 0 ? Clean(cut) : Clean(message ?? "");
    }

    /// <summary>
    /// First match wins. A "原图未修改" message or invalid_part_update gives NotModified; an "unchanged"
    /// phrase or any pdf_ code gives Untouched; everything else gives NotDrawn.
    /// </summary>
    private static string Outcome(string code, string message) =>
        message.Contains(NotModified, StringComparison.Ordinal) || code == "invalid_part_update" ? NotModified :
        message.Contains("图纸没有被改动", StringComparison.Ordinal) || message.Contains("未改动", StringComparison.Ordinal)
            || code.StartsWith("pdf_", StringComparison.Ordinal) ? UserFailure.Untouched : NotDrawn;

    // The user-facing form of a refusal as it reaches the chat: what is wrong and what to change,
    // ending in whether anything was drawn. Idempotent (already-composed text passes through) and
    // inert for codes this class does not name, so a path that already has its own words keeps them.
    public static string Present(string? code, string message)
    {
        message ??= "";
        // Compose output always starts with "原因：", so text that has already been presented passes
        // through unchanged.
        if (code is null || message.StartsWith("原因：", StringComparison.Ordinal)) return message;
        switch (code)
        {
            case "sheet_layout_conflict":
                // The next step depends on whether the message mentions 配件; otherwise the shared
                // bigger-sheet advice is used.
                return Compose(Reason(message),
                    message.Contains("配件", StringComparison.Ordinal) ? "改用更大图幅，或减少配件数量后重发" : BiggerSheet,
                    Outcome(code, message));
            case "layer_locked":
                // The chained replaces normalise the wording: "已锁定" becomes "被锁定", the second
                // replace turns that into "被被锁定", and the last one collapses it back to "被锁定".
                return Compose(Reason(message).Replace("已锁定", "被锁定").Replace("锁定", "被锁定").Replace("被被", "被"),
                    "在图层管理器里解锁后重发", Outcome(code, message));
            // The CAD app was busy or not connected: cancel the command, resend.
            case "cad_not_ready":
            case "cad_not_ready_after_planning":
                // The raw message is ignored; both codes get the same fixed text.
                return Compose("AutoCAD 正在执行命令或没有连接",
                    "按 Esc 结束当前命令，确认图纸已打开后重发", NotDrawn);
            case "bom_existing_data":
                // Refuse to write a second parts list over the existing one.
                return Compose("这张图纸已经有明细表，本次不会覆盖它",
                    "新建图纸再画，或去掉“明细表、球标”的要求", NotDrawn);
            case "frame_ambiguous":
                // Only the parts-list case is rephrased; anything else passes through.
                if (message.Contains("明细表", StringComparison.Ordinal))
                    return Compose("这张图纸已经有一张带标题栏的零件图，明细表不知道对齐哪个标题栏",
                        "新建图纸再画，或去掉“明细表、球标”的要求", NotDrawn);
                // Falls to the final return, and since this code does not start with invalid_, the
                // raw message is returned unchanged.
                break;
            case "pdf_unsaved":
                return Compose(message.Contains("文件夹", StringComparison.Ordinal) ? "找不到图纸所在的文件夹，PDF 没有存放位置" : "图纸还没保存过，PDF 没有存放位置",
                    "先保存 DWG（Ctrl+S），再发“/导出pdf”", Untouched);
            case "pdf_failed":
                // Keep the failing step, lead with the repair.
                var step = Regex.Match(message, @"步骤：(?<s>[^；;）)]+)", RegexOptions.CultureInvariant, Limit);
                // The step is the text after "步骤：" up to the first semicolon or closing bracket.
                // With no match, the step note is left out.
                return Compose($"AutoCAD 打印 PDF 没有完成{(step.Success ? $"（步骤：{step.Groups["s"].Value.Trim()}）" : "")}",
                    "关掉打开着的打印或另存对话框后重试；仍然失败就把诊断日志发给开发", Untouched);

            case "drawing_feature_missing":
            case "builtin_feature_missing":
            case "plate_geometry_mismatch":
            case "revolve_geometry_mismatch":
            case "profile_geometry_mismatch":
                // All drawing-internal (feature check or self-check): pair the reason with a nudge + outcome.
                return Compose($"程序画完自检时发现图形与参数不一致（{Reason(message)}），已整体撤回",
                    "直接重发一次；仍然出现就把诊断日志发给开发",
                    message.Contains(NotModified, StringComparison.Ordinal) ? NotModified : NotDrawn);
            case "bom_text_overflow":
                // If the message names no field, Value is empty and maps to "文字". Unknown field
                // names are shown as they stand.
                var field = Regex.Match(message, @"字段“(?<f>[^”]+)”", RegexOptions.CultureInvariant, Limit).Groups["f"].Value;
                var label = field switch
                {
                    "name" => "名称",
                    "code" => "代号",
                    "material" => "材料",
                    "remark" => "备注",
                    "quantity" => "数量",
                    "" => "文字",
                    _ => field,
                };
                // For the name field, the next step asks for a shorter 零件名称 instead of just the
                // column label.
                return Compose(
                    $"明细表“{label}”一栏文字太长，放不进格子",
                    $"缩短{(field == "name" ? "零件名称" : label)}后重发", NotDrawn);
        }
        // Only invalid_ codes get the parameter rewrite; every other unnamed code keeps its own
        // wording.
        return code.StartsWith("invalid_", StringComparison.Ordinal) ? Parameters(code, message) : message;
    }

    // The AI plan left out items the user asked for.
    public static string Missing(string items) =>
        Compose($"AI 方案漏了“{items}”", "直接重发原话；仍漏的话，把这一项单独写一句", NotDrawn);

    /// <summary>
    /// Shared by sheet_layout_conflict and the sheet-size branch of Parameters.
    /// </summary>
    private const string BiggerSheet = "改用更大图幅或比例重发，如“用A2图框”或“比例1:2”";

    // Parameter names as they appear in details, with the drafting term shown to the user.
    private static readonly (string En, string Cn)[] Words =
    {
        // Longest-first WITHIN a group — each entry is replaced in turn, so "gear" before
        // "gear.bore"/"gear.moduleMm" would leave a half-translated name. Entries only match
        // whole path segments, never inside longer English words.
        ("boreKeyway", "内孔键槽"), ("gear", "齿轮参数"),
        ("recesses", "端面环槽"), ("counterboreDepth", "沉孔深"),
        ("counterbore", "沉孔直径"), ("boltCircle", "孔组"), ("thread", "螺纹规格"),
        ("boreUpper", "内孔上偏差"), ("boreLower", "内孔下偏差"), ("boreFit", "内孔公差"),
        ("boreRa", "内孔粗糙度"), ("boreAxis", "内孔轴线"), ("suppressKeywaySection", "键槽断面开关"),
        ("crossSection", "断面"), ("views.axial", "轴向视图"), ("endView", "端视方向"),
        ("closed/open", "闭口/开口"),
        ("closed", "闭口"), ("open", "开口"),
        ("outer", "外圆表面"), ("axis", "外圆轴线"), ("left", "左端面"), ("right", "右端面"),
        ("geometric", "几何公差表"), ("datums", "基准表"),
        ("keyways", "键槽表"), ("segments", "分段表"), ("segment", "段号"), ("parts", "配件表"), ("roughness", "其余粗糙度"),
        ("fit", "外圆公差"), ("upper", "上偏差"), ("lower", "下偏差"), ("ra", "外圆粗糙度"),
        ("bore", "内孔"), ("feature", "标注对象"), ("spec", "公差内容"),
        ("from", "起点"), ("depth", "深度"),
        ("tech", "技术要求"), ("title", "标题栏"), ("bom", "明细表"), ("balloons", "球标"),
    };

    /// <summary>
    /// Steps run in order: index notes removed, terms swapped one entry at a time, then adjacent
    /// repeated CJK phrases collapsed.
    /// </summary>
    private static string Plain(string detail)
    {
        // Drop the "从0" index notes, then put the drafting terms in.
        var p = Regex.Replace(detail, @"（[^）]*从0[^）]*）|\(从0起\)", "", RegexOptions.CultureInvariant, Limit);
        // A match may not be preceded by a letter or dot or followed by a letter. Order matters:
        // "closed/open" must come before "closed", because the "/" after "closed" would otherwise
        // let "closed" match and split the pair.
        foreach (var (en, cn) in Words)
            p = Regex.Replace(p, $"(?<![A-Za-z.]){Regex.Escape(en)}(?![A-Za-z])", cn, RegexOptions.CultureInvariant, Limit);
        // 相邻重复的中文词组（如“真径向孔真径向孔”）只保留一次。
        return Regex.Replace(p, @"(\p{IsCJKUnifiedIdeographs}{2,8})\1", "$1", RegexOptions.CultureInvariant, Limit);
    }

    // An invalid parameter from the AI plan: name it in drafting terms and suggest how to phrase
    // the request so the next plan gets it right.
    private static string Parameters(string code, string message)
    {
        // The reason is translated before keyword matching, so the checks below look for Chinese
        // terms produced by Words.
        var detail = Plain(Reason(message));
        // The first match decides. "内孔键槽" is tested before "键槽" because it contains it; otherwise
        // bore-keyway errors would get the position advice.
        var next =
            detail.Contains("内孔键槽", StringComparison.Ordinal) ? "直接重发一次；仍不通过的话，在原话里写明键槽宽和深（如“键槽宽8深3.3”）" :
            detail.Contains("键槽", StringComparison.Ordinal) ? "在原话里写明键槽位置或槽型，如“距右段左端10、闭口”，再重发" :
            detail.Contains("粗糙度", StringComparison.Ordinal) ? "把粗糙度写成“Ra 3.2”这样的形式再重发" :
            detail.Contains("基准", StringComparison.Ordinal) || detail.Contains("公差", StringComparison.Ordinal)
                ? "在原话里写明是哪一段、标在外圆、轴线还是端面，再重发" :
            detail.Contains("图幅", StringComparison.Ordinal) || detail.Contains("放不下", StringComparison.Ordinal)
                ? BiggerSheet :
            detail.Contains("配件", StringComparison.Ordinal) || detail.Contains("标准件", StringComparison.Ordinal)
                ? "在原话里写全标准件的标准号和规格，如“GB/T 5782 M10×50”，再重发" :
            "直接重发一次；仍不通过的话，把相关尺寸在原话里写清楚再重发";
        // For invalid_part_update, Outcome always yields NotModified, whatever the message says.
        return Compose($"AI 给的参数不成立（{detail}）", next, Outcome(code, message));
    }
}
