/*
 * Immutable records for account identity and quota, a login token, the reset-code resend delay,
 * redeemed quota totals and priced quota tiers.
 */
namespace RenvaTro.Transport;

public sealed record AccountIdentity(long UserId, string Username, string Email, int QuotaTotal, int QuotaUsed, int QuotaRemaining, string Status);
public sealed record LoginReceipt(string Token, AccountIdentity Account);
public sealed record ResetCodeReceipt(string Message, int ResendAfter);
public sealed record RedeemReceipt(int AddedQuota, int NewQuotaTotal, int QuotaRemaining);
public sealed record PayTier(string Id, decimal Amount, int Quota, string Title, string Badge, string Description, bool IsDebug);
