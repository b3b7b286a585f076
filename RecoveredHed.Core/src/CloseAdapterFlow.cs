/*
 * Closes a broker order by ticket and wraps the broker call in BrokerOrderAttempts.Run for
 * retries. A ticket that can't be found returns null without any attempt. MT4 market orders are
 * closed at a price, pending kinds are deleted, and MT5 positions are closed once their kind is
 * resolved.
 */
using System;

namespace RecoveredHed.Core;

public sealed record Mt4CloseOrder(int Ticket, string Symbol, double Volume, int Kind);

public static class CloseAdapterFlow
{
    public static Mt4CloseOrder? CloseMt4(int ticket, double price, int attempts,
        Func<int, Mt4CloseOrder?> findOrder, Func<string, QuoteFields?> getQuote,
        Func<Mt4CloseOrder, double, Mt4CloseOrder?> close, Action<Mt4CloseOrder> delete, Action<int> delay)
    {
        var order = findOrder(ticket);
        if (order is null) return null;
        return BrokerOrderAttempts.Run(attempts, () =>
        {
            // The lambda writes the quoted price back into the captured price, so only the first
            // attempt fetches a quote and later retries reuse that price.
            if (price == 0)
            {
                var quote = getQuote(order.Symbol);
                // Kind 0 closes at Bid and kind 1 at Ask. Other kinds keep the price at 0, which
                // they never use.
                price = order.Kind switch { 0 => quote!.Value.Bid, 1 => quote!.Value.Ask, _ => price };
            }
            if (order.Kind is 0 or 1)
                return close(order, price);
            // Pending kinds 2 to 5 are deleted and the found order is returned as the success
            // value. Any other kind returns null on every attempt, so all attempts and delays are
            // spent and the result is null.
            if (order.Kind is 2 or 3 or 4 or 5)
            {
                delete(order);
                return order;
            }
            return null;
        }, delay);
    }

    /// <summary>
    /// The position kind is looked up again on each attempt. A missing kind counts as a failed
    /// attempt, followed by a delay.
    /// </summary>
    public static T? CloseMt5<T>(long ticket, double price, int attempts, Func<long, Mt5ClosePosition?> findOrder,
        Func<long, int?> findPositionKind, Func<Mt5ClosePosition, double, int, T?> close, Action<int> delay) where T : class =>
        findOrder(ticket) is not { } order ? null
        : BrokerOrderAttempts.Run(attempts, () => findPositionKind(order.PositionTicket) is { } kind
            ? close(order, price, kind) : null, delay);
}
