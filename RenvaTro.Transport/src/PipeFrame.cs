/*
 * Moves one request and one response over a local same-user named pipe. A frame is a 4-byte
 * little-endian length followed by that many bytes of UTF-8 JSON written with the default
 * serializer options; a length of zero or above the caller's limit, or JSON that does not read as
 * the expected record, gives InvalidDataException. Listen keeps a pipe name open for as many
 * concurrent clients as the system allows and serves each connection on its own task. Names lists
 * the live pipes that start with a prefix, on Windows and where .NET backs pipes with sockets.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace RenvaTro.Transport;

internal static class PipeFrame
{
    /// <summary>
    /// Tool frames carry whole BOM tables (up to 10,000 rows) and sheet parameters, so they get a
    /// larger cap than the 64 KiB status frames.
    /// </summary>
    internal const int ToolFrameBytes = 16 * 1024 * 1024;
    /// <summary>A missing pipe fails within this time instead of waiting for the whole deadline.</summary>
    private const int ConnectMilliseconds = 2000;

    internal static async Task WriteAsync<T>(Stream stream, T value, int maximumBytes, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value);
        if (body.Length == 0 || body.Length > maximumBytes) throw new InvalidDataException("消息超过管道帧上限。");
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// A stream that ends early throws EndOfStreamException, an IOException, so a peer that went
    /// away reads as a broken connection rather than as bad data.
    /// </summary>
    internal static async Task<T> ReadAsync<T>(Stream stream, int maximumBytes, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > maximumBytes) throw new InvalidDataException("管道帧长度无效。");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<T>(body) ?? throw new InvalidDataException("管道帧内容为空。");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("管道帧内容无效。", exception);
        }
    }

    /// <summary>
    /// CurrentUserOnly limits the peer to the same user, as the assistant's restart pipe does. A
    /// pipe that does not answer in time is reported as an IOException.
    /// </summary>
    internal static async Task<NamedPipeClientStream> ConnectAsync(string pipeName, CancellationToken token)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync(ConnectMilliseconds, token).ConfigureAwait(false);
            return pipe;
        }
        catch (TimeoutException exception)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new IOException("CAD 插件通道未响应。", exception);
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Reads one request, answers it, then waits until the client closes so the answer is never
    /// dropped with the pipe. The answer's token is cancelled as soon as the client goes away.
    /// </summary>
    internal static async Task ServeAsync<TRequest, TResponse>(Stream pipe, int maximumBytes,
        Func<TRequest, CancellationToken, Task<TResponse>> answer, CancellationToken stop)
    {
        var request = await ReadAsync<TRequest>(pipe, maximumBytes, stop).ConfigureAwait(false);
        using var call = CancellationTokenSource.CreateLinkedTokenSource(stop);
        var closed = WatchAsync();
        var response = await answer(request, call.Token).ConfigureAwait(false);
        await WriteAsync(pipe, response, maximumBytes, stop).ConfigureAwait(false);
        await closed.ConfigureAwait(false);

        // The client sends nothing after its request, so this read ends only when it disconnects.
        async Task WatchAsync()
        {
            try
            {
                await pipe.ReadAsync(new byte[1], stop).ConfigureAwait(false);
                call.Cancel();
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException
                or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Creates the next server instance as soon as one connects, so a slow call never blocks
    /// other clients. Listener failures go to failed and the loop tries again shortly after.
    /// </summary>
    internal static async Task ListenAsync(string pipeName, Func<Stream, CancellationToken, Task> serve,
        Action<string> failed, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(stop).ConfigureAwait(false);
                _ = ConnectionAsync(pipe);
                pipe = null;
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or ObjectDisposedException)
            {
                failed(exception.Message);
                try { await Task.Delay(200, stop).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            finally
            {
                pipe?.Dispose();
            }
        }

        async Task ConnectionAsync(NamedPipeServerStream connection)
        {
            await using (connection)
            {
                try { await serve(connection, stop).ConfigureAwait(false); }
                catch (Exception exception) when (exception is IOException or InvalidDataException
                    or OperationCanceledException or ObjectDisposedException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Returns what follows the prefix in each live pipe name. Windows lists pipes under
    /// \\.\pipe\; elsewhere .NET makes each pipe a socket named CoreFxPipe_&lt;name&gt; in the
    /// temp folder.
    /// </summary>
    internal static IEnumerable<string> Names(string prefix)
    {
        var (folder, marker) = OperatingSystem.IsWindows() ? (@"\\.\pipe\", "") : (Path.GetTempPath(), "CoreFxPipe_");
        return Directory.EnumerateFiles(folder)
            .Select(Path.GetFileName)
            .Where(name => name is not null && name.StartsWith(marker + prefix, StringComparison.Ordinal))
            .Select(name => name![(marker + prefix).Length..])
            .ToArray();
    }
}
