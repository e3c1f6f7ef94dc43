/*
 * Serves the plug-in's tool pipe. Each connection carries one ToolInvocation, which goes to the
 * handler, and gets back a ToolResponse echoing the request id. Connections are served
 * concurrently because the handler waits for the CAD thread; a client that disconnects cancels
 * its handler's token. DisposeAsync stops the listener and waits for it to end.
 */
using RenvaTro.Contracts;

namespace RenvaTro.Transport;

public sealed class ToolServer(string pipeName, Func<ToolInvocation, CancellationToken, Task<ToolExecutionResult>> handler)
    : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private Task _listener = Task.CompletedTask;

    public void Start() => _listener = PipeFrame.ListenAsync(pipeName,
        (pipe, stop) => PipeFrame.ServeAsync<ToolInvocation, ToolResponse>(pipe, PipeFrame.ToolFrameBytes,
            async (invocation, token) => new ToolResponse(1, invocation.RequestId,
                await handler(invocation, token).ConfigureAwait(false)), stop),
        _ => { }, _stop.Token);

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _listener.ConfigureAwait(false);
    }
}
