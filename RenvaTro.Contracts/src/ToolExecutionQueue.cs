/*
 * Runs authorized tool calls on the CAD thread in arrival order. Enqueue returns a task per call;
 * Drain executes entries and completes those tasks; Stop fails the rest. The _gate lock guards
 * _pending and _stopped, but execution runs outside it.
 */
namespace RenvaTro.Contracts;

/// <summary>Ordered, bounded queue of authorized tool invocations.</summary>
public sealed class ToolExecutionQueue
{
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly Queue<Pending> _pending = new();
    private bool _stopped;

    public ToolExecutionQueue(int capacity = 32)
    {
        if (capacity is < 1 or > 256) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }

    public Task<ToolExecutionResult> Enqueue(
        AuthorizedToolInvocation invocation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        lock (_gate)
        {
            // A stopped or full queue returns an already-failed task instead of throwing, so
            // callers always await a result.
            if (_stopped)
                return Task.FromResult(ToolExecutionResult.Failed(
                    "executor_stopped",
                    "CAD 执行器已停止。"));
            if (_pending.Count >= _capacity)
                return Task.FromResult(ToolExecutionResult.Failed(
                    "queue_full",
                    "CAD 操作队列已满，请稍后重试。"));
            // Asynchronous continuations keep awaiting code from running inline on the CAD thread
            // inside Drain or Stop.
            TaskCompletionSource<ToolExecutionResult> completion = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _pending.Enqueue(new Pending(invocation, completion, cancellationToken));
            return completion.Task;
        }
    }

    /// <summary>Run at most <paramref name="maximum"/> queued operations.</summary>
    public int Drain(
        Func<AuthorizedToolInvocation, ToolExecutionResult> execute,
        int maximum = 1)
    {
        ArgumentNullException.ThrowIfNull(execute);
        if (maximum is < 1 or > 32) throw new ArgumentOutOfRangeException(nameof(maximum));
        int processed = 0;
        while (processed < maximum)
        {
            Pending item;
            // Only the dequeue is locked, so Enqueue is not blocked while a drawing runs.
            lock (_gate)
            {
                if (_pending.Count == 0) break;
                item = _pending.Dequeue();
            }
            try
            {
                // Cancellation is checked only at dequeue, so a cancelled request keeps its slot
                // until drained.
                ToolExecutionResult result = item.Cancellation.IsCancellationRequested
                    ? ToolExecutionResult.Failed(
                        "execution_cancelled",
                        "请求已取消，未执行绘图。")
                    : execute(item.Invocation);
                item.Completion.TrySetResult(result);
            }
            catch (Exception exception)
            {
                // An exception becomes a failed result, so the loop keeps going.
                item.Completion.TrySetResult(ToolExecutionResult.Failed(
                    "execution_failed",
                    exception.Message));
            }
            // Cancelled and failed items count too: with three queued and maximum 2, two complete
            // and 2 is returned.
            processed++;
        }
        return processed;
    }

    public void Stop()
    {
        Pending[] remaining;
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            // Entries are copied and cleared under the lock, then failed outside it; a repeated
            // Stop returns early.
            remaining = _pending.ToArray();
            _pending.Clear();
        }
        foreach (Pending item in remaining)
            item.Completion.TrySetResult(ToolExecutionResult.Failed(
                "executor_stopped",
                "CAD 执行器已停止。"));
    }

    private sealed record Pending(
        AuthorizedToolInvocation Invocation,
        TaskCompletionSource<ToolExecutionResult> Completion,
        CancellationToken Cancellation);
}
