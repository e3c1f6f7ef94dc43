/*
 * A recharge order created for a priced tier, paid by scanning its WeChat QR code, and the order
 * state read back while the desktop polls it. An order that is closed, expired or failed has ended
 * without payment.
 */
namespace RenvaTro.Transport;

public sealed record PayOrder(string OrderId, decimal Amount, int Quota, string Title, Uri QrUrl);

public sealed record PayOrderStatus(string OrderId, string Status, bool Paid)
{
    public bool Terminal => Status is "closed" or "expired" or "failed";
}
