/*
 * Holds one signed-in account. Each sign-in path clears the old state and exchanges credentials
 * for a bearer token. The token is confirmed with a profile request, and only then is it stored
 * and Ready published. Every state change goes through Publish, which replaces the immutable
 * snapshot and raises Changed. A generation counter and a matching cancellation source mark each
 * account lifetime. Sign-in, logout and revocation advance them, cancelling linked requests still
 * in flight, and any await that resumes in a newer generation discards its result. Planning access
 * and paid calls read the snapshot and the in-memory token, not the stored credential.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

namespace RenvaTro.Transport;

/// <summary>
/// Ready alone permits cloud planning. Unavailable follows a non-auth failure and keeps token and
/// identity. ExpiredOrDisabled follows revocation and drops both.
/// </summary>
public enum AccountState
{
    SignedOut,
    Verifying,
    Ready,
    ExpiredOrDisabled,
    Unavailable
}

public sealed record AccountSnapshot(
    AccountState State,
    AccountIdentity? Identity,
    string? Message,
    long Generation,
    DateTimeOffset? Refreshed = null)
{
    /// <summary>
    /// Unavailable still counts as writable, so RequireToken accepts a kept token while the service
    /// is unreachable.
    /// </summary>
    public bool CanWrite => State is AccountState.Ready or AccountState.Unavailable;
    public bool CanUseAi => State == AccountState.Ready;
}

public sealed class AccountSession : IDisposable
{
    private readonly GalmeniaClient _api;
    private readonly ICredentialStore _credentials;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Serializes RefreshAsync and BeginLoginAsync, so a profile check and a sign-in never run at
    /// the same time.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    /// <summary>
    /// Cancelled and replaced on every generation advance; requests link to it, so switching
    /// account aborts them.
    /// </summary>
    private CancellationTokenSource _generationSource = new();
    /// <summary>
    /// Captured before an await and compared after it. For example, a login that captured 3 drops
    /// its result if a logout has moved the value to 4.
    /// </summary>
    private long _generation;
    /// <summary>
    /// The bearer in use, set by EstablishAsync after the profile check and the store write both
    /// succeed, or kept unconfirmed when the check of a restored token fails without an auth error.
    /// </summary>
    private string? _token;
    private AccountSnapshot _snapshot = new(AccountState.SignedOut, null, null, 0);

    public AccountSession(GalmeniaClient api, ICredentialStore credentials, TimeProvider? clock = null)
    {
        _api = api;
        _credentials = credentials;
        _clock = clock ?? TimeProvider.System;
    }

    public event Action<AccountSnapshot>? Changed;
    public AccountSnapshot Snapshot => _snapshot;

    /// <summary>
    /// Refreshes first so the decision uses current state, then maps that state to a permit or a
    /// user-facing denial; the trace records the duration in whole milliseconds.
    /// </summary>
    public async Task<Domain.PlanningAccess> VerifyPlanningAccessAsync(CancellationToken token = default)
    {
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        OperationTrace.Record(OperationEvent.AccountVerificationStarted,
            null, null, OperationResult.Pending, 0, reason: OperationReason.Account);
        await RefreshAsync(token);
        // RefreshAsync swallows cancellation of the profile request, so this is where the caller
        // sees it.
        token.ThrowIfCancellationRequested();
        var snapshot = Snapshot;
        var access = snapshot.CanUseAi
            ? Domain.PlanningAccess.Permit()
            : Domain.PlanningAccess.Deny(snapshot.State switch
            {
                AccountState.SignedOut => "请先在右上角登录，再使用云端规划。",
                AccountState.ExpiredOrDisabled => "登录已失效或账号已停用，请在右上角重新登录。",
                AccountState.Unavailable => "账号服务暂时无法连接，尚未发送 AI 请求；登录信息已保留，请稍后重试。",
                AccountState.Verifying => "账号仍在核验，尚未发送 AI 请求，请稍后重试。",
                _ when snapshot.CanWrite => "AI额度不足，请打开账号与额度；明确参数工具仍可使用。",
                _ => "账号授权尚未恢复，尚未发送 AI 请求，请稍后重试。"
            });
        OperationTrace.Record(OperationEvent.AccountVerificationCompleted,
            null, null, access.Allowed ? OperationResult.Success : OperationResult.Failed,
            (long)System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            reason: OperationReason.Account);
        return access;
    }

    /// <summary>
    /// A corrupt store is cleared and reported as signed out. If a login or logout starts during
    /// the read, the generation moves, the saved token is stale, and the method returns without
    /// touching state.
    /// </summary>
    public async Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        long generation = _generation;
        string? saved;
        try { saved = await _credentials.ReadAsync(cancellationToken); }
        catch (InvalidDataException ex)
        {
            if (generation != _generation) return;
            await _credentials.ClearAsync(cancellationToken);
            Publish(AccountState.SignedOut, null, ex.Message);
            return;
        }
        if (generation != _generation) return;
        if (string.IsNullOrWhiteSpace(saved))
        {
            Publish(AccountState.SignedOut, null, null);
            return;
        }
        // EstablishAsync re-verifies the saved token and revokes it if the server refuses it.
        await EstablishAsync(saved, cancellationToken, true);
    }

    /// <summary>
    /// Login, registration and reset all go through BeginLoginAsync and differ only in the call
    /// that yields the LoginReceipt.
    /// </summary>
    public async Task LoginAsync(string email, string password, CancellationToken token = default)
    {
        await BeginLoginAsync(ct => _api.LoginAsync(email, password, ct), token);
    }

    public async Task RegisterAsync(string username, string email, string password, CancellationToken token = default)
    {
        await BeginLoginAsync(ct => _api.RegisterAsync(username, email, password, ct), token);
    }

    public async Task ResetPasswordAsync(string email, string code, string password,
        CancellationToken token = default)
    {
        await BeginLoginAsync(ct => _api.ResetPasswordAsync(email, code, password, ct), token);
    }

    public async Task ChangePasswordAsync(string oldPassword, string newPassword,
        CancellationToken token = default)
    {
        // The server returns a new token, which EstablishAsync verifies and persists in place of
        // the old one.
        string bearer = RequireToken();
        long generation = _generation;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _generationSource.Token);
        var receipt = await _api.ChangePasswordAsync(bearer, oldPassword, newPassword, linked.Token);
        // A switch during the call means the new token belongs to a session that no longer exists,
        // so it is dropped.
        if (generation != _generation) return;
        await EstablishAsync(receipt.Token, token);
    }

    public Task<ResetCodeReceipt> SendResetCodeAsync(string email, CancellationToken token = default)
        => _api.SendResetCodeAsync(email, token);

    /// <summary>
    /// Success publishes Ready with a refresh time, and 401 or 403 revokes. Cancellation leaves
    /// Verifying as published; any other failure publishes Unavailable, keeping identity and token.
    /// </summary>
    public async Task RefreshAsync(CancellationToken token = default)
    {
        await _mutex.WaitAsync(token);
        try
        {
            string? bearer = _token;
            if (bearer is null)
            {
                // The previous message carries over so a revocation or failed-login reason stays
                // visible.
                Publish(AccountState.SignedOut, null, Snapshot.Message);
                return;
            }
            // Identity and message carry over, so the account stays shown while it is checked.
            Publish(AccountState.Verifying, Snapshot.Identity, Snapshot.Message);
            long generation = _generation;
            try
            {
                var identity = await _api.GetProfileAsync(bearer, token);
                if (generation != _generation) return;
                Publish(AccountState.Ready, identity, null, _clock.GetLocalNow());
            }
            catch (GalmeniaException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                if (generation != _generation) return;
                await RevokeAsync("登录已失效或账号已停用，请重新登录。");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (generation != _generation) return;
                Publish(AccountState.Unavailable, Snapshot.Identity, ex.Message);
            }
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// If the redemption completes after an account switch, the receipt is withheld by throwing
    /// cancellation. Otherwise a refresh runs so the snapshot's state and refresh time are updated.
    /// </summary>
    public async Task<RedeemReceipt> RedeemAsync(string key, CancellationToken token = default)
    {
        string bearer = RequireToken();
        long generation = _generation;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _generationSource.Token);
        var receipt = await _api.RedeemAsync(bearer, key, linked.Token);
        if (generation != _generation)
            throw new OperationCanceledException("账号已切换，兑换结果不再展示。");
        await RefreshAsync(token);
        return receipt;
    }

    public async Task<IReadOnlyList<PayTier>> GetTiersAsync(CancellationToken token = default)
        => await _api.GetTiersAsync(RequireToken(), token);

    /// <summary>
    /// Same generation guard as redemption: an order created for a previous account is not
    /// returned.
    /// </summary>
    public async Task<PayOrder> CreateOrderAsync(PayTier tier, CancellationToken token = default)
    {
        string bearer = RequireToken();
        long generation = _generation;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _generationSource.Token);
        var order = await _api.CreateOrderAsync(bearer, tier, linked.Token);
        if (generation != _generation)
            throw new OperationCanceledException("账号已切换，订单结果不再展示。");
        return order;
    }

    /// <summary>
    /// Called repeatedly while polling; a generation change ends polling by throwing cancellation.
    /// </summary>
    public async Task<PayOrderStatus> GetOrderStatusAsync(string orderId, CancellationToken token = default)
    {
        string bearer = RequireToken();
        long generation = _generation;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _generationSource.Token);
        var status = await _api.GetOrderStatusAsync(bearer, orderId, linked.Token);
        if (generation != _generation)
            throw new OperationCanceledException("账号已切换，已停止订单轮询。");
        return status;
    }

    /// <summary>
    /// The generation advances first so in-flight operations drop their results. The store is
    /// cleared last, after signed out is already published.
    /// </summary>
    public async Task LogoutAsync(CancellationToken token = default)
    {
        AdvanceGeneration();
        _token = null;
        Publish(AccountState.SignedOut, null, null);
        await _credentials.ClearAsync(token);
    }

    /// <summary>
    /// The provider captures the current generation and user and asks for the token on each use. It
    /// gets null once AI is no longer allowed, the generation moves or the user differs, so it
    /// never sends another account's token.
    /// </summary>
    public Domain.IPlanningProvider CreatePlanningProvider(HttpClient http)
    {
        long generation = Snapshot.Generation;
        long? user = Snapshot.Identity?.UserId;
        // Only the three listed names are accepted; unset or any other value falls back to the
        // first.
        var variant = Environment.GetEnvironmentVariable("RENVATRO_PLANNING_MODEL")?.Trim();
        var model = variant is "qwen3.8-flash" or "qwen-plus" or "qwen-max"
            ? variant : "qwen3.8-flash";
        return new RemotePlanningProvider(http,
            new Uri(Environment.GetEnvironmentVariable("RENVATRO_PLANNING_URL") ?? "https://api.cloud-planner.example"), model,
            () => Snapshot.CanUseAi && Snapshot.Generation == generation
                && Snapshot.Identity?.UserId == user ? _token : null);
    }

    /// <summary>
    /// Under the mutex, the old session ends before the request: new generation, and both token and
    /// stored credential cleared. A failed sign-in therefore never leaves the previous account
    /// active. Any failure in the current generation publishes SignedOut and is rethrown.
    /// </summary>
    private async Task BeginLoginAsync(Func<CancellationToken, Task<LoginReceipt>> login, CancellationToken token)
    {
        await _mutex.WaitAsync(token);
        try
        {
            AdvanceGeneration();
            long generation = _generation;
            _token = null;
            Publish(AccountState.Verifying, null, "正在登录…");
            await _credentials.ClearAsync(token);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _generationSource.Token);
            try
            {
                var receipt = await login(linked.Token);
                if (generation != _generation) return;
                await EstablishAsync(receipt.Token, token);
            }
            catch
            {
                if (generation == _generation)
                    Publish(AccountState.SignedOut, null, "登录未完成，请检查输入后重试。");
                throw;
            }
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Only a token the profile endpoint accepts is written to the store. A rejected token revokes
    /// the session; any other failure keeps a restored token as Unavailable and revokes a new one.
    /// The error is rethrown. Cancellation propagates without revoking.
    /// </summary>
    private async Task EstablishAsync(string bearer, CancellationToken token, bool restoring = false)
    {
        Publish(AccountState.Verifying, null, "正在验证账号…");
        long generation = _generation;
        try
        {
            var identity = await _api.GetProfileAsync(bearer, token);
            // Throwing rather than returning tells the caller the login did not take effect.
            if (generation != _generation)
                throw new OperationCanceledException("账号已切换，旧登录结果已丢弃。");
            await _credentials.WriteAsync(bearer, token);
            if (generation != _generation)
                throw new OperationCanceledException("账号已切换，旧登录结果已丢弃。");
            _token = bearer;
            Publish(AccountState.Ready, identity, null, _clock.GetLocalNow());
        }
        catch (OperationCanceledException) { throw; }
        catch (GalmeniaException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            if (generation != _generation) throw;
            await RevokeAsync("服务器拒绝了这次登录。");
            throw;
        }
        catch (Exception ex)
        {
            if (generation != _generation) throw;
            // A new token is not in the store yet, so only a restored one is kept.
            if (!restoring) { await RevokeAsync($"账号验证未通过：{ex.Message}"); throw; }
            _token = bearer;
            Publish(AccountState.Unavailable, null, $"账号验证未通过：{ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Ends in ExpiredOrDisabled with a reason, unlike logout. ClearAsync gets no token, so the
    /// caller's cancellation cannot stop the clear.
    /// </summary>
    private async Task RevokeAsync(string message)
    {
        AdvanceGeneration();
        _token = null;
        await _credentials.ClearAsync();
        Publish(AccountState.ExpiredOrDisabled, null, message);
    }

    public async Task InvalidateAsync(string message) => await RevokeAsync(message);

    /// <summary>
    /// Accepts Ready or Unavailable with a held token; otherwise paid and quota calls fail before
    /// any request is sent.
    /// </summary>
    private string RequireToken()
    {
        if (!Snapshot.CanWrite || _token is null)
            throw new GalmeniaException("请先登录并验证账号。");
        return _token;
    }

    /// <summary>
    /// The new source is installed before the old one is cancelled and disposed, so the field never
    /// refers to a cancelled source.
    /// </summary>
    private void AdvanceGeneration()
    {
        Interlocked.Increment(ref _generation);
        var old = _generationSource;
        _generationSource = new CancellationTokenSource();
        old.Cancel();
        old.Dispose();
    }

    private void Publish(AccountState state, AccountIdentity? identity, string? message,
        DateTimeOffset? refreshed = null)
    {
        // Stamps the current generation, which CreatePlanningProvider's token check compares
        // against.
        _snapshot = new AccountSnapshot(state, identity, message, _generation, refreshed);
        Changed?.Invoke(_snapshot);
    }

    public void Dispose()
    {
        _generationSource.Cancel();
        _generationSource.Dispose();
        _mutex.Dispose();
    }
}
