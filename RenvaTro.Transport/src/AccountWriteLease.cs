/*
 * Keeps a two-minute permission to change drawings, tied to a SHA-256 fingerprint of the stored
 * credential. RefreshAsync does the network check and, on success, records the fingerprint and
 * time. CheckAsync only compares the current credential and the elapsed time locally. Any mismatch
 * clears the fingerprint, so writes resume only after another refresh succeeds.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenvaTro.Transport;

public sealed class AccountWriteLease
{
    /// <summary>
    /// Verified at t: a check at t plus 1:59 passes, while one at exactly t plus 2:00 fails, since
    /// the comparison is &gt;=.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);
    private readonly GalmeniaClient _api;
    private readonly ICredentialStore _store;
    private readonly TimeProvider _clock;
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private readonly object _sync = new();
    /// <summary>
    /// Hash of the verified credential, null when there is no valid lease; the token itself is not
    /// held.
    /// </summary>
    private string? _fingerprint;
    private long _verifiedAt;
    /// <summary>
    /// Returned when the store cannot be read or the credential changed during a refresh.
    /// </summary>
    private AccountWriteVerification _last = new(false, "account_verifying", "正在后台核验账号，请稍候再操作。未修改图纸。");

    public AccountWriteLease(GalmeniaClient api, ICredentialStore store, TimeProvider? clock = null)
    {
        _api = api;
        _store = store;
        _clock = clock ?? TimeProvider.System;
    }

    private static string Fingerprint(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Makes no network call; a caller needing a fresh lease must run RefreshAsync.
    /// </summary>
    public async Task<AccountWriteVerification> CheckAsync(CancellationToken token)
    {
        string? credential;
        try { credential = await _store.ReadAsync(token).ConfigureAwait(false); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Revoke(new(false, "account_credential_unreadable", "本机登录凭证无法读取，请重新登录。未修改图纸。"));
            return Last();
        }
        lock (_sync)
        {
            if (string.IsNullOrWhiteSpace(credential))
            {
                _fingerprint = null;
                return new(false, "account_missing", "请先登录账号。未修改图纸。");
            }
            // A different credential, such as after a new login, invalidates the lease until a
            // refresh verifies it.
            if (_fingerprint != Fingerprint(credential))
            {
                _fingerprint = null;
                return new(false, "account_verifying", "账号已变化，正在后台核验，请稍候。未修改图纸。");
            }
            if (_clock.GetElapsedTime(_verifiedAt) >= Lifetime)
            {
                _fingerprint = null;
                return new(false, "account_lease_expired", "账号授权已过期，正在后台恢复；请等待账号核验完成。未修改图纸。");
            }
            return new(true, "account_valid", "账号授权有效。");
        }
    }

    /// <summary>
    /// _refresh serializes refreshes, while _sync guards the fields shared with CheckAsync.
    /// </summary>
    public async Task<AccountWriteVerification> RefreshAsync(CancellationToken token)
    {
        await _refresh.WaitAsync(token).ConfigureAwait(false);
        try
        {
            string? credential;
            try { credential = await _store.ReadAsync(token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                Revoke(new(false, "account_credential_unreadable", "本机登录凭证无法读取，请重新登录。未修改图纸。"));
                return Last();
            }
            // The verifier gets a fixed copy, so the profile check and the later comparison
            // concern the same value even if the store changes meanwhile.
            var cached = new CapturedCredential(credential);
            var result = await new AccountWriteVerifier(_api, cached).VerifyAsync(token).ConfigureAwait(false);
            if (result.Allowed)
            {
                // Re-reading catches a login or logout during the network call; granting the lease
                // then would bind it to an unchecked credential.
                string? current;
                try { current = await _store.ReadAsync(token).ConfigureAwait(false); }
                catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    Revoke(new(false, "account_credential_unreadable", "本机登录凭证无法读取，请重新登录。未修改图纸。"));
                    return Last();
                }
                if (current != credential)
                {
                    Revoke(new(false, "account_changed", "账号已变化，等待重新核验。"));
                    return Last();
                }
                lock (_sync)
                {
                    // Non-null here, since the verifier denies an empty credential.
                    _fingerprint = Fingerprint(credential!);
                    _verifiedAt = _clock.GetTimestamp();
                    _last = result;
                }
            }
            else if (result.Code is "account_network_unavailable" or "account_check_timeout")
            {
                // Transient failures update only _last. A lease granted earlier keeps working
                // until its two minutes run out.
                lock (_sync) _last = result;
            }
            else Revoke(result);
            return result;
        }
        finally { _refresh.Release(); }
    }

    private void Revoke(AccountWriteVerification result)
    {
        lock (_sync)
        {
            _fingerprint = null;
            _last = result;
        }
    }

    private AccountWriteVerification Last()
    {
        lock (_sync) return _last;
    }

    /// <summary>
    /// Read-only store handing one fixed value to AccountWriteVerifier, which only reads.
    /// </summary>
    private sealed class CapturedCredential(string? value) : ICredentialStore
    {
        public Task<string?> ReadAsync(CancellationToken token = default) => Task.FromResult(value);
        public Task WriteAsync(string value, CancellationToken token = default) => throw new NotSupportedException();
        public Task ClearAsync(CancellationToken token = default) => throw new NotSupportedException();
    }
}
