/*
 * The planning routes as the desktop reaches them: a PlanningConversationSession with the
 * desktop's account gate, started on the plug-in's status (PluginHost) with the signed-in
 * account's cloud provider pointed at the planner stand-in (stubs/Services, the host's own
 * instance). A shaft sentence goes to the local designer and its plan is drawn, a plate and a
 * second shaft are drawn beside it and typed changes update them; a planner reply typed as the
 * task comes back through the cloud link and runs every step (a designed drawing's second part
 * group is not drawn over the first), BOM rows are added and their table drawn, a sentence no
 * designer reads is asked about, and each cloud task uses one of the account's quota until
 * planning is refused.
 */
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using Xunit;

namespace RenvaTro.Tests;

[Collection("plug-in")]
public sealed class PlanningRouteTests(PluginHost cad) : IAsyncLifetime
{
    private HttpClient _http = null!;
    private AccountSession _account = null!;

    /// <summary>The desktop's AccountPlanningAccessGate: the cloud only while the account may use AI.</summary>
    private sealed class AccountGate(AccountSession account) : IPlanningAccessGate
    {
        public PlanningAccess Authorize() => account.Snapshot.CanUseAi ? PlanningAccess.Permit() : PlanningAccess.Deny("账号未登录。");
        public string? SessionIdentity => $"{account.Snapshot.Generation}:{account.Snapshot.Identity?.UserId}";
    }

    public async Task InitializeAsync()
    {
        var services = Environment.GetEnvironmentVariable("RENVATRO_ACCOUNT_URL")!;
        Environment.SetEnvironmentVariable("RENVATRO_PLANNING_URL", services);
        _http = new HttpClient { BaseAddress = new Uri(services), Timeout = TimeSpan.FromSeconds(8) };
        _account = new AccountSession(new GalmeniaClient(_http), new WindowsCredentialStore(Path.Combine(cad.Folder, "planning.token")));
        await _account.RegisterAsync("赵工", $"zhao{Guid.NewGuid():N}@example.cn", "secret1");
    }

    public Task DisposeAsync()
    {
        _account.Dispose();
        _http.Dispose();
        Environment.SetEnvironmentVariable("RENVATRO_PLANNING_URL", null);
        return Task.CompletedTask;
    }

    /// <summary>Starts a task as PrepareNaturalLanguageAsync does.</summary>
    private async Task<(PlanningConversationSession, PlanningTaskSnapshot)> Start(string text, string? frame = null)
    {
        await cad.NewDrawing();
        if (frame is not null) await cad.Tool("frame.geometry.create", frame);
        var session = new PlanningConversationSession(remoteAccess: new AccountGate(_account), allowMultiStep: true);
        return (session, await Next(session, text));
    }

    /// <summary>Starts the next task of the session on the drawing as it stands.</summary>
    private Task<PlanningTaskSnapshot> Next(PlanningConversationSession session, string text) =>
        session.StartAsync(cad.Status, text, _account.CreatePlanningProvider(_http));

    private async Task Run(PlanningConversationSession session, PlanningTaskSnapshot snapshot)
    {
        Assert.True(snapshot.State == PlanningTaskState.Ready, snapshot.ErrorCode + " " + snapshot.Message);
        var result = await session.ExecuteAsync();
        Assert.True(result.Success, result.ErrorCode + " " + result.Message);
    }

    [Fact]
    public async Task PartsAreDesignedBesideAShaftAndATypedChangeUpdatesThePlate()
    {
        var (session, snapshot) = await Start(WelcomeExamples.Items[0].Prompt);
        await Run(session, snapshot);
        Assert.Equal("drawing.revolve.create", snapshot.Plan!.Step.ToolId);
        Assert.Equal(0, session.RemoteDispatchCount);
        Assert.Equal(PlanningTaskState.Completed, session.Snapshot.State);
        Assert.Contains(await cad.Entities(), item => item.Layer == "1轮廓实线层");
        // The shaft is drawn whole (its last bearing seat dimensioned), so a typed change can update it.
        await Run(session, snapshot = await Next(session, "轴承跨距改 120"));
        Assert.Equal("drawing.part.update", snapshot.Plan!.Step.ToolId);

        await Run(session, await Next(session, WelcomeExamples.PlatePrompt));
        await Run(session, await Next(session, WelcomeExamples.Items[0].Prompt));
        await Run(session, snapshot = await Next(session, "板厚改为12，圆角改为R10"));
        Assert.Equal("drawing.part.update", snapshot.Plan!.Step.ToolId);
        var parts = (await cad.Tool("drawing.part.read", "{}")).Data!.Value.GetProperty("parts").EnumerateArray()
            .Select(part => part.GetProperty("parameters")).ToArray();
        Assert.Equal(3, parts.Select(part => part.GetProperty("origin").GetProperty("x").GetDouble()).Distinct().Count());
        var plate = Assert.Single(parts, part => part.TryGetProperty("w", out _));
        Assert.Equal(10, plate.GetProperty("r").GetDouble());
        Assert.Equal("板厚 12。", plate.GetProperty("tech")[0].GetString());
    }

    [Fact]
    public async Task PlannerReplyComesBackThroughTheCloudLinkAndRunsEveryStep()
    {
        var (session, snapshot) = await Start("""
            {"kind":"plan","message":"画一条直线和一个圆。","plan":{"steps":[{"toolId":"draw.line","arguments":{"start":{"x":0,"y":0},"end":{"x":100,"y":0}}},{"toolId":"draw.circle","arguments":{"center":{"x":50,"y":50},"radius":20}}]}}
            """);
        Assert.True(session.RemoteDispatchCount > 0);
        await Run(session, snapshot);
        Assert.Equal(["Line", "Circle"], (await cad.Entities()).Select(item => item.Type));

        // Two part groups below one view of a designed drawing: the second is not drawn over the first.
        (session, snapshot) = await Start("""
            {"kind":"plan","message":"画一个圆，下方两组螺栓。","plan":{"drawing":{"parameters":{"d":{"value":40,"source":"user"}},
             "checks":[{"measure":"diameter","first":"外圆","parameter":"d"}],
             "views":[{"name":"主视图","objects":[{"name":"外圆","toolId":"draw.circle","arguments":{"center":{"x":50,"y":50},"radius":20}}]}],
             "parts":[{"name":"螺栓一","items":[{"id":"hex-bolt-m10x60-v1"}],"place":{"view":"主视图"}},
                      {"name":"螺栓二","items":[{"id":"hex-bolt-m10x60-v1"}],"place":{"view":"主视图"}}]}}}
            """);
        Assert.True(snapshot.State == PlanningTaskState.Ready, snapshot.ErrorCode + " " + snapshot.Message);
        await session.ExecuteAsync();
        var parts = (await cad.Entities()).Where(item => item.Type == "BlockReference")
            .Select(item => new LayoutBox(item.Box!.Value.MinPoint.X, item.Box.Value.MinPoint.Y, item.Box.Value.MaxPoint.X, item.Box.Value.MaxPoint.Y)).ToArray();
        Assert.NotEmpty(parts);
        Assert.DoesNotContain(parts.Skip(1), parts[0].Overlaps);
    }

    [Fact]
    public async Task BomRowsSentenceAddsTheRowsAndDrawsTheTable()
    {
        var (session, snapshot) = await Start("明细表添加：1 底座 1件 HT200；2 压板 2件 45；3 螺栓 GB/T 5782 M10×50 4件",
            """{"paper":"A3","orientation":"landscape","scale":1,"draftTitle":true}""");
        await Run(session, snapshot);
        Assert.Equal(3, (await cad.Tool("bom.read", "{}")).Data!.Value.GetProperty("rows").GetArrayLength());
        Assert.Contains(await cad.Entities(), item => item.Text == "螺栓 M10×50");
    }

    [Fact]
    public async Task SentenceNoDesignerReadsIsAskedAbout()
    {
        var (_, snapshot) = await Start("帮我把这张图弄得好看一点");
        Assert.Equal(PlanningTaskState.Blocked, snapshot.State);
        Assert.Contains("规划服务替身读不懂这句话", snapshot.Message);
    }

    [Fact]
    public async Task EachCloudTaskUsesOneQuotaUntilPlanningIsRefused()
    {
        var provider = _account.CreatePlanningProvider(_http);
        Task<string> Ask(string task) => provider.PlanAsync(
            new([new("user", "画一个圆")], new("a.dwg", "0", 1, []), [], "", task, Guid.NewGuid().ToString()), default);
        var before = _account.Snapshot.Identity!.QuotaRemaining;
        // A task's second request (an answer, a correction) is not charged again.
        var first = Guid.NewGuid().ToString("N");
        await Ask(first);
        await Ask(first);
        await _account.RefreshAsync();
        Assert.Equal(before - 1, _account.Snapshot.Identity!.QuotaRemaining);
        for (var left = before - 1; left > 0; left--) await Ask(Guid.NewGuid().ToString("N"));

        var (_, snapshot) = await Start("帮我把这张图弄得好看一点");
        Assert.Equal(PlanningTaskState.Failed, snapshot.State);
        Assert.Equal("quota_exceeded", snapshot.ErrorCode);
    }
}
