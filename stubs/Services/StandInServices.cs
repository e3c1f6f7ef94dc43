/*
 * STAND-IN, not the real services: Galmenia's account service, its cloud planning service and the
 * gateway health probe cannot be had here, so this one small program answers for all three on
 * 127.0.0.1 (start it with --urls http://127.0.0.1:PORT and point RENVATRO_ACCOUNT_URL,
 * RENVATRO_PLANNING_URL and RENVATRO_GATEWAY_URL at that address).
 *  - Account: registers accounts in memory, signs them in with their password and hands out
 *    bearer tokens; the profile answers for a live token and 401 for any other. A reset code is
 *    printed on this console instead of being mailed; a reset or a password change revokes the
 *    account's tokens and issues a new one.
 *  - Billing answers unpaid: tiers are listed, an order is created but never becomes paid (its
 *    payment code is a blank placeholder image), and every redeem key is refused.
 *  - Planning (POST /api/v1/chat/completions): a plain stand-in for the language model, no canned
 *    plans. It checks the bearer against the live tokens and charges the account one use per
 *    planning task (the X-Galmenia-Task header; the task's later requests are not charged again),
 *    refusing a new task with 402 quota_exceeded once none is left. It answers in the
 *    chat-completion envelope. When the last user message is itself a planner reply (a JSON
 *    object with kind, message and optionally plan) that text is the content; otherwise the
 *    content is a clarification naming the tools the request offered.
 *  - Gateway probe: GET / answers 200.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTro.Services;

public static class StandInServices
{
    private sealed record Account(long UserId, string Username, string Email, string Password, int QuotaTotal, int QuotaUsed);
    private sealed record Tier(string Id, decimal Amount, int Quota, string Title, string Badge, string Description, bool IsDebug);
    private sealed record Order(string OrderId, string Email, Tier Tier);

    private static readonly Tier[] Tiers =
    [
        new("basic", 9.9m, 100, "基础包", "", "100 次 AI 规划", false),
        new("standard", 29.9m, 400, "标准包", "常用", "400 次 AI 规划", false),
    ];

    // A blank 1x1 PNG standing in for the payment code.
    private static readonly byte[] BlankQr = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg==");

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var sync = new object();
        var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        var resetCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var orders = new Dictionary<string, Order>(StringComparer.Ordinal);
        var chargedTasks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        IResult Error(int status, string message) => Results.Json(new { detail = message }, statusCode: status);
        object Identity(Account a) => new { a.UserId, a.Username, a.Email, a.QuotaTotal, a.QuotaUsed, QuotaRemaining = a.QuotaTotal - a.QuotaUsed, Status = "active" };
        // Issues a new token; revoking drops every earlier token of the account first.
        object Issue(Account a, bool revoke)
        {
            if (revoke) foreach (var old in tokens.Where(t => t.Value == a.Email).Select(t => t.Key).ToArray()) tokens.Remove(old);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens[token] = a.Email;
            return new { token, account = Identity(a) };
        }
        Account? Bearer(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal)
                && tokens.TryGetValue(header["Bearer ".Length..], out var email) ? accounts[email] : null;
        }
        static string Text(JsonElement body, string name)
            => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";

        app.MapGet("/", () => Results.Text("RenvaTro service stand-in"));

        app.MapPost("/api/v1/auth/register", (JsonElement body) =>
        {
            string username = Text(body, "username"), email = Text(body, "email"), password = Text(body, "password");
            if (username.Length == 0 || !email.Contains('@') || password.Length < 6) return Error(400, "请填写用户名、有效邮箱和至少6位密码。");
            lock (sync)
            {
                if (accounts.ContainsKey(email)) return Error(409, "该邮箱已注册，请直接登录。");
                var account = accounts[email] = new Account(accounts.Count + 1, username, email, password, 20, 0);
                return Results.Json(Issue(account, false));
            }
        });

        app.MapPost("/api/v1/auth/login", (JsonElement body) =>
        {
            lock (sync)
                return accounts.TryGetValue(Text(body, "email"), out var account) && account.Password == Text(body, "password")
                    ? Results.Json(Issue(account, false)) : Error(401, "邮箱或密码错误。");
        });

        app.MapPost("/api/v1/auth/reset-code", (JsonElement body) =>
        {
            var email = Text(body, "email");
            lock (sync)
            {
                if (accounts.ContainsKey(email))
                {
                    var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
                    resetCodes[email] = code;
                    Console.WriteLine($"[stand-in] 重置验证码 {email}: {code}");
                }
            }
            return Results.Json(new { message = "如果该邮箱已注册，验证码已发送。", resendAfter = 60 });
        });

        app.MapPost("/api/v1/auth/reset-password", (JsonElement body) =>
        {
            string email = Text(body, "email"), password = Text(body, "password");
            lock (sync)
            {
                if (!resetCodes.TryGetValue(email, out var code) || code != Text(body, "code")) return Error(400, "验证码错误或已失效。");
                if (password.Length < 6) return Error(400, "新密码至少6位。");
                resetCodes.Remove(email);
                var account = accounts[email] = accounts[email] with { Password = password };
                return Results.Json(Issue(account, true));
            }
        });

        app.MapPost("/api/v1/auth/change-password", (HttpRequest request, JsonElement body) =>
        {
            lock (sync)
            {
                if (Bearer(request) is not { } account) return Error(401, "登录已失效，请重新登录。");
                if (account.Password != Text(body, "oldPassword")) return Error(400, "原密码不正确。");
                if (Text(body, "newPassword").Length < 6) return Error(400, "新密码至少6位。");
                account = accounts[account.Email] = account with { Password = Text(body, "newPassword") };
                return Results.Json(Issue(account, true));
            }
        });

        app.MapGet("/api/v1/account/profile", (HttpRequest request) =>
        {
            lock (sync) return Bearer(request) is { } account ? Results.Json(Identity(account)) : Error(401, "登录已失效，请重新登录。");
        });

        app.MapPost("/api/v1/account/redeem", (HttpRequest request) =>
        {
            lock (sync) return Bearer(request) is null ? Error(401, "登录已失效，请重新登录。") : Error(400, "兑换码无效或已使用。");
        });

        app.MapGet("/api/v1/pay/tiers", (HttpRequest request) =>
        {
            lock (sync) return Bearer(request) is null ? Error(401, "登录已失效，请重新登录。") : Results.Json(Tiers);
        });

        app.MapPost("/api/v1/pay/orders", (HttpRequest request, JsonElement body) =>
        {
            lock (sync)
            {
                if (Bearer(request) is not { } account) return Error(401, "登录已失效，请重新登录。");
                if (Tiers.FirstOrDefault(t => t.Id == Text(body, "tierId")) is not { } tier) return Error(404, "套餐不存在。");
                var id = Guid.NewGuid().ToString("N");
                orders[id] = new Order(id, account.Email, tier);
                return Results.Json(new
                {
                    orderId = id, amount = tier.Amount, quota = tier.Quota, title = tier.Title,
                    qrUrl = $"{request.Scheme}://{request.Host}/api/v1/pay/orders/{id}/qr"
                });
            }
        });

        // Orders stay pending: the stand-in has no payment channel, so nothing is ever paid.
        app.MapGet("/api/v1/pay/orders/{id}", (HttpRequest request, string id) =>
        {
            lock (sync)
            {
                if (Bearer(request) is not { } account) return Error(401, "登录已失效，请重新登录。");
                return orders.TryGetValue(id, out var order) && order.Email == account.Email
                    ? Results.Json(new { orderId = id, status = "pending", paid = false }) : Error(404, "订单不存在。");
            }
        });

        // Read by the desktop's image loader, which sends no bearer.
        app.MapGet("/api/v1/pay/orders/{id}/qr", (string id) =>
        {
            lock (sync) return orders.ContainsKey(id) ? Results.File(BlankQr, "image/png") : Error(404, "订单不存在。");
        });

        app.MapPost("/api/v1/chat/completions", (HttpRequest request, JsonElement body) =>
        {
            lock (sync)
            {
                if (Bearer(request) is not { } account)
                    return Results.Json(new { detail = new { message = "登录已失效，请重新登录。", code = "unauthorized" } }, statusCode: 401);
                // One use per planning task: its later requests (answers, corrections) are not charged
                // again; a request naming no task is a task of its own.
                var task = request.Headers["X-Galmenia-Task"].ToString() is { Length: > 0 } id ? id : Guid.NewGuid().ToString();
                if (!chargedTasks.Contains(task) && account.QuotaUsed >= account.QuotaTotal)
                    return Results.Json(new { detail = new { message = "可用额度已耗尽，请充值后继续使用。", code = "quota_exceeded" } }, statusCode: 402);
                if (chargedTasks.Add(task)) accounts[account.Email] = account with { QuotaUsed = account.QuotaUsed + 1 };
            }
            var messages = body.TryGetProperty("messages", out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().ToArray() : [];
            var lastUser = messages.LastOrDefault(m => Text(m, "role") == "user");
            var content = PlannerReply(lastUser.ValueKind == JsonValueKind.Object ? Text(lastUser, "content") : "")
                ?? JsonSerializer.Serialize(new { kind = "clarification", message = Clarification(messages) });
            return Results.Json(new
            {
                choices = new[] { new { message = new { role = "assistant", content }, finish_reason = "stop" } },
                usage = new { prompt_tokens = body.GetRawText().Length / 4, completion_tokens = content.Length / 4 }
            });
        });

        return app;
    }

    /// <summary>
    /// The text itself when it is a JSON object with a string kind and message; otherwise null.
    /// </summary>
    private static string? PlannerReply(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String
                && root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String ? text : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Names the tools listed after "允许工具及schema：" in the system messages.
    /// </summary>
    private static string Clarification(JsonElement[] messages)
    {
        const string marker = "允许工具及schema：";
        var ids = new List<string>();
        foreach (var message in messages)
        {
            var content = message.ValueKind == JsonValueKind.Object && message.TryGetProperty("content", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            var at = content.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0) continue;
            try
            {
                using var tools = JsonDocument.Parse(content[(at + marker.Length)..]);
                ids.AddRange(tools.RootElement.EnumerateArray().Select(tool => tool.GetProperty("id").GetString()!));
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException) { }
        }
        return ids.Count == 0
            ? "规划服务替身读不懂这句话，本次请求也没有提供可用工具；请换成明确的绘图要求。"
            : "规划服务替身读不懂这句话。请说明要用哪个工具和哪些参数，本次可用工具：" + string.Join("、", ids) + "。";
    }
}
