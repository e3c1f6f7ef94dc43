/*
 * The desktop's recharge flow over AccountSession. It holds at most one order, tied to the account
 * that made it (another account signed in sees none): a still-open order for the same tier is
 * resumed instead of creating another, QueryAsync reads its payment state, and FinishOrder forgets
 * it once it is paid or ended. When a create request fails without a clear
 * answer from the service (network fault, timeout, cancellation) the order may exist anyway, so
 * creation stays blocked as uncertain until the order is finished, avoiding a double payment.
 */
namespace RenvaTro.Transport;

public sealed class AccountRechargeSession(AccountSession session)
{
    private PayOrder? _order;
    private long? _owner;
    public PayOrder? Order => _owner == session.Snapshot.Identity?.UserId ? _order : null;
    public bool Paid { get; private set; }
    public bool Terminal { get; private set; }
    public bool CreationUncertain { get; private set; }

    public async Task<PayOrder> CreateOrResumeAsync(PayTier tier, CancellationToken token)
    {
        if (Order is { } pending && !Paid && !Terminal
            && pending.Amount == tier.Amount && pending.Quota == tier.Quota && pending.Title == tier.Title)
            return pending;
        if (CreationUncertain)
            throw new GalmeniaException("上次下单结果未确认，请先核对充值结果，避免重复下单。");
        try
        {
            var order = await session.CreateOrderAsync(tier, token);
            (_order, _owner, Paid, Terminal) = (order, session.Snapshot.Identity?.UserId, false, false);
            return order;
        }
        catch (Exception exception) when (exception is not GalmeniaException)
        {
            CreationUncertain = true;
            throw;
        }
    }

    public async Task QueryAsync(CancellationToken token)
    {
        if (Order is not { } order) return;
        var status = await session.GetOrderStatusAsync(order.OrderId, token);
        if (!ReferenceEquals(order, Order)) return;
        Paid = status.Paid;
        Terminal = !status.Paid && status.Terminal;
    }

    public void FinishOrder()
    {
        (_order, Paid, Terminal, CreationUncertain) = (null, false, false, false);
    }
}
