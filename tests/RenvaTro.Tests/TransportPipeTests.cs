/*
 * Runs the transport over real named pipes, with a server per test on a random process id. Status
 * reads check the session and give null when no server is listening. Tool requests must pass both
 * static write gates before they are sent, and refusals raise Rejected. A handler that fails after
 * receipt gives execution_unknown without a resend. A plan runner stops at the first failed step
 * and reports what completed.
 */
using System.Text.Json;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using Xunit;

namespace RenvaTro.Tests;

// The write gates on ToolClient are static, so these tests run in one class, one at a time.
public class TransportPipeTests
{
    /// <summary>
    /// Random.Next excludes its upper bound, so ids fall between 1,000,000 and 1,999,999. Each test
    /// gets its own pipe names.
    /// </summary>
    private static int NewPid() => Random.Shared.Next(1_000_000, 2_000_000);

    private static CadStatus Status(int pid) =>
        new(pid, "session-a", "24.3", DateTimeOffset.UtcNow, CadReadiness.Ready, new DocumentState("doc-1", "Drawing1.dwg"), "");

    private static DrawLineArguments Line(double length) => new(new CadPoint(0, 0), new CadPoint(length, 0));

    [Fact]
    public async Task StatusIsReadOverThePipeAndAChangedSessionIsRefused()
    {
        var pid = NewPid();
        await using var server = new StatusServer(StatusProtocol.PipeName(pid), () => Status(pid));
        server.Start();
        var client = new StatusClient();

        var status = await client.ReadAsync(pid, "session-a", CancellationToken.None);
        Assert.Equal(CadReadiness.Ready, status.Readiness);
        Assert.Equal("doc-1", status.Document!.Id);

        // The server answers for session-a, so asking as session-b throws InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.ReadAsync(pid, "session-b", CancellationToken.None));
        // No server listens on pid + 1, so the connection read gives null instead of throwing.
        Assert.Null(await client.ReadConnectionAsync(pid + 1, null, CancellationToken.None));
    }

    [Fact]
    public async Task DrawingRequestTravelsOnlyWhenBothWriteGatesAllowIt()
    {
        var pid = NewPid();
        var received = new List<ToolInvocation>();
        // The handler records every invocation it receives and answers success with handle 2A.
        await using var server = new ToolServer(ToolProtocol.PipeName(pid), (invocation, _) =>
        {
            received.Add(invocation);
            return Task.FromResult(ToolExecutionResult.Completed("已绘制直线。", "2A"));
        });
        server.Start();
        var rejected = new List<string>();
        void Record(string tool, string code, string message) => rejected.Add(tool + ":" + code);
        ToolClient.Rejected += Record;
        try
        {
            // Both gates must allow the write: the account gate, and the context gate, which
            // accepts only this pid with session-a.
            ToolClient.WriteAuthorized = () => true;
            ToolClient.WriteContextAuthorized = (id, session) => id == pid && session == "session-a";
            var drawn = await new ToolClient().DrawLineAsync(Status(pid), Line(10), CancellationToken.None);
            Assert.True(drawn.Success);
            Assert.Equal("2A", drawn.EntityHandle);
            Assert.Equal("draw.line", Assert.Single(received).ToolId);
            // The received arguments are decoded back to check that End.X of 10 made it across. An
            // invalid decode yields -1.
            Assert.Equal(10, DrawLineTool.Decode(received[0].Arguments, out var sent).Valid ? sent!.End.X : -1);

            ToolClient.WriteAuthorized = () => false;
            var refused = await new ToolClient().DrawLineAsync(Status(pid), Line(10), CancellationToken.None);
            // With the account gate closed the request is refused before sending: received still
            // holds one invocation, and Rejected saw tool and code once.
            Assert.Equal("account_required", refused.ErrorCode);
            Assert.Single(received);
            Assert.Equal(["draw.line:account_required"], rejected);
        }
        finally
        {
            // The gates and the event are static, so they are reset even when an assertion fails.
            ToolClient.Rejected -= Record;
            ToolClient.WriteAuthorized = null;
            ToolClient.WriteContextAuthorized = null;
        }
    }

    [Fact]
    public async Task LostAnswerAfterSendingIsUnknownAndNotResent()
    {
        var pid = NewPid();
        var calls = 0;
        // The handler fails after the request arrived, so the server closes without answering.
        await using var server = new ToolServer(ToolProtocol.PipeName(pid), (_, _) =>
        {
            Interlocked.Increment(ref calls);
            throw new IOException("CAD 已中断。");
        });
        server.Start();

        var result = await new ToolClient().ReadSelectionAsync(Status(pid), CancellationToken.None);
        Assert.Equal("execution_unknown", result.ErrorCode);
        // One call proves the request reached the handler once and was not sent again.
        Assert.Equal(1, calls);
    }

    [Fact]
    public async Task PlanRunnerStopsAtTheFirstFailedStep()
    {
        var pid = NewPid();
        var sent = new List<string>();
        await using var server = new ToolServer(ToolProtocol.PipeName(pid), (invocation, _) =>
        {
            // The second request the server receives is answered with document_changed. The others
            // succeed.
            lock (sent) sent.Add(invocation.RequestId);
            return Task.FromResult(sent.Count == 2
                ? ToolExecutionResult.Failed("document_changed", "活动图纸已变化，请确认后重试。")
                : ToolExecutionResult.Completed("已绘制直线。", "2A"));
        });
        server.Start();
        var step = JsonSerializer.Serialize(new { toolId = "draw.line", arguments = DrawLineTool.Encode(Line(10)) });
        // Three identical draw.line steps, so only the failure on the second one stops the run.
        var plan = ToolPlanFactory.Parse(Status(pid), $$"""{"steps":[{{step}},{{step}},{{step}}]}""", null, 5).Plan!;
        var progress = new List<int>();
        var after = new List<int>();
        try
        {
            ToolClient.WriteAuthorized = () => true;
            ToolClient.WriteContextAuthorized = (_, _) => true;
            var result = await new ToolPlanRunner().ExecuteAsync(plan, CancellationToken.None, null, null,
                (completed, _, _) => progress.Add(completed), (completed, _) => { after.Add(completed); return Task.CompletedTask; });

            // The runner reports the server's document_changed as plan_context_changed.
            Assert.Equal("plan_context_changed", result.ErrorCode);
            // Two distinct request ids reached the server, so each step had its own id and the
            // third step was never sent.
            Assert.Equal(2, sent.Distinct().Count());
            // Progress fired twice, with 0 and then 1 completed steps, and the after-step callback
            // fired only once, after the first success.
            Assert.Equal([0, 1], progress);
            Assert.Equal([1], after);
            // A failure with one completed step maps to PartiallyCompleted.
            Assert.Equal(DrawingTaskStatus.PartiallyCompleted, TaskFeedback.FailureStatus(result.ErrorCode!, after.Count));
        }
        finally
        {
            ToolClient.WriteAuthorized = null;
            ToolClient.WriteContextAuthorized = null;
        }
    }
}
