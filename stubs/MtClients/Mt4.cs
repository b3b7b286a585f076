// Stand-in, not the real MT4 client library: the members the program and BrokerConnection use,
// backed by the stand-in broker server in stubs/BrokerServer.
using System.Text.Json.Nodes;
using MtClients;

namespace TradingAPI.MT4Server;

public enum Op { Buy, Sell, BuyLimit, SellLimit, BuyStop, SellStop, Balance, Credit }

public enum OrderState { Opened, Closed }

public class Order
{
    public int Ticket { get; set; }
    public string Symbol { get; set; } = "";
    public Op Type { get; set; }
    public double Lots { get; set; }
    public DateTime OpenTime { get; set; }
    public DateTime CloseTime { get; set; }
    public double OpenPrice { get; set; }
    public double ClosePrice { get; set; }
    public double Profit { get; set; }
    public double Swap { get; set; }
    public double Commission { get; set; }
    public OrderState State { get; set; }
    public int MagicNumber { get; set; }
    public string Comment { get; set; } = "";
}

/// <summary>An MT4 account's connection: user and password, then ConnectAsync to a server.</summary>
public sealed class MT4API(long user, string password) : TradingClient<Order>(0, user, password)
{
    private protected override Order Read(JsonObject order)
    {
        bool closed = order["closeTime"] is not null;
        return new()
        {
            Ticket = (int)order["ticket"]!, Symbol = (string)order["symbol"]!, Type = (Op)(int)order["type"]!,
            Lots = (double)order["lots"]!, OpenTime = (DateTime)order["openTime"]!,
            CloseTime = closed ? (DateTime)order["closeTime"]! : default,
            OpenPrice = (double)order["openPrice"]!, ClosePrice = (double)order["closePrice"]!, Profit = (double)order["profit"]!,
            State = closed ? OrderState.Closed : OrderState.Opened, MagicNumber = (int)order["magic"]!,
            Comment = (string?)order["comment"] ?? ""
        };
    }
}

public static class Broker
{
    /// <summary>Servers of this platform whose company or name contains the query.</summary>
    public static Task<Company[]> SearchAsync(string query) => ServerDirectory.SearchAsync(0, query);
}
