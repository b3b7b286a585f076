// Stand-in broker server (not a real broker): trading servers with accounts and self-moving quotes,
// and a directory that answers server searches. One JSON object per line over TCP, 127.0.0.1 only.
// Requests carry an "id" that the reply repeats; quotes are pushed without one.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandInBroker;

/// <summary>The servers of one config file; Start listens (port 0 takes a free port), Stop ends all.</summary>
public sealed class BrokerHost : IDisposable
{
    internal static readonly JsonSerializerOptions Json = new()
    { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    readonly List<TcpListener> listeners = [];
    Timer? timer;

    public int DirectoryPort { get; set; } = 18400;
    public List<TradeServer> Servers { get; set; } = [];

    public static BrokerHost Load(string json) => JsonSerializer.Deserialize<BrokerHost>(json, Json)!;

    public void Start()
    {
        DirectoryPort = Listen(DirectoryPort, (_, request) => Search(request));
        foreach (var server in Servers) server.Port = Listen(server.Port, server.Handle);
        timer = new Timer(_ => Servers.ForEach(server => server.Move()), null, 300, 300);
    }

    public void Stop()
    {
        timer?.Dispose();
        listeners.ForEach(listener => listener.Stop());
        listeners.Clear();
        foreach (var server in Servers)
            lock (server) server.Sessions.ForEach(session => session.Close());
    }

    public void Dispose() => Stop();

    int Listen(int port, Func<Session, JsonObject, JsonObject> handle)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        listeners.Add(listener);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => new Session(client).RunAsync(handle));
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    JsonObject Search(JsonObject request)
    {
        var query = (string)request["query"]!;
        bool matches(string text) => text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        var companies = Servers.Where(server => server.Platform == (int)request["platform"]! && (matches(server.Company) || matches(server.Name)))
            .GroupBy(server => server.Company)
            .Select(group => new { company = group.Key, results = group.Select(server => new { name = server.Name, access = new[] { $"127.0.0.1:{server.Port}" } }) });
        return new() { ["companies"] = JsonSerializer.SerializeToNode(companies) };
    }
}

public sealed class TradeServer
{
    const double Leverage = 100;
    readonly Random random = new(Guid.NewGuid().GetHashCode());
    internal readonly List<Session> Sessions = [];
    long tickets;

    public int Platform { get; set; }
    public string Company { get; set; } = "";
    public string Name { get; set; } = "";
    public int Port { get; set; }
    public List<Account> Accounts { get; set; } = [];
    public List<Symbol> Symbols { get; set; } = [];

    /// <summary>Moves every quote one step and pushes it to the sessions subscribed to it.</summary>
    internal void Move()
    {
        List<(Session, JsonObject)> pushes = [];
        lock (this)
        {
            Symbols.ForEach(symbol => symbol.Step(random));
            Sessions.RemoveAll(session => session.Closed);
            foreach (var session in Sessions)
                if (Symbols.Find(symbol => symbol.Name == session.Symbol) is { } symbol)
                    pushes.Add((session, new() { ["op"] = "quote", ["symbol"] = symbol.Name, ["bid"] = symbol.Bid, ["ask"] = symbol.Ask }));
        }
        foreach (var (session, quote) in pushes) session.Send(quote);
    }

    internal JsonObject Handle(Session session, JsonObject request)
    {
        lock (this)
        {
            var op = (string?)request["op"];
            if (op == "login")
            {
                if ((int)request["platform"]! != Platform) throw new InvalidOperationException("Unsupported client platform");
                session.Account = Accounts.Find(account => account.User == (long)request["user"]! && account.Password == (string?)request["password"])
                    ?? throw new InvalidOperationException("Invalid account or password");
                Sessions.Add(session);
                return [];
            }
            var user = session.Account ?? throw new InvalidOperationException("Not logged in");
            switch (op)
            {
                case "account":
                {
                    double profit = Math.Round(user.Open.Sum(Floating), 2), equity = user.Balance + user.Credit + profit;
                    double margin = user.Open.Sum(deal => deal.Lots * Find(deal.Symbol).ContractSize * deal.OpenPrice / Leverage);
                    return new() { ["balance"] = user.Balance, ["credit"] = user.Credit, ["profit"] = profit, ["equity"] = equity,
                        ["freeMargin"] = Math.Round(equity - margin, 2), ["currency"] = user.Currency,
                        ["tradeAllowed"] = user.Trading, ["netting"] = user.Netting };
                }
                case "subscribe":
                    session.Symbol = Find((string)request["symbol"]!).Name;
                    return [];
                case "open":
                {
                    if (!user.Trading) throw new InvalidOperationException("Trade is disabled");
                    var symbol = Find((string)request["symbol"]!);
                    double lots = (double)request["lots"]!;
                    bool buy = (bool)request["buy"]!;
                    // Volume is checked only against a 0.01 minimum in 0.01 steps, the same for
                    // every symbol and with no upper bound; a MetaTrader server instead checks
                    // each symbol's own minimum, maximum and step.
                    if (!(lots >= 0.01) || Math.Abs(lots * 100 - Math.Round(lots * 100)) > 1e-6) throw new InvalidOperationException("Invalid volume");
                    // A netting account holds one position per symbol; merging positions is not stood in for.
                    if (user.Netting && user.Open.Any(deal => deal.Symbol == symbol.Name))
                        throw new InvalidOperationException("A position on this symbol is already open");
                    var deal = new Deal { Ticket = ++tickets + (Platform == 0 ? 100000 : 5000000000), Symbol = symbol.Name, Type = buy ? 0 : 1,
                        Lots = lots, OpenTime = DateTime.Now, OpenPrice = buy ? symbol.Ask : symbol.Bid,
                        Magic = (long)request["magic"]!, Comment = (string?)request["comment"] ?? "" };
                    user.Open.Add(deal);
                    return new() { ["order"] = Node(deal) };
                }
                case "close":
                {
                    if (!user.Trading) throw new InvalidOperationException("Trade is disabled");
                    var deal = user.Open.Find(item => item.Ticket == (long)request["ticket"]!) ?? throw new InvalidOperationException("Invalid ticket");
                    var symbol = Find(deal.Symbol);
                    deal.ClosePrice = deal.Type == 0 ? symbol.Bid : symbol.Ask;
                    deal.CloseTime = DateTime.Now;
                    deal.Profit = Profit(symbol, deal.Type == 0, deal.Lots, deal.OpenPrice, deal.ClosePrice);
                    user.Balance = Math.Round(user.Balance + deal.Profit, 2);
                    user.Open.Remove(deal);
                    user.Closed.Add(deal);
                    return new() { ["order"] = Node(deal) };
                }
                case "orders":
                    user.Open.ForEach(deal => deal.Profit = Floating(deal));
                    return new() { ["orders"] = new JsonArray([.. user.Open.Select(Node)]) };
                case "history":
                {
                    DateTime from = (DateTime)request["from"]!, to = (DateTime)request["to"]!;
                    return new() { ["orders"] = new JsonArray([.. user.Closed.Where(deal => deal.CloseTime >= from && deal.CloseTime < to).Select(Node)]) };
                }
                case "profit":
                    return new() { ["profit"] = Profit(Find((string)request["symbol"]!), (bool)request["buy"]!, (double)request["lots"]!,
                        (double)request["open"]!, (double)request["close"]!) };
            }
            throw new InvalidOperationException("Unknown request");
        }
    }

    Symbol Find(string name) => Symbols.Find(symbol => symbol.Name == name) ?? throw new InvalidOperationException("Unknown symbol " + name);

    double Floating(Deal deal)
    {
        var symbol = Find(deal.Symbol);
        return Profit(symbol, deal.Type == 0, deal.Lots, deal.OpenPrice, deal.Type == 0 ? symbol.Bid : symbol.Ask);
    }

    static double Profit(Symbol symbol, bool buy, double lots, double open, double close) =>
        Math.Round((buy ? close - open : open - close) * lots * symbol.ContractSize, 2);

    static JsonNode Node(Deal deal) => JsonSerializer.SerializeToNode(deal, BrokerHost.Json)!;
}

public sealed class Account
{
    internal readonly List<Deal> Open = [], Closed = [];
    public long User { get; set; }
    public string Password { get; set; } = "";
    public double Balance { get; set; }
    public double Credit { get; set; }
    public string Currency { get; set; } = "USD";
    public bool Trading { get; set; } = true;
    public bool Netting { get; set; }
}

public sealed class Symbol
{
    double start;
    public string Name { get; set; } = "";
    public double Bid { get; set; }
    public double Spread { get; set; }
    public int Digits { get; set; } = 2;
    public double ContractSize { get; set; } = 100;
    public double Ask => Math.Round(Bid + Spread, Digits);

    /// <summary>A random step of up to 15 points, pulled back a little toward the starting price.</summary>
    internal void Step(Random random)
    {
        if (start == 0) start = Bid;
        Bid = Math.Round(Bid + random.Next(-3, 4) * 5 * Math.Pow(10, -Digits) + (start - Bid) * 0.02, Digits);
    }
}

/// <summary>A market order; CloseTime is null while it is open.</summary>
internal sealed class Deal
{
    public long Ticket { get; set; }
    public string Symbol { get; set; } = "";
    public int Type { get; set; }
    public double Lots { get; set; }
    public DateTime OpenTime { get; set; }
    public double OpenPrice { get; set; }
    public DateTime? CloseTime { get; set; }
    public double ClosePrice { get; set; }
    public double Profit { get; set; }
    public long Magic { get; set; }
    public string Comment { get; set; } = "";
}

internal sealed class Session(TcpClient client)
{
    readonly StreamWriter writer = new(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
    public Account? Account;
    public string? Symbol;
    public volatile bool Closed;

    public async Task RunAsync(Func<Session, JsonObject, JsonObject> handle)
    {
        try
        {
            var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            for (string? line; (line = await reader.ReadLineAsync()) is not null;)
            {
                var request = JsonNode.Parse(line)!.AsObject();
                JsonObject reply;
                try { reply = handle(this, request); }
                catch (InvalidOperationException error) { reply = new() { ["error"] = error.Message }; }
                reply["id"] = request["id"]?.DeepClone();
                Send(reply);
            }
        }
        catch { }
        finally { Close(); }
    }

    public void Send(JsonObject message)
    {
        try { lock (writer) writer.WriteLine(message.ToJsonString()); }
        catch { Close(); }
    }

    public void Close()
    {
        Closed = true;
        client.Close();
    }
}
