/*
 * Checks the two contract policies against one CAD status taken at a fixed moment.
 * StatusPolicy.Respond answers a status read as fresh, stale or refused, and
 * ToolExecutionPolicy.Authorize admits a tool call only when the registry, session, readiness, age
 * and document all agree. Each case changes one input from a matching baseline and asserts the
 * result or its error code.
 */
using System.Text.Json;
using RenvaTro.Contracts;
using Xunit;

namespace RenvaTro.Tests;

public class ContractsTests
{
    /// <summary>
    /// A fixed clock, so every age below is an exact offset and no result depends on when the test
    /// runs.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Defaults to a ready status on session-a and doc-1, the values every request below matches
    /// unless a case changes one.
    /// </summary>
    private static CadStatus Status(DateTimeOffset observed, CadReadiness readiness = CadReadiness.Ready) =>
        new(42, "session-a", "24.3", observed, readiness, new DocumentState("doc-1", "Drawing1.dwg"), "");

    [Fact]
    public void StatusReadIsAnsweredFreshStaleOrRefused()
    {
        var fresh = StatusPolicy.Respond(new StatusRequest(StatusProtocol.Version, "r1", "status.get", "session-a"), Status(Now.AddSeconds(-1)), Now);
        Assert.True(fresh.Success);
        Assert.Equal(CadReadiness.Ready, fresh.Status!.Readiness);
        Assert.Equal("doc-1", fresh.Status.Document!.Id);

        // At four seconds old the read still succeeds, but it reports Unknown with no document,
        // where one second old kept both.
        var stale = StatusPolicy.Respond(new StatusRequest(StatusProtocol.Version, "r2", "status.get"), Status(Now.AddSeconds(-4)), Now);
        Assert.True(stale.Success);
        Assert.Equal(CadReadiness.Unknown, stale.Status!.Readiness);
        Assert.Null(stale.Status.Document);

        var version = StatusPolicy.Respond(new StatusRequest(2, "r3", "status.get"), Status(Now), Now);
        Assert.Equal("protocol_mismatch", version.ErrorCode);
        Assert.Null(version.Status);

        var session = StatusPolicy.Respond(new StatusRequest(StatusProtocol.Version, "r4", "status.get", "session-b"), Status(Now), Now);
        Assert.Equal("session_changed", session.ErrorCode);
    }

    [Fact]
    public void ToolRequestIsAuthorizedOrDeniedWithItsCode()
    {
        var registry = new ToolRegistry([new ToolDescriptor("draw.line", true, "画直线")]);
        // Each call gets a fresh request id, and its defaults match the status, so each denial
        // below differs in one named argument.
        ToolInvocation Request(string tool = "draw.line", string session = "session-a", string document = "doc-1") =>
            new(1, Guid.NewGuid().ToString("N"), tool, session, document, JsonDocument.Parse("{}").RootElement);

        var allowed = ToolExecutionPolicy.Authorize(Request(), registry, Status(Now), Now);
        Assert.True(allowed.Allowed);
        Assert.Equal("draw.line", allowed.AuthorizedInvocation!.Tool.Id);

        Assert.Equal("tool_not_registered", ToolExecutionPolicy.Authorize(Request("draw.circle"), registry, Status(Now), Now).ErrorCode);
        Assert.Equal("session_changed", ToolExecutionPolicy.Authorize(Request(session: "session-b"), registry, Status(Now), Now).ErrorCode);
        Assert.Equal("cad_not_ready", ToolExecutionPolicy.Authorize(Request(), registry, Status(Now, CadReadiness.Busy), Now).ErrorCode);
        // A status that says Ready but is ten seconds old gets the same code as a busy CAD.
        Assert.Equal("cad_not_ready", ToolExecutionPolicy.Authorize(Request(), registry, Status(Now.AddSeconds(-10)), Now).ErrorCode);
        Assert.Equal("document_changed", ToolExecutionPolicy.Authorize(Request(document: "doc-2"), registry, Status(Now), Now).ErrorCode);
    }
}
