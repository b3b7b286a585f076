// Stand-in, not the real MT4/MT5 client libraries: the shared part of the two stand-in clients
// (mtapi.mt5.MT5API, TradingAPI.MT4Server.MT4API). They speak one JSON object per line over TCP
// with the stand-in broker server in stubs/BrokerServer.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MtClients;

/// <summary>Account values as the server reports them.</summary>
public sealed class AccountInfo
{
    public double Balance { get; set; }
    public double Credit { get; set; }
    public double Profit { get; set; }
    public double Equity { get; set; }
    public double FreeMargin { get; set; }
    public string Currency { get; set; } = "";
    public bool TradeAllowed { get; set; }
    public bool Netting { get; set; }
}

/// <summary>One company found by a server search, with its servers.</summary>
public sealed class Company
{
    public string company { get; set; } = "";
    public ServerEntry[] results { get; set; } = [];
}

/// <summary>One trading server: its name and host:port addresses.</summary>
public sealed class ServerEntry
{
    public string name { get; set; } = "";
    public string[] access { get; set; } = [];
}

public abstract class TradingClient : IDisposable
{
    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    readonly int platform;
    readonly long user;
    readonly string password;
    readonly TcpClient tcp = new();
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> waiting = new();
    StreamWriter? writer;
    int next;
    volatile bool loggedIn, closed;

    private protected TradingClient(int platform, long user, string password)
    {
        this.platform = platform;
        this.user = user;
        this.password = password;
    }

    /// <summary>Symbol, bid and ask of each quote the server pushes, raised on the receiving thread.</summary>
    public event Action<string, double, double>? QuoteArrived;

    public bool Connected => loggedIn && !closed;

    /// <summary>
    /// Connects and logs in. The server's answer is awaited until it comes or the token is cancelled;
    /// a refused login throws InvalidOperationException with the server's message.
    /// </summary>
    public async Task ConnectAsync(string host, int port, CancellationToken token)
    {
        using (token.Register(Dispose))
        {
            try
            {
                await tcp.ConnectAsync(host, port);
                var stream = tcp.GetStream();
                writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                _ = Task.Run(() => ReadAsync(new StreamReader(stream, Encoding.UTF8)));
                await CallAsync(new() { ["op"] = "login", ["platform"] = platform, ["user"] = user, ["password"] = password },
                    Timeout.InfiniteTimeSpan);
                loggedIn = true;
                token.ThrowIfCancellationRequested();
            }
            catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
        }
    }

    public async Task<AccountInfo> AccountAsync() =>
        (await CallAsync(new() { ["op"] = "account" })).Deserialize<AccountInfo>(Json)!;

    /// <summary>Quotes of this symbol are pushed from now on, instead of the previous one's.</summary>
    public Task SubscribeAsync(string symbol) => CallAsync(new() { ["op"] = "subscribe", ["symbol"] = symbol });

    /// <summary>The profit the server gives for a position closed at closePrice.</summary>
    public double CalculateProfit(string symbol, bool buy, double lots, double openPrice, double closePrice) =>
        (double)Task.Run(() => CallAsync(new() { ["op"] = "profit", ["symbol"] = symbol, ["buy"] = buy, ["lots"] = lots,
            ["open"] = openPrice, ["close"] = closePrice })).GetAwaiter().GetResult()["profit"]!;

    public void Dispose()
    {
        closed = true;
        tcp.Close();
    }

    private protected async Task<JsonObject> CallAsync(JsonObject request, TimeSpan? wait = null)
    {
        int id = Interlocked.Increment(ref next);
        var call = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        waiting[id] = call;
        request["id"] = id;
        try
        {
            if (closed || writer is null) throw new IOException("Not connected to the server");
            lock (writer) writer.WriteLine(request.ToJsonString());
            if (await Task.WhenAny(call.Task, Task.Delay(wait ?? TimeSpan.FromSeconds(10))) != call.Task)
                throw new TimeoutException("The server did not answer in time");
        }
        finally { if (!call.Task.IsCompleted) waiting.TryRemove(id, out _); }
        var reply = await call.Task;
        if (reply["error"] is JsonNode error) throw new InvalidOperationException((string)error!);
        return reply;
    }

    async Task ReadAsync(StreamReader reader)
    {
        try
        {
            for (string? line; (line = await reader.ReadLineAsync()) is not null;)
            {
                var message = JsonNode.Parse(line)!.AsObject();
                if (message["id"] is JsonNode id)
                {
                    if (waiting.TryRemove((int)id, out var call)) call.TrySetResult(message);
                }
                else if ((string?)message["op"] == "quote")
                    try { QuoteArrived?.Invoke((string)message["symbol"]!, (double)message["bid"]!, (double)message["ask"]!); }
                    catch { }
            }
        }
        catch { }
        finally
        {
            closed = true;
            tcp.Close();
            foreach (var id in waiting.Keys)
                if (waiting.TryRemove(id, out var call)) call.TrySetException(new IOException("Connection to the server was lost"));
        }
    }
}

/// <summary>Market orders and order lists, read into the platform's own order type.</summary>
public abstract class TradingClient<TOrder> : TradingClient
{
    private protected TradingClient(int platform, long user, string password) : base(platform, user, password) { }

    /// <summary>A market order, filled at the current ask (buy) or bid (sell).</summary>
    public async Task<TOrder> OpenAsync(string symbol, bool buy, double lots, long magic, string comment) =>
        Read((await CallAsync(new() { ["op"] = "open", ["symbol"] = symbol, ["buy"] = buy, ["lots"] = lots,
            ["magic"] = magic, ["comment"] = comment }))["order"]!.AsObject());

    /// <summary>Closes the whole order at the current opposite price and returns it as closed.</summary>
    public async Task<TOrder> CloseAsync(long ticket) =>
        Read((await CallAsync(new() { ["op"] = "close", ["ticket"] = ticket }))["order"]!.AsObject());

    /// <summary>The open orders, each with its profit at the current prices.</summary>
    public async Task<TOrder[]> OpenOrdersAsync() =>
        [.. (await CallAsync(new() { ["op"] = "orders" }))["orders"]!.AsArray().Select(order => Read(order!.AsObject()))];

    /// <summary>The orders closed at or after from and before to.</summary>
    public async Task<TOrder[]> ClosedOrdersAsync(DateTime from, DateTime to) =>
        [.. (await CallAsync(new() { ["op"] = "history", ["from"] = from, ["to"] = to }))["orders"]!.AsArray()
            .Select(order => Read(order!.AsObject()))];

    private protected abstract TOrder Read(JsonObject order);
}

internal static class ServerDirectory
{
    /// <summary>Asks the stand-in server's directory (STANDIN_BROKER_DIRECTORY, default 127.0.0.1:18400).</summary>
    public static async Task<Company[]> SearchAsync(int platform, string query)
    {
        var address = Environment.GetEnvironmentVariable("STANDIN_BROKER_DIRECTORY") ?? "127.0.0.1:18400";
        int colon = address.LastIndexOf(':');
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
        var stream = tcp.GetStream();
        var request = new JsonObject { ["op"] = "search", ["platform"] = platform, ["query"] = query };
        await new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true }.WriteLineAsync(request.ToJsonString());
        var reply = await new StreamReader(stream, Encoding.UTF8).ReadLineAsync() ?? throw new IOException("The server closed the connection");
        return JsonNode.Parse(reply)!["companies"].Deserialize<Company[]>(TradingClient.Json)!;
    }
}
