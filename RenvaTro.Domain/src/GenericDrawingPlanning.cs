/*
 * Holds the fixed planning rules given to the model and checks a refusal message against the tools
 * actually offered. The rules text states tool facts, such as draw.spline being a native cubic fit
 * spline rather than a polyline. RefusalContradiction returns a correction message when a refusal
 * describes that available spline as polyline-only, and null otherwise.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>
/// Provider prompt, schema-contract and refusal helpers kept reusable by tests.
/// </summary>
public static class GenericDrawingPlanning
{
    /// <summary>
    /// These are model-facing rules written in Chinese. They separate concept sketches from
    /// dimensioned and solid work, keep user-given dimensions, and set out the exact behaviour of
    /// the spline, arc, polyline and ellipse steps.
    /// </summary>
    public const string Rules =
"""
通用二维绘图：先区分概念示意、尺寸工程图、三维实体。概念示意可以用已有基础几何组合，不必有同名专用工具，也不必先有三维模型、布尔运算或自动投影。用户明确授权自行设计/合理确定未给尺寸时，可以自主选择非标准概念尺寸，在plan的message简述采用尺寸、视图方向和简化；用户已给尺寸不改，标准件规格、材料性能和制造参数不猜。未授权的关键尺寸集中询问。不得把授权自主设计误解为伪造制造数据。先建立一组共享设计尺寸，再计算各二维视图的轮廓与位置；明确观察方向和对齐关系，不能声称从不存在的三维实体自动投影。轮廓分解为独立draw.*步骤，统一毫米XY坐标。连接的线/弧使用一致端点；需要相切时先计算切点，不能用视觉近似声称精确相切。未通过design预检不得宣称已自动验证闭合、自交、相切或多视图一致性；预检只检查声明约束，相切须显式smooth=true，不能当作设计意图或制造审核；允许如实标明简化的概念图，不可因此直接拒绝所有二维物体。工具事实：draw.spline是通过给定拟合点创建原生三次样条，closed可闭合，不是折线；尚无显式控制点/端部切线参数。draw.arc按圆心、半径、起止角创建圆弧，角度从+X逆时针且须在[0,360)；起止不能相同，完整圆用draw.circle。draw.polyline为直线段序列，closed=true不重复首点，不支持bulge；draw.ellipse创建完整椭圆，不是椭圆弧。多个直线/圆弧可以构成复合轮廓，但不会自动求交修剪或相切。既有编辑能力受选择与对象类型限制：圆角/倒角仅支持相应两条直线，不能当作任意曲线修形；draw.offset没有向AI开放。普通多步不能引用前一步对象或句柄，不能调用不可见工具，不能假造选择；能直接算出坐标的示意轮廓优先用独立创建步骤。不要求将杯把等全部部件强制布尔成单一区域，除非用户明确要求。用户要求出工程图或先建图框时，先用frame.geometry.create建立一次图框及GB图层、文字和标注环境，再连续创建主体基础几何；图框参数按用户要求，缺关键纸型/比例时询问或使用用户明确授权的默认值，不能用法兰代替任意物体。只有法兰完整图纸才用drawing.sheet.create。用户明确只要草图或不加图框时尊重该要求；基础绘图会按需建立系统用途图层。用户未提出图层约束时，基础draw步骤只输出purpose，不输出layer；具体标准图层由本地程序统一绑定。缺省几何为outline，文字为text，填充为hatch，构造线和点为aux；中心线、隐藏线等须明确选用相应用途。用户提出图层要求时以实际schema和用户要求为准，冲突不能擅自覆盖。拒绝前先核对允许工具schema和上述事实，考虑基础几何组合及用户允许的简化；说明无法表示的具体要求，不编造工具不存在、不把制造级要求强加给概念示意。真正超出能力的三维实体、任意实体关联投影等仍须如实说明。法兰整图继续使用既有专用工作流，不把任意物体套成法兰。
""";

    public static string? RefusalContradiction(
        IReadOnlyList<PlanningToolSchema> tools,
        string message)
    {
        // A refusal can only contradict the spline facts when draw.spline is among the offered
        // tools.
        if (!tools.Any(t => t.Id == "draw.spline"))
            return null;

        // The pattern needs draw.spline or the spline term, then an only-can, supports or is
        // phrase within 48 characters with no sentence break, then polyline within 12 more. A
        // match running over 100 ms throws RegexMatchTimeoutException.
        return !System.Text.RegularExpressions.Regex.IsMatch(
            message,
            @"(?:draw\.spline|样条)[^。；;\r\n]{0,48}(?:仅|只)(?:能|支持|是)[^。；;\r\n]{0,12}折线",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100))
            ? null
            : "拒绝说明将已开放的draw.spline描述为只支持折线；实际为原生三次拟合样条，未开放显式控制点和切线参数。";
    }
}
