/*
 * Names the per-process pipe, shapes the response, and records request ids so each id is accepted
 * at most once.
 */
namespace RenvaTro.Contracts;

/// <summary>Versioned per-process pipe namespace.</summary>
public static class ToolProtocol
{
    public const string PipePrefix = "RenvaTro.Tools.v1.";
    /// <summary>
    /// For process 1234 the name is RenvaTro.Tools.v1.1234, so each CAD process gets its own pipe.
    /// </summary>
    public static string PipeName(int processId) => PipePrefix + processId;
    public static readonly TimeSpan ExecutionTimeout = TimeSpan.FromSeconds(8);
}

public sealed record ToolResponse(
    int ProtocolVersion,
    string RequestId,
    ToolExecutionResult Result);

/// <summary>Bounded request id ledger.  At capacity new ids are rejected rather than
/// evicted, preserving replay protection for every id accepted.</summary>
public sealed class ToolRequestLedger
{
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    public ToolRequestLedger(int capacity = 4096)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }

    /// <summary>
    /// Returns null when the id is newly accepted, otherwise an error code; ids are never removed,
    /// so after capacity distinct ids every new one is refused.
    /// </summary>
    public string? Claim(string requestId)
    {
        lock (_gate)
        {
            if (_seen.Contains(requestId)) return "duplicate_request";
            if (_seen.Count >= _capacity) return "request_limit";
            _seen.Add(requestId);
            return null;
        }
    }
}
