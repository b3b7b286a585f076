/*
 * Self-checks order conversion and date filtering by building sample orders from both trading
 * libraries, converting them through BrokerOrderRow.From and filtering them with
 * BrokerHistoryFilter. Each check goes through Require, so the first failure throws
 * InvalidOperationException with its message.
 */
using mtapi.mt5;
using TradingAPI.MT4Server;

namespace HedDesktop;

static class BrokerOrderChecks
{
    public static void Run()
    {
        DateTime day = new(2026, 11, 7);
        mtapi.mt5.Order order = new()
        {
            Ticket = 5000000001, Symbol = "GOLD.a", OrderType = mtapi.mt5.OrderType.Buy,
            Lots = 1.25, CloseLots = 0.25, OpenTime = day.AddDays(-1), CloseTime = day.AddHours(12),
            OpenPrice = 2400.12345, ClosePrice = 2401.23456,
            Profit = 10, Swap = -1, Commission = -2, Fee = -0.5
        };
        // The same order is converted once as history and once as active, and the two results are
        // compared.
        var closed = BrokerOrderRow.From(order, 123, "USD", false);
        var active = BrokerOrderRow.From(order, 123, "USD", true);
        // The closed row must take CloseLots, not Lots, and ComponentTotal must be 10 - 1 - 2 -
        // 0.5 = 6.5.
        Require(closed.Ticket == 5000000001 && closed.Lots == 0.25 && closed.ComponentTotal == 6.5
            && closed.Profit == 10 && closed.Currency == "USD" && closed.UserId == 123 && closed.Platform == 1,
            "MT5 票号、部分平仓手数、金额及账户映射失败");
        // An active row keeps the full lot size and has no close time.
        Require(active.Lots == 1.25 && active.CloseTime is null, "");
        order.OrderType = mtapi.mt5.OrderType.BuyStopLimit;
        // A stop-limit order must keep its own type number and must not be turned into a balance
        // entry.
        Require(BrokerOrderRow.From(order, 123, "USD", false).Kind == (int)mtapi.mt5.OrderType.BuyStopLimit,
            "MT5 止损限价类型不应成为余额变动");

        TradingAPI.MT4Server.Order oldOrder = new()
        {
            Ticket = 1, Type = Op.Balance, OpenTime = day.AddHours(1), Profit = 100
        };
        var balance = BrokerOrderRow.From(oldOrder, 123, "USC", false);
        // A balance entry must map to kind 100, with the raw profit and the given currency passed
        // through.
        Require(balance.Kind == 100 && balance.TypeText == "余额变动" && balance.Fee == 0
            && balance.Profit == 100 && balance.Currency == "USC", "MT4 余额类型或原始金额映射失败");
        oldOrder.Type = Op.Credit;
        Require(BrokerOrderRow.From(oldOrder, 123, "USD", false).Kind == 101, "MT4 信用类型映射失败");

        var (start, end) = BrokerHistoryFilter.Range(day, day);
        // The copies of the closed row differ only in their times, which puts them on, inside and
        // just outside the window, with one copy having no time at all.
        BrokerOrderRow[] window =
        [
            closed with { CloseTime = start },
            closed with { CloseTime = start.AddMinutes(1) },
            closed with { CloseTime = end },
            closed with { CloseTime = start.AddTicks(-1) },
            closed with { CloseTime = null, OpenTime = null },
            balance
        ];
        var filtered = BrokerHistoryFilter.Select(window, start, end, true);
        // Two copies of the same ticket must both be kept, the row without a time must be counted
        // as missing, and the partial flag must pass through.
        Require(filtered.Orders.Count == 3 && filtered.Partial && filtered.MissingTimeCount == 1
            && filtered.Orders.Count(row => row.Ticket == closed.Ticket) == 2,
            "日期边界、部分响应或同票部分平仓记录被错误去重");
        Require(!BrokerHistoryFilter.Select([], start, end, false).Partial, "空历史不应误标为部分响应");

        // NaN and infinite amounts must make From throw InvalidDataException; otherwise the
        // InvalidOperationException thrown inside the try is not caught and escapes.
        foreach (double rawAmount in new[] { double.NaN, double.PositiveInfinity })
        {
            order.Profit = rawAmount;
            try { BrokerOrderRow.From(order, 123, "USD", false); throw new InvalidOperationException("无效金额未被拒绝"); }
            catch (InvalidDataException) { }
        }
        try { BrokerHistoryFilter.Range(day, day.AddDays(-1)); throw new InvalidOperationException("倒序日期未被拒绝"); }
        catch (InvalidDataException) { }
        // An end date of MaxValue must be rejected, because the range end computed from it cannot
        // be represented.
        try { BrokerHistoryFilter.Range(day, DateTime.MaxValue); throw new InvalidOperationException("结束日期溢出未被拒绝"); }
        catch (InvalidDataException) { }
    }
    static internal void Require(bool result, string message)
    {
        if (!result) throw new InvalidOperationException(message);
    }
}
