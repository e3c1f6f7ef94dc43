/*
 * Serves the plug-in's status pipe. Each connection carries one StatusRequest and gets the answer
 * StatusPolicy.Respond gives for the newest snapshot at that moment. Start begins listening in the
 * background; LastError keeps the text of the last listener failure for the status command, and
 * DisposeAsync stops the listener and waits for it to end.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Transport;

public sealed class StatusServer(string pipeName, Func<CadStatus> snapshot) : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private Task _listener = Task.CompletedTask;
    public string? LastError { get; private set; }

    /// <summary>
    /// The snapshot is read per request, never cached, so every answer judges freshness against
    /// the latest capture.
    /// </summary>
    public void Start() => _listener = PipeFrame.ListenAsync(pipeName,
        (pipe, stop) => PipeFrame.ServeAsync<StatusRequest, StatusResponse>(pipe, StatusProtocol.MaxFrameBytes,
            (request, _) => Task.FromResult(StatusPolicy.Respond(request, snapshot(), DateTimeOffset.UtcNow)), stop),
        error => LastError = error, _stop.Token);

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _listener.ConfigureAwait(false);
    }
}
