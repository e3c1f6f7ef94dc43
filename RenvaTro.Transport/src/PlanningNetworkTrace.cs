/*
 * Times the DNS, TCP connect and TLS handshake stages of outgoing requests while a trace is
 * active, and classifies request failures. One process-wide listener turns on the runtime's
 * networking event sources. It hands each event to the trace held in an AsyncLocal, so only events
 * raised on the async flow that began the trace are recorded. Begin makes the new trace current
 * and keeps the previous one; Dispose closes it and restores that previous trace, so nested traces
 * must be disposed in reverse order on the same flow.
 */
using System.Runtime.CompilerServices;

namespace RenvaTro.Transport;

public sealed record PlanningNetworkTiming(string Stage, long Milliseconds);
public sealed record PlanningNetworkFailure(
    string Kind,
    string? HttpError = null,
    string? SocketError = null,
    int? NativeError = null,
    int? HResult = null);

/// <summary>对 AI 请求本身做的分段计时与失败分类，用于下一步前判断延迟与连接状态。</summary>
internal sealed class PlanningNetworkTrace : IDisposable
{
    private static readonly AsyncLocal<PlanningNetworkTrace?> Current = new();
    private static readonly Listener Events = new();
    private readonly PlanningNetworkTrace? _previous;
    private readonly object _gate = new();
    private readonly Dictionary<string, long> _starts = [];
    private readonly List<PlanningNetworkTiming> _timings = [];
    private bool _disposed;

    private PlanningNetworkTrace()
    {
        _previous = Current.Value;
        Current.Value = this;
        // Reading the field makes sure the shared listener exists before any request in this trace
        // runs.
        _ = Events;
    }

    internal static PlanningNetworkTrace Begin() => new();

    internal PlanningNetworkTiming[] Timings
    {
        get { lock (_gate) return [.. _timings]; }
    }

    private void Observe(string source, string? name)
    {
        var stage = source switch
        {
            "System.Net.NameResolution" => "dns",
            "System.Net.Sockets" => "tcp",
            "System.Net.Security" => "tls",
            _ => null
        };
        if (stage is null || name is null) return;
        lock (_gate)
        {
            if (_disposed) return;
            if (name is "ResolutionStart" or "ConnectStart" or "HandshakeStart")
            {
                // TryAdd keeps the first pending start for a stage, so overlapping connections
                // give one interval per stage until that stage's stop arrives.
                _starts.TryAdd(stage, System.Diagnostics.Stopwatch.GetTimestamp());
            }
            else if ((name is "ResolutionStop" or "ConnectStop" or "ConnectFailed" or "HandshakeStop" or "HandshakeFailed")
                && _starts.Remove(stage, out var start) && _timings.Count < 24)
            {
                // Only a stop or failure with a pending start produces a timing, and at most 24
                // are kept; ConnectStart followed by ConnectFailed 120.7 ms later records ("tcp",
                // 120).
                _timings.Add(new(stage, (long)System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds));
            }
        }
    }

    internal static PlanningNetworkFailure Failure(Exception error)
    {
        System.Net.Sockets.SocketException? socket = null;
        System.Net.Http.HttpRequestException? http = null;
        System.Net.Http.HttpRequestError? detail = null;
        var deadline = false;
        for (var current = error; current is not null; current = current.InnerException)
        {
            socket ??= current as System.Net.Sockets.SocketException;
            http ??= current as System.Net.Http.HttpRequestException;
            if (current is System.Net.Http.HttpIOException io) detail ??= io.HttpRequestError;
            deadline |= current is TimeoutException;
        }
        // A TimeoutException anywhere in the chain wins, while the cancelled and io checks look
        // only at the outer exception; a cancellation wrapping a TimeoutException gives "timeout",
        // and a bare one gives "cancelled".
        var kind = deadline ? "timeout" : error is OperationCanceledException ? "cancelled"
            : error is System.IO.IOException ? "io" : http is not null ? "http" : "other";
        return new(kind, (detail ?? http?.HttpRequestError)?.ToString(), socket?.SocketErrorCode.ToString(),
            socket?.NativeErrorCode, error.HResult);
    }

    public void Dispose()
    {
        // Setting the flag under the lock stops events arriving on other threads from adding
        // timings after disposal.
        lock (_gate) _disposed = true;
        Current.Value = _previous;
    }

    private sealed class Listener : System.Diagnostics.Tracing.EventListener
    {
        protected override void OnEventSourceCreated(System.Diagnostics.Tracing.EventSource source)
        {
            if (source.Name is "System.Net.NameResolution" or "System.Net.Sockets" or "System.Net.Security")
                EnableEvents(source, System.Diagnostics.Tracing.EventLevel.Informational);
        }

        protected override void OnEventWritten(System.Diagnostics.Tracing.EventWrittenEventArgs args)
        {
            try { Current.Value?.Observe(args.EventSource.Name, args.EventName); } catch { /* 观测不得影响真实请求。 */ }
        }
    }
}
