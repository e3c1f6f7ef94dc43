/*
 * The local planning jobs that run through Domain alone, as the planning session calls them: the
 * routing picks the family, the rule-based designer reads the sentence into a plan, and the plan
 * is parsed into a ToolPlan whose every step passes the tool catalogue, and a catalogue part's
 * size is checked whole before it is drawn. One refusal covers a sentence a designer cannot
 * read; the last two cover the tolerance-frame and sleeve-size readings those plans pass through.
 */
using System.Text.Json;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using Xunit;

namespace RenvaTro.Tests;

public class DomainPlanningTests
{
    private static CadStatus Ready() =>
        new(42, "session-a", "24.3", DateTimeOffset.UtcNow, CadReadiness.Ready, new DocumentState("doc-1", "Drawing1.dwg"), "");

    private static PlanningMessage[] Ask(string text) => [new("user", text)];

    /// <summary>Routes the sentence, runs the designer and parses its plan as the session does.</summary>
    private static ToolPlan Plan(string text, string family, Func<PlanningMessage[], List<string>, PlanningReply> designer)
    {
        var messages = Ask(text);
        Assert.Equal(family, PlanningToolRouting.Select(messages).Name);
        var reply = designer(messages, []);
        Assert.True(reply.Kind == PlanningReplyKind.Plan, reply.Message);
        var prepared = ToolPlanFactory.Parse(Ready(), reply.PlanJson!, null, ToolPlanFactory.MaximumBatchSteps);
        Assert.True(prepared.Ready, prepared.ErrorCode + " " + prepared.Message);
        Assert.All(prepared.Plan!.Steps, step => Assert.True(ToolCatalog.Validate(step.ToolId, step.Arguments).Valid, step.ToolId));
        // The session's review then holds a lone plate or undesigned revolve step to the request.
        var single = prepared.Plan.Steps.Count == 1 ? prepared.Plan.Step : null;
        if (single?.ToolId == "drawing.plate.create" && PlateDrawingTools.Decode(single.Arguments, out var plate).Valid)
            Assert.Null(PlateDrawingTools.RequestProblem(plate, messages));
        if (single?.ToolId == "drawing.revolve.create" && RevolveDrawingTools.Decode(single.Arguments, out var revolve).Valid && revolve.Design is null)
            Assert.Null(RevolveDrawingTools.RequestProblem(revolve, messages));
        return prepared.Plan;
    }

    [Fact]
    public void ShaftDesignSentenceBecomesOneRevolveStep()
    {
        var plan = Plan(WelcomeExamples.Items[0].Prompt, "减速器轴设计", (m, notes) => ShaftDesignRequest.Reply(m, notes, []));
        Assert.Equal("drawing.revolve.create", Assert.Single(plan.Steps).ToolId);
    }

    [Fact]
    public void AShaftChangeKeepsTheEndDiameterItRestates()
    {
        var old = ShaftDesignRequest.Read(WelcomeExamples.Items[0].Prompt + "，功率 7.5kW，转速 300r/min").Input!;
        var (changed, notes) = ShaftDesignRequest.ReadChange("轴承改为 6212，轴端直径 45", old);
        Assert.Equal(45, changed.EndDiameter);
        Assert.DoesNotContain(notes, note => note.StartsWith("轴端直径", StringComparison.Ordinal));
    }

    [Fact]
    public void GearSentenceBecomesRevolveStep()
    {
        var plan = Plan(WelcomeExamples.GearPrompt, "齿轮零件出图", (m, notes) => GearPartRequest.Reply(m, notes, []));
        Assert.Equal("drawing.revolve.create", Assert.Single(plan.Steps).ToolId);
    }

    [Fact]
    public void BoltedJointSentenceBecomesAssemblyStep()
    {
        var plan = Plan(WelcomeExamples.BoltedPrompt, "螺栓连接装配图", BoltedJointRequest.Reply);
        Assert.Equal("drawing.assembly.bolted", Assert.Single(plan.Steps).ToolId);
    }

    [Fact]
    public void FlangePlateAndBendSentencesBecomeTheirPartSteps()
    {
        Assert.Equal("drawing.revolve.create", Assert.Single(Plan(WelcomeExamples.FlangePrompt, "法兰零件出图", FlangePartRequest.Reply).Steps).ToolId);
        Assert.Equal("drawing.plate.create", Assert.Single(Plan(WelcomeExamples.PlatePrompt, "板件零件出图", PlatePartRequest.Reply).Steps).ToolId);
        Assert.Equal("drawing.bend.create", Assert.Single(Plan(WelcomeExamples.BracketPrompt, "钣金零件出图", BendPartRequest.Reply).Steps).ToolId);
        // Full-width digits, as a Chinese input method types them, are read as their values.
        var typed = Assert.Single(Plan("绘制安装板：２００×１２０，板厚１５，四角R５", "板件零件出图", PlatePartRequest.Reply).Steps);
        Assert.True(PlateDrawingTools.Decode(typed.Arguments, out var plate).Valid);
        Assert.Equal((200.0, 120.0, 15.0, 5.0), (plate!.W, plate.H, plate.T, plate.R));
    }

    [Fact]
    public void BearingSleeveSentenceBecomesRevolveStep()
    {
        var plan = Plan("画 6207 轴承的套筒，长 15", "轴承套筒端盖设计", (m, notes) => BearingPartRequest.Reply(m, [], notes, []));
        Assert.Equal("drawing.revolve.create", Assert.Single(plan.Steps).ToolId);
    }

    [Fact]
    public void AStandardPartSizeIsCheckedWholeBeforeDrawing()
    {
        // GB/T 71 lists both M3×2 and M3×20; a request for M3×20 names one part.
        var screw = BuiltInRemainingSourceParts.Items.OfType<BuiltInRemainingSourcePart>()
            .Single(part => part.StandardCode == "GB/T 71-2018" && part.Specification == "M3×20");
        Assert.Null(StandardPartPlanning.SelectionProblem(screw.Id, Ask("插入开槽紧定螺钉 GB/T 71-2018 M3×20")));
    }

    [Fact]
    public void SentenceWithWordsTheDesignerCannotReadIsRefusedAndNotRoutedToIt()
    {
        var messages = Ask("绘制钣金U形支架：板厚3，宽60，三段40/80/40同向折弯，附送小猫");
        Assert.NotEqual("钣金零件出图", PlanningToolRouting.Select(messages).Name);
        var reply = BendPartRequest.Reply(messages, []);
        Assert.Equal(PlanningReplyKind.Refusal, reply.Kind);
        Assert.Null(reply.PlanJson);
        Assert.Contains("没有全部读懂", reply.Message);
    }

    [Fact]
    public void ToleranceFramesInTheWrittenFormsParseAndOthersAreRefused()
    {
        var position = GeometricTolerance.Parse("位置度 Ø0.1 A B", out _)!;
        Assert.Equal(("position", 0.1, true, false), (position.Kind, position.Value, position.Diameter, position.Common));
        Assert.Equal(["A", "B"], position.Datums);
        Assert.True(GeometricTolerance.Parse("同轴度 Ø0.02 A-B", out _)!.Common);
        Assert.Empty(GeometricTolerance.Parse("平面度 0.05", out _)!.Datums);
        Assert.Null(GeometricTolerance.Parse("平行度 A", out var error));
        Assert.StartsWith("形位公差写成", error);
    }

    [Fact]
    public void SleeveWhoseSizesDifferFromTheSentenceIsRefused()
    {
        var messages = Ask("画一个轴套 40×25×30");
        RevolveDrawingArguments Sleeve(double bore)
        {
            Assert.True(RevolveDrawingTools.Decode(JsonDocument.Parse($$"""{"segments":[{"l":30,"d":40,"bore":{{bore}}}]}""").RootElement, out var p).Valid);
            return p!;
        }
        Assert.Null(RevolveDrawingTools.RequestProblem(Sleeve(25), messages));
        Assert.Equal("套筒外径、内径或长度与用户明确值不一致", RevolveDrawingTools.RequestProblem(Sleeve(20), messages));
    }

    [Fact]
    public void ProfileSentencePlanIsRepairedParsedAndLaidOutFromTheTable()
    {
        // The planner fills the 型材 form with an empty name; the session's RepairPlan completes it
        // before the plan is parsed, and the plug-in lays the end view out from the section table.
        var messages = Ask("画一根等边角钢 L50×5，长 1000");
        Assert.Equal("型材", PlanningToolRouting.Select(messages).Name);
        var notes = new List<string>();
        var planJson = ProfileDrawingTools.RepairPlan("""{"steps":[{"toolId":"drawing.profile.create","arguments":{"kind":"angle","spec":"L50×5","length":1000,"name":""}}]}""", notes);
        var prepared = ToolPlanFactory.Parse(Ready(), planJson, null, ToolPlanFactory.MaximumBatchSteps);
        Assert.True(prepared.Ready, prepared.ErrorCode + " " + prepared.Message);
        var step = Assert.Single(prepared.Plan!.Steps);
        Assert.True(ToolCatalog.Validate(step.ToolId, step.Arguments).Valid, step.ToolId);
        Assert.True(ProfileDrawingTools.Decode(step.Arguments, out var profile).Valid);
        var layout = ProfileLayouts.Layout(profile!);
        Assert.Equal(("L50×5", 5.5), (layout.Section.Label, layout.Section.InnerRadius));
        Assert.NotEmpty(layout.Outline);
    }
}
