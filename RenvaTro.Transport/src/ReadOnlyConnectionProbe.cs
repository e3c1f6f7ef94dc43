/*
 * Checks, without changing anything, whether the cloud gateway answers HTTP and whether the
 * drawing program reports its status, and returns both results in one report. RunAsync first
 * rejects gateway settings that would send credentials, then runs both checks at the same time,
 * each with its own time limit. Each check catches its expected failures and turns them into a
 * short cause string instead of throwing. A trace opened under a fresh id records the start and
 * the combined outcome.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Text.Json;
using RenvaTro.Contracts;

namespace RenvaTro.Transport;

public static class ReadOnlyConnectionProbe
{
    public static async Task<ConnectionProbeReport> RunAsync(
        HttpClient http, Uri gateway, Func<CancellationToken, Task<CadStatus>> readCad,
        CancellationToken token = default)
    {
        // && binds tighter than ||, so plain http passes only for a loopback host. Any user info,
        // query string or default Authorization header on the client fails, whatever the scheme.
        if (gateway.Scheme != "https" && !gateway.IsLoopback
            || gateway.UserInfo.Length > 0 || gateway.Query.Length > 0
            || http.DefaultRequestHeaders.Authorization is not null)
            throw new ArgumentException("探测只能使用不带登录凭据的健康入口。");

        var id = Guid.NewGuid().ToString("N");
        // The scope is disposed only when RunAsync returns, so it spans both Record calls.
        using var sample = OperationTrace.Begin(id);
        OperationTrace.Record(OperationEvent.probe_started);
        var cloud = Cloud();
        var cad = Cad();
        // Both checks run concurrently, so the probe lasts about as long as the slower one, at
        // most about 8 seconds. Reading .Result after WhenAll does not block.
        await Task.WhenAll(cloud, cad);
        // The outcome is ok only if the cloud returned a 2xx status and the drawing program
        // responded. Readiness is not checked, and a cloud 503 gives failed.
        OperationTrace.Record(OperationEvent.probe_ended, null, null,
            cloud.Result is { Responded: true, HttpStatus: >= 200 and < 300 } && cad.Result.Responded
            ? OperationResult.Success : OperationResult.Failed,
            0, null, cloud.Result.HttpStatus);
        return new ConnectionProbeReport(id, cloud.Result, cad.Result, false, false);

        async Task<ConnectionProbePart> Cloud()
        {
            var clock = Stopwatch.StartNew();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            try
            {
                // A real TCP/TLS/HTTP exchange but no decoded body.
                using var response = await http.GetAsync(
                    new Uri(gateway, "/"), HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                return new(true, clock.ElapsedMilliseconds, (int)response.StatusCode, null, null);
            }
            catch (Exception ex) when (ex is HttpRequestException
                                           or OperationCanceledException or IOException)
            {
                // Cancellation by the caller is also reported as "timeout".
                return new(false, clock.ElapsedMilliseconds, null, null,
                    ex is OperationCanceledException ? "timeout" : "connection_failed");
            }
        }

        async Task<ConnectionProbePart> Cad()
        {
            var clock = Stopwatch.StartNew();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            try
            {
                var status = await readCad(deadline.Token);
                return status is null
                    ? new(false, clock.ElapsedMilliseconds, null, null, "not_running")
                    : new(true, clock.ElapsedMilliseconds, null, status.Readiness, null);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                or UnauthorizedAccessException or InvalidOperationException
                or OperationCanceledException or JsonException)
            {
                var cause = ex is OperationCanceledException ? "timeout"
                    : ex is InvalidDataException ? "response_invalid"
                    : ex is UnauthorizedAccessException ? "access_denied"
                    : ex is InvalidOperationException ? "target_ambiguous"
                    : "connection_failed";
                return new(false, clock.ElapsedMilliseconds, null, null, cause);
            }
        }
    }
}
