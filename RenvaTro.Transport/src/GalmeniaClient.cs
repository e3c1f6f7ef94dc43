/*
 * HTTP client for the Galmenia account service: sign-in, registration, password reset and change,
 * the profile check that confirms a bearer token, redeem keys and the WeChat recharge orders. Every
 * call is one JSON request with the client identity headers; a non-2xx answer becomes a
 * GalmeniaException carrying the HTTP status (401/403 mean the token is revoked or the account
 * disabled), an HttpClient timeout surfaces as TimeoutException and other transport faults as
 * HttpRequestException. A client handed an HttpClient without a base address uses
 * RENVATRO_ACCOUNT_URL, or the service's public address when that is unset.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RenvaTro.Transport;

public sealed class GalmeniaException : Exception
{
    public GalmeniaException(string message) : base(message) { }
    public GalmeniaException(string message, HttpStatusCode statusCode) : base(message) => StatusCode = statusCode;

    /// <summary>
    /// Null for local refusals such as "not signed in"; otherwise the service's HTTP status.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }
}

public sealed class GalmeniaClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Uri _base;

    public GalmeniaClient(HttpClient http)
    {
        _http = http;
        _base = http.BaseAddress ?? new Uri(Environment.GetEnvironmentVariable("RENVATRO_ACCOUNT_URL")
            ?? "https://api.account-service.example");
    }

    public Task<LoginReceipt> LoginAsync(string email, string password, CancellationToken token)
        => SendAsync<LoginReceipt>(HttpMethod.Post, "/api/v1/auth/login", null, new { email, password }, token);

    public Task<LoginReceipt> RegisterAsync(string username, string email, string password, CancellationToken token)
        => SendAsync<LoginReceipt>(HttpMethod.Post, "/api/v1/auth/register", null, new { username, email, password }, token);

    public Task<ResetCodeReceipt> SendResetCodeAsync(string email, CancellationToken token)
        => SendAsync<ResetCodeReceipt>(HttpMethod.Post, "/api/v1/auth/reset-code", null, new { email }, token);

    public Task<LoginReceipt> ResetPasswordAsync(string email, string code, string password, CancellationToken token)
        => SendAsync<LoginReceipt>(HttpMethod.Post, "/api/v1/auth/reset-password", null, new { email, code, password }, token);

    /// <summary>
    /// The service revokes the old token and answers with a new one.
    /// </summary>
    public Task<LoginReceipt> ChangePasswordAsync(string bearer, string oldPassword, string newPassword, CancellationToken token)
        => SendAsync<LoginReceipt>(HttpMethod.Post, "/api/v1/auth/change-password", bearer, new { oldPassword, newPassword }, token);

    public Task<AccountIdentity> GetProfileAsync(string bearer, CancellationToken token)
        => SendAsync<AccountIdentity>(HttpMethod.Get, "/api/v1/account/profile", bearer, null, token);

    public Task<RedeemReceipt> RedeemAsync(string bearer, string key, CancellationToken token)
        => SendAsync<RedeemReceipt>(HttpMethod.Post, "/api/v1/account/redeem", bearer, new { key }, token);

    public async Task<IReadOnlyList<PayTier>> GetTiersAsync(string bearer, CancellationToken token)
        => await SendAsync<PayTier[]>(HttpMethod.Get, "/api/v1/pay/tiers", bearer, null, token);

    public Task<PayOrder> CreateOrderAsync(string bearer, PayTier tier, CancellationToken token)
        => SendAsync<PayOrder>(HttpMethod.Post, "/api/v1/pay/orders", bearer, new { tierId = tier.Id }, token);

    public Task<PayOrderStatus> GetOrderStatusAsync(string bearer, string orderId, CancellationToken token)
        => SendAsync<PayOrderStatus>(HttpMethod.Get, "/api/v1/pay/orders/" + Uri.EscapeDataString(orderId), bearer, null, token);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? bearer, object? body, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, new Uri(_base, path));
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        GalmeniaProtocol.Identify(request);
        try
        {
            using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new GalmeniaException(await ErrorMessageAsync(response, token).ConfigureAwait(false), response.StatusCode);
            try
            {
                return await response.Content.ReadFromJsonAsync<T>(Json, token).ConfigureAwait(false)
                    ?? throw new GalmeniaException("账号服务返回了空内容。", response.StatusCode);
            }
            catch (JsonException)
            {
                throw new GalmeniaException("账号服务返回的内容无法识别。", response.StatusCode);
            }
        }
        // HttpClient reports its own Timeout as a cancellation whose inner exception is a
        // TimeoutException; the caller's cancellation passes through unchanged.
        catch (TaskCanceledException exception) when (!token.IsCancellationRequested && exception.InnerException is TimeoutException)
        {
            throw new TimeoutException("账号服务响应超时。", exception);
        }
    }

    /// <summary>
    /// Reads {"detail":"..."} or {"detail":{"message":"..."}}; any other body gives a message
    /// naming the HTTP status.
    /// </summary>
    private static async Task<string> ErrorMessageAsync(HttpResponseMessage response, CancellationToken token)
    {
        var fallback = $"账号服务返回HTTP {(int)response.StatusCode}，请稍后重试。";
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("detail", out var detail))
                return fallback;
            if (detail.ValueKind == JsonValueKind.Object && detail.TryGetProperty("message", out var message)) detail = message;
            return detail.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(detail.GetString()) ? detail.GetString()! : fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}
