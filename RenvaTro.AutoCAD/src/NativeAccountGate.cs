/*
 * Keeps an account write lease refreshed every ten seconds on a background task and gates commands
 * on the lease check. Stop cancels the loop, but because _stop stays set, a later Start does
 * nothing. VerifyForCommand blocks its caller until the check completes.
 */
using RenvaTro.Transport;
using Autodesk.AutoCAD.EditorInput;
using System.Net.Http;
namespace RenvaTro.AutoCAD;

internal static class NativeAccountGate
{
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("RENVATRO_ACCOUNT_URL") ?? "https://api.account-service.example"),
        Timeout = TimeSpan.FromSeconds(8)
    };
    private static readonly GalmeniaClient Api = new(Http);
    private static readonly AccountWriteLease Lease = new(Api, new WindowsCredentialStore());
    private static CancellationTokenSource? _stop;
    private static Task? _background;
    internal static void Start()
    {
        if (_stop is not null) return;
        _stop = new CancellationTokenSource(); var token = _stop.Token;
        _background = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
            // The first refresh runs immediately. Refresh errors are ignored unless cancellation
            // was requested, so the loop keeps going.
            try { while (true) { try { await Lease.RefreshAsync(token).ConfigureAwait(false); } catch (Exception) when (!token.IsCancellationRequested) { } if (!await timer.WaitForNextTickAsync(token).ConfigureAwait(false)) return; } }
            catch (OperationCanceledException) { }
        });
    }
    internal static void Stop() => _stop?.Cancel();
    /// <summary>
    /// DiagnoseAsync forces a refresh, while VerifyAsync only checks the current lease.
    /// </summary>
    internal static Task<AccountWriteVerification> DiagnoseAsync(CancellationToken token = default) => Lease.RefreshAsync(token);
    internal static Task<AccountWriteVerification> VerifyAsync(CancellationToken token = default) =>
        Lease.CheckAsync(token);
    internal static bool VerifyForCommand(Editor editor)
    {
        // Task.Run keeps the awaited check off the caller's synchronization context while the
        // caller blocks.
        var result = Task.Run(() => VerifyAsync(CancellationToken.None)).GetAwaiter().GetResult();
        if (!result.Allowed)
            editor.WriteMessage($"\n{result.Message} [{result.Code}]\n");
        return result.Allowed;
    }
}
