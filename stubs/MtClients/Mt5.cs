// Stand-in, not the real MT5 client library: the members the program and BrokerConnection use,
// backed by the stand-in broker server in stubs/BrokerServer.
using System.Text.Json.Nodes;
using MtClients;

namespace mtapi.mt5;

public enum OrderType { Buy, Sell, BuyLimit, SellLimit, BuyStop, SellStop, BuyStopLimit, SellStopLimit, CloseBy }

public enum OrderState { Opened, Closed }

public class Order
{
    public long Ticket { get; set; }
    public string Symbol { get; set; } = "";
    public OrderType OrderType { get; set; }
    public double Lots { get; set; }
    public double CloseLots { get; set; }
    public DateTime OpenTime { get; set; }
    public DateTime CloseTime { get; set; }
    public double OpenPrice { get; set; }
    public double ClosePrice { get; set; }
    public double Profit { get; set; }
    public double Swap { get; set; }
    public double Commission { get; set; }
    public double Fee { get; set; }
    public OrderState State { get; set; }
    public long ExpertId { get; set; }
    public string Comment { get; set; } = "";
}

/// <summary>An MT5 account's connection: user and password, then ConnectAsync to a server.</summary>
public sealed class MT5API(long user, string password) : TradingClient<Order>(1, user, password)
{
    private protected override Order Read(JsonObject order)
    {
        bool closed = order["closeTime"] is not null;
        return new()
        {
            Ticket = (long)order["ticket"]!, Symbol = (string)order["symbol"]!, OrderType = (OrderType)(int)order["type"]!,
            Lots = (double)order["lots"]!, CloseLots = closed ? (double)order["lots"]! : 0,
            OpenTime = (DateTime)order["openTime"]!, CloseTime = closed ? (DateTime)order["closeTime"]! : default,
            OpenPrice = (double)order["openPrice"]!, ClosePrice = (double)order["closePrice"]!, Profit = (double)order["profit"]!,
            State = closed ? OrderState.Closed : OrderState.Opened, ExpertId = (long)order["magic"]!,
            Comment = (string?)order["comment"] ?? ""
        };
    }
}

public static class Broker
{
    /// <summary>Servers of this platform whose company or name contains the query.</summary>
    public static Task<Company[]> SearchAsync(string query) => ServerDirectory.SearchAsync(1, query);
}
