/*
 * Immutable order payload for the broker, with symbol, kind, volume and price given by position
 * and protection prices, comment, magic, expiration, deviation and optional fill and trade types
 * set at creation.
 */
namespace RecoveredHed.Core;

public sealed record BrokerSendOrderRequest(
    string Symbol,
    int Kind,
    double Volume,
    double Price)
{
    public double StopLoss { get; init; }
    public double TakeProfit { get; init; }
    public string Comment { get; init; }
    public long Magic { get; init; }
    public DateTime Expiration { get; init; }
    public ulong Deviation { get; init; }
    public int? FillPolicy { get; init; }
    public int? TradeType { get; init; }
}
