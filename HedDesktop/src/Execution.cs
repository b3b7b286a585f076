/*
 * Declares the contracts between the desktop app and its trading back ends: a session that exposes
 * host and hedge quotes, their spread and order pairs and opens or closes pairs, and a broker that
 * sends, closes and looks up market orders. Two enums list close faults and live order phases.
 */
using RecoveredHed.Core;

namespace HedDesktop;

internal interface ITradingSession
{
    bool IsReal { get; }
    bool Ready { get; }
    DateTime LastQuoteAt { get; }
    DateTime LastOpenedAt { get; }
    QuoteFields HostQuote { get; }
    QuoteFields HedgeQuote { get; }
    SpreadFields Spread { get; }
    IReadOnlyList<QuoteHistorySample> StrategyQuotes { get; }
    IReadOnlyList<SimPair> Pairs { get; }
    bool HasPendingRecovery { get; }
    int PendingRecoveryCount { get; }
    /// <summary>
    /// CurrentProfit takes no quote, while ForecastProfit prices the order against a quote the
    /// caller supplies.
    /// </summary>
    double CurrentProfit(SimOrder order, bool host);
    double ForecastProfit(SimOrder order, QuoteFields quote, bool host);
    Task<string> OpenAsync(int mode, int direction, double lots, bool rejectHedge);
    Task<string> CloseAsync(SimPair pair, bool profitOnly, string? note = null);
}

internal enum SimCloseFault
{
    NoReply,
    ExecutedWithoutReply,
    AdapterError
}

internal interface IExecutionBroker
{
    string Identity { get; }
    BrokerSnapshot? Snapshot { get; }
    BrokerOrdersSnapshot? OrdersSnapshot { get; }
    TradeCapability Trading { get; }
    bool Netting { get; }
    Task<IReadOnlyList<BrokerOrderRow>> ReadOpenedAsync();
    Task<BrokerOrderRow> SendMarketAsync(string symbol, int direction, double lots, int magic, string comment);
    Task<BrokerOrderRow> CloseMarketAsync(BrokerOrderRow expected);
    /// <summary>
    /// The nullable result lets this lookup by ticket, magic and symbol, limited by since, come
    /// back empty.
    /// </summary>
    Task<BrokerOrderRow?> FindClosedAsync(long ticket, long magic, string symbol, DateTime since);
    double ReadMarketProfit(BrokerOrderRow expected);
    double ForecastProfit(string symbol, double openPrice, QuoteFields quote, double lots, int direction);
}

internal enum LivePhase
{
    NotSent,
    Sending,
    Open,
    Partial,
    Closing,
    Uncertain,
    Closed
}
