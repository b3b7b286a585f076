using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using MtClients;
using RecoveredHed.Core;

namespace HedDesktop;

/// <summary>
/// One logged-in broker account: platform 0 through the MT4 client, 1 through the MT5 client.
/// Snapshot and OrdersSnapshot are re-read from the platform every half second; ticks of the
/// trade symbol update the quote as they arrive and are raised as TickReceived on the receiving
/// thread.
/// </summary>
internal sealed class BrokerConnection : IExecutionBroker, IDisposable
{
    private readonly object sync = new();
    private readonly CancellationTokenSource stop = new();
    private readonly TradingClient client;
    private readonly IOrders orders;
    private readonly decimal user;
    private string symbol;
    private string currency = "";
    private string subscriptionWarning = "";
    private BrokerTick? lastTick;
    private BrokerSnapshot snapshot;

    private BrokerConnection(AccountSettings account, string password, string endpoint, string symbol)
    {
        Identity = ExecutionIdentity(account);
        Endpoint = endpoint;
        user = account.UserId;
        this.symbol = symbol;
        snapshot = new(false, user, 0, 0, 0, 0, null, null, "", 0);
        if (account.Platform == 1)
        {
            var mt5 = new mtapi.mt5.MT5API((long)account.UserId, password);
            orders = new Orders<mtapi.mt5.Order>(mt5, (order, opened) => BrokerOrderRow.From(order, user, currency, opened));
            client = mt5;
        }
        else
        {
            var mt4 = new TradingAPI.MT4Server.MT4API((long)account.UserId, password);
            orders = new Orders<TradingAPI.MT4Server.Order>(mt4, (order, opened) => BrokerOrderRow.From(order, user, currency, opened));
            client = mt4;
        }
        client.QuoteArrived += OnQuote;
    }

    public string Identity { get; }
    /// <summary>The host:port in use.</summary>
    public string Endpoint { get; }
    public BrokerSnapshot Snapshot { get { lock (sync) return snapshot; } }
    public BrokerOrdersSnapshot? OrdersSnapshot { get; private set; }
    public TradeCapability Trading { get; private set; } = new(false, "正在连接");
    public bool Netting { get; private set; }
    public event Action<BrokerTick>? TickReceived;

    /// <summary>Platform, server and user: the same account gives the same text.</summary>
    public static string ExecutionIdentity(AccountSettings account) =>
        $"{(account.Platform == 0 ? "MT4" : "MT5")}|{account.Server}|{account.UserId:0}";

    /// <summary>
    /// Tries the account's endpoints in order until one answers, logs in and subscribes the symbol.
    /// A refused login throws the platform's message; only unreachable endpoints move on to the
    /// next. A symbol that can't be subscribed shows in Snapshot.Error instead of failing.
    /// </summary>
    public static async Task<BrokerConnection> ConnectAsync(AccountSettings account, string password, string symbol, CancellationToken token)
    {
        if (account.Platform is not (0 or 1)) throw new InvalidDataException("平台类型无效");
        if (account.Endpoints.Count == 0) throw new InvalidDataException("账户未配置服务器地址");
        var watch = Stopwatch.StartNew();
        Exception? unreachable = null;
        foreach (var endpoint in account.Endpoints)
        {
            token.ThrowIfCancellationRequested();
            var (host, port) = BrokerDirectory.ParseEndpoint(endpoint);
            var connection = new BrokerConnection(account, password, endpoint, symbol);
            try
            {
                await connection.client.ConnectAsync(host, port, token);
                lock (connection.sync) connection.snapshot = connection.snapshot with { LoginSeconds = watch.Elapsed.TotalSeconds };
                await connection.SubscribeAsync(symbol).WaitAsync(token);
                await connection.RefreshAsync().WaitAsync(token);
                _ = connection.LoopAsync();
                return connection;
            }
            catch (Exception error) when (!token.IsCancellationRequested && error is SocketException or IOException)
            {
                connection.Dispose();
                unreachable = error;
            }
            catch
            {
                connection.Dispose();
                token.ThrowIfCancellationRequested();
                throw;
            }
        }
        throw new IOException("无法连接服务器 · " + unreachable!.Message, unreachable);
    }

    /// <summary>The handler gets every later tick and, at once, the latest one if there is one.</summary>
    public void AttachTickHandler(Action<BrokerTick> handler)
    {
        BrokerTick? latest;
        lock (sync)
        {
            TickReceived += handler;
            latest = lastTick;
        }
        if (latest is not null) handler(latest);
    }

    /// <summary>Quotes of the new symbol replace the old one's; the old quote is dropped at once.</summary>
    public void ChangeTradeSymbol(string value)
    {
        lock (sync)
        {
            symbol = value;
            lastTick = null;
            snapshot = snapshot with { Quote = null, QuoteReceivedAt = null };
        }
        _ = SubscribeAsync(value);
    }

    public async Task<IReadOnlyList<BrokerOrderRow>> ReadOpenedAsync()
    {
        try
        {
            var rows = await orders.OpenedAsync();
            OrdersSnapshot = new(true, rows, DateTime.Now, null);
            return rows;
        }
        catch (Exception error)
        {
            OrdersSnapshot = new(false, [], null, "读取订单失败 · " + error.Message);
            throw;
        }
    }

    public async Task<BrokerOrderRow> SendMarketAsync(string symbol, int direction, double lots, int magic, string comment)
    {
        if (direction is not (0 or 1)) throw new InvalidDataException("交易方向无效");
        var order = await orders.SendAsync(symbol, direction == 0, lots, magic, comment);
        // The order table is re-read so ReadMarketProfit finds the new ticket; a failed read is
        // already shown in OrdersSnapshot and does not undo the fill.
        try { await ReadOpenedAsync(); } catch { }
        return order;
    }

    public Task<BrokerOrderRow> CloseMarketAsync(BrokerOrderRow expected) => orders.CloseAsync(expected.Ticket);

    /// <summary>
    /// Searches the history from since: by ticket when one is given, otherwise by magic. Anything
    /// but exactly one match gives null.
    /// </summary>
    public async Task<BrokerOrderRow?> FindClosedAsync(long ticket, long magic, string symbol, DateTime since)
    {
        var matches = (await orders.ClosedAsync(since, DateTime.Now.AddDays(1)))
            .Where(row => row.Symbol == symbol && (ticket != 0 ? row.Ticket == ticket : row.Magic == magic)).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>The profit the platform last gave for this open order.</summary>
    public double ReadMarketProfit(BrokerOrderRow expected)
    {
        var current = OrdersSnapshot;
        if (current is not { Available: true }) throw new InvalidOperationException(current?.Error ?? "订单尚未读取");
        return current.Orders.FirstOrDefault(row => row.Ticket == expected.Ticket)?.Profit
            ?? throw new KeyNotFoundException("订单不在持仓中: " + expected.Ticket);
    }

    /// <summary>The platform's profit for closing at this quote: a buy closes at Bid, a sell at Ask.</summary>
    public double ForecastProfit(string symbol, double openPrice, QuoteFields quote, double lots, int direction) =>
        client.CalculateProfit(symbol, direction == 0, lots, openPrice, direction == 0 ? quote.Bid : quote.Ask);

    /// <summary>Closed orders from the start of from's day to the end of to's day.</summary>
    public async Task<BrokerHistoryResult> HistoryAsync(DateTime from, DateTime to, CancellationToken token)
    {
        var (start, until) = BrokerHistoryFilter.Range(from, to);
        return BrokerHistoryFilter.Select(await orders.ClosedAsync(start, until).WaitAsync(token), start, until, false);
    }

    public void Dispose()
    {
        stop.Cancel();
        client.Dispose();
        lock (sync) snapshot = BrokerHealth.Unavailable(snapshot, "已断开连接");
        Trading = new(false, "已断开连接");
        OrdersSnapshot = new(false, [], null, "已断开连接");
    }

    private void OnQuote(string name, double bid, double ask)
    {
        BrokerTick tick;
        lock (sync)
        {
            if (name != symbol) return;
            tick = new(new QuoteFields(bid, ask), DateTime.Now);
            lastTick = tick;
            snapshot = snapshot with { Quote = tick.Quote, QuoteReceivedAt = tick.ReceivedAt };
        }
        TickReceived?.Invoke(tick);
    }

    private async Task SubscribeAsync(string value)
    {
        string warning = "";
        try { await client.SubscribeAsync(value); }
        catch (Exception error) { warning = $"订阅 {value} 失败 · {error.Message}"; }
        lock (sync) if (symbol == value) subscriptionWarning = warning;
    }

    private async Task LoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            try { await Task.Delay(500, stop.Token); }
            catch (OperationCanceledException) { return; }
            await RefreshAsync();
        }
    }

    /// <summary>A lost connection or a failed read of the account or orders shows in the snapshots.</summary>
    private async Task RefreshAsync()
    {
        AccountInfo? account = null;
        Exception? failure = null;
        try
        {
            account = await client.AccountAsync();
            await ReadOpenedAsync();
        }
        catch (Exception error)
        {
            failure = error;
            OrdersSnapshot = new(false, [], null, "读取账户或订单失败 · " + error.Message);
        }
        if (stop.IsCancellationRequested) return;
        BrokerSnapshot current;
        lock (sync)
            current = snapshot = BrokerHealth.Refresh(snapshot, client.Connected, () => failure is null
                ? new BrokerAccountValues(account!.Balance, account.Credit, account.Profit, account.FreeMargin, account.Equity)
                : throw failure, subscriptionWarning);
        if (account is not null)
        {
            currency = account.Currency;
            Netting = account.Netting;
        }
        Trading = !current.Connected ? new(false, current.Error)
            : account!.TradeAllowed ? new(true, "可交易")
            : new(false, "该账户不允许交易（只读登录或交易被禁用）");
    }

    private interface IOrders
    {
        Task<BrokerOrderRow[]> OpenedAsync();
        Task<BrokerOrderRow[]> ClosedAsync(DateTime from, DateTime until);
        Task<BrokerOrderRow> SendAsync(string symbol, bool buy, double lots, int magic, string comment);
        Task<BrokerOrderRow> CloseAsync(long ticket);
    }

    /// <summary>The platform's orders as BrokerOrderRow, through row(order, opened).</summary>
    private sealed class Orders<TOrder>(TradingClient<TOrder> client, Func<TOrder, bool, BrokerOrderRow> row) : IOrders
    {
        public async Task<BrokerOrderRow[]> OpenedAsync() => [.. (await client.OpenOrdersAsync()).Select(order => row(order, true))];

        public async Task<BrokerOrderRow[]> ClosedAsync(DateTime from, DateTime until) =>
            [.. (await client.ClosedOrdersAsync(from, until)).Select(order => row(order, false))];

        public async Task<BrokerOrderRow> SendAsync(string symbol, bool buy, double lots, int magic, string comment) =>
            row(await client.OpenAsync(symbol, buy, lots, magic, comment), true);

        public async Task<BrokerOrderRow> CloseAsync(long ticket) => row(await client.CloseAsync(ticket), false);
    }
}
