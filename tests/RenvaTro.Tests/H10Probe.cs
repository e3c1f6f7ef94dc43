using System.Text.Json;
using RenvaTro.Domain;
using Xunit;
using Xunit.Abstractions;
namespace RenvaTro.Tests;
public class H10Probe(ITestOutputHelper o)
{
    void Try(string label, Func<string> f) { try { o.WriteLine(label + " -> " + f()); } catch (Exception e) { o.WriteLine(label + " !! " + e.GetType().Name + ": " + e.Message + " @ " + e.StackTrace?.Split('\n').FirstOrDefault()); } }
    [Fact]
    public void Probe()
    {
        foreach (var ex in WelcomeExamples.Items)
            Try("preview " + ex.Id, () => (WelcomeExamples.DesignPreview(ex.Prompt) is null ? "null" : "ok") + " route=" + PlanningToolRouting.Select([new("user", ex.Prompt)]).Name);
        foreach (var t in new[]{"设计 6207 轴承闷盖","设计一个 6207 透盖，轴径 35","插入 GB/T 5782 M10×60 螺栓","插入 M12 六角螺母","画一个 GB/T 97.1 垫圈 M10","插入 6205 深沟球轴承","画平键 GB/T 1096 8×7×40","插入 O形圈 25×2.65","插入 GB/T 70.1 M8×30 内六角螺钉","插入十字槽盘头螺钉 M4×10","插入 GB/T 93 弹簧垫圈 M10","插入 GB/T 119.1 圆柱销 6×30","画 GB/T 5783 M10×30","插入 GB/T 897 双头螺柱 M10×50"})
        {
            PlanningMessage[] m = [new("user", t)];
            Try(t, () => { var s = PlanningToolRouting.Select(m); return s.Name + " | " + StandardPartPlanning.Guide(m).Length + " | cands " + StandardPartPlanning.Candidates(m).Count; });
        }
        foreach (var t in new[]{"设计 6207 轴承闷盖","设计一个 6207 透盖，轴径 35","画 6207 轴承的套筒，长 15"})
        {
            PlanningMessage[] m = [new("user", t)];
            Try("bearing " + t, () => { var r = BearingPartRequest.Reply(m, [], [], []); if (r.PlanJson is null) return r.Kind + " " + r.Message; var p = ToolPlanFactory.Parse(new(42, "s", "24.3", DateTimeOffset.UtcNow, RenvaTro.Contracts.CadReadiness.Ready, new RenvaTro.Contracts.DocumentState("d", "D.dwg"), ""), r.PlanJson, null, int.MaxValue); return r.Kind + " ready=" + p.Ready + " " + p.ErrorCode + " " + p.Message; });
        }
        Try("sleeve triple", () => {
            RevolveDrawingTools.Decode(JsonDocument.Parse("""{"segments":[{"l":30,"d":40,"bore":20}]}""").RootElement, out var p);
            return (p is null ? "decode fail" : RevolveDrawingTools.RequestProblem(p, [new("user", "画一个轴套 40×25×30")]) ?? "null"); });
        Try("sleeve triple ok", () => {
            RevolveDrawingTools.Decode(JsonDocument.Parse("""{"segments":[{"l":30,"d":40,"bore":25}]}""").RootElement, out var p);
            return (p is null ? "decode fail" : RevolveDrawingTools.RequestProblem(p, [new("user", "画一个轴套 40×25×30")]) ?? "null"); });
    }
}
