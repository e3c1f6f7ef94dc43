/*
 * Accepts authorized tool invocations in arrival order and hands each caller a task that later
 * completes with its result. A separate caller runs the queued items, one per DrainAsync call.
 * Enqueue and Stop share a lock, so nothing can be added after Stop has emptied the queue. An
 * interlocked flag makes overlapping drains return 0, so two items never run at once.
 */
using System.Collections.Concurrent;
using RenvaTro.Contracts;

namespace RenvaTro.Transport;

/// <summary>
/// Serializes authorized tool work onto the CAD main thread without blocking AutoCAD. A bounded
/// queue preserves order; each drain executes a single queued item.
/// </summary>
public sealed class AsyncToolExecutionQueue
{
    private readonly ConcurrentQueue<Pending> _pending = new();
    private readonly object _gate = new();
    private bool _stopped;
    private int _draining;

    public Task<ToolExecutionResult> Enqueue(
        AuthorizedToolInvocation invocation,
        CancellationToken token)
    {
        lock (_gate)
        {
            if (_stopped)
            {
                return Task.FromResult(ToolExecutionResult.Failed("executor_stopped", "绘图服务已停止。"));
            }
            // The cap of 32 is checked under the lock, and the count can only shrink concurrently,
            // so at most 32 items wait. The 33rd call gets queue_full at once.
            if (_pending.Count >= 32)
            {
                return Task.FromResult(ToolExecutionResult.Failed(
                    "queue_full", "绘图服务正忙，请稍后重试。"));
            }

            // Continuations run asynchronously, so code awaiting the reply does not run inline on
            // the draining thread when TrySetResult is called.
            var reply = new TaskCompletionSource<ToolExecutionResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _pending.Enqueue(new Pending(invocation, reply, token));
            return reply.Task;
        }
    }

    /// <summary>Executes at most one queued item; callers must marshal this onto the CAD thread.</summary>
    public async Task<int> DrainAsync(
        Func<AuthorizedToolInvocation, Task<ToolExecutionResult>> execute)
    {
        if (Interlocked.Exchange(ref _draining, 1) != 0)
        {
            return 0;
        }
        try
        {
            if (!_pending.TryDequeue(out var item))
            {
                return 0;
            }
            try
            {
                // The token is checked only when the item is dequeued. Cancelling it later does
                // not interrupt execute, and a cancelled item still waits in the queue until a
                // drain or Stop reaches it.
                var result = item.Token.IsCancellationRequested
                    ? ToolExecutionResult.Failed("execution_cancelled", "已停止，尚未绘图。")
                    : await execute(item.Invocation);
                item.Reply.TrySetResult(result);
            }
            catch (Exception)
            {
                // A thrown exception is reported as an unconfirmed outcome rather than a failure.
                // The reply therefore always ends with a result, never a faulted task.
                item.Reply.TrySetResult(ToolExecutionResult.Failed(
                    "execution_unknown", "绘图结果尚未确认，请检查图纸。"));
            }
            // Returns 1 for any dequeued item, whether it ran, was cancelled or threw.
            return 1;
        }
        finally
        {
            Volatile.Write(ref _draining, 0);
        }
    }

    /// <summary>Cancels work that has not reached the document operation.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            // Only items still queued are failed here. An item already taken by a running drain
            // finishes normally.
            while (_pending.TryDequeue(out var item))
            {
                item.Reply.TrySetResult(ToolExecutionResult.Failed(
                    "executor_stopped", "绘图服务已停止。"));
            }
        }
    }

    private sealed record Pending(
        AuthorizedToolInvocation Invocation,
        TaskCompletionSource<ToolExecutionResult> Reply,
        CancellationToken Token);
}
