/*
 * Performs one uncached account check. It reads the stored credential and asks the profile
 * endpoint to accept it. Each expected failure becomes a denial with a stable code and a message
 * saying the drawing was not changed.
 */
namespace RenvaTro.Transport;

public sealed record AccountWriteVerification(bool Allowed, string Code, string Message);

public sealed class AccountWriteVerifier
{
    private readonly GalmeniaClient _api;
    private readonly ICredentialStore _credentials;

    public AccountWriteVerifier(GalmeniaClient api, ICredentialStore credentials)
    {
        _api = api;
        _credentials = credentials;
    }

    public async Task<AccountWriteVerification> VerifyAsync(CancellationToken token)
    {
        string? bearer;
        try { bearer = await _credentials.ReadAsync(token).ConfigureAwait(false); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return new(false, "account_credential_unreadable", "本机登录凭证无法读取，请重新登录。未修改图纸。");
        }
        // Empty or whitespace counts as signed out, with no network call.
        if (string.IsNullOrWhiteSpace(bearer))
            return new(false, "account_missing", "请先登录账号。未修改图纸。");
        try
        {
            // The profile is discarded; only acceptance matters.
            await _api.GetProfileAsync(bearer, token).ConfigureAwait(false);
            return new(true, "account_valid", "账号授权有效。");
        }
        catch (GalmeniaException exception) when (exception.StatusCode is System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.Forbidden)
        {
            // AccountWriteLease revokes on this code but treats the timeout and network codes as
            // transient.
            return new(false, "account_invalid", "账号凭证无效或已停用，请重新登录。未修改图纸。");
        }
        catch (TimeoutException)
        {
            return new(false, "account_check_timeout", "账号校验超时，请稍后重试。未修改图纸。");
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            // Cancellation of the caller's token is reported as unreachable rather than thrown.
            return new(false, "account_network_unavailable", "账号服务暂时不可达，请稍后重试。未修改图纸。");
        }
    }
}
