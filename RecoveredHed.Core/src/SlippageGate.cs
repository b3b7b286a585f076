/*
 * Compares an order price with the quote side for its direction, and rejects with a pause deadline
 * when the gap exceeds the limit.
 */
namespace RecoveredHed.Core;

public static class SlippageGate
{
    public static SlippageDecision Check(
        QuoteFields quote,
        double? orderPrice,
        int direction,
        double limit,
        int pauseMinutes,
        DateTime now)
    {
        // A missing price, or a limit or pause that is not positive, disables the gate and allows
        // the order.
        if (orderPrice is null || limit <= 0 || pauseMinutes <= 0) return new(true, null);
        var slippage = direction switch
        {
            0 => Math.Abs(orderPrice.Value - quote.Ask),
            1 => Math.Abs(orderPrice.Value - quote.Bid),
            _ => 0d
        };
        // Order 1.2050 against Ask 1.2040 with limit 0.0005 pauses until now plus pauseMinutes;
        // unknown directions always pass.
        return slippage > limit ? new(false, now.AddMinutes(pauseMinutes)) : new(true, null);
    }
}
