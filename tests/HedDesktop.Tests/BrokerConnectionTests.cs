using System.Net;
using System.Net.Sockets;
using StandInBroker;

namespace HedDesktop.Tests;

/// <summary>BrokerConnection against the stand-in broker server, started here on free loopback ports.</summary>
public class BrokerConnectionTests
{
    /// <summary>
    /// Two servers on platforms 0 and 1 quote XAUUSD with contract size 100, and account 41002
    /// cannot trade. Each port 0 is replaced by a free port when the host starts.
    /// </summary>
    const string Config = """
        { "directoryPort": 0, "servers": [
          { "platform": 0, "company": "Alpha Markets", "name": "Alpha-Test", "port": 0,
            "accounts": [ { "user": 41001, "password": "alpha41", "balance": 10000 },
                          { "user": 41002, "password": "watch", "balance": 500, "trading": false } ],
            "symbols": [ { "name": "XAUUSD", "bid": 2400, "spread": 0.3, "digits": 2, "contractSize": 100 } ] },
          { "platform": 1, "company": "Beta Capital", "name": "Beta-Test", "port": 0,
            "accounts": [ { "user": 51001, "password": "beta51", "balance": 20000 } ],
            "symbols": [ { "name": "XAUUSD", "bid": 2401.2, "spread": 0.25, "digits": 2, "contractSize": 100 } ] } ] }
        """;

    internal static BrokerHost Start()
    {
        var host = BrokerHost.Load(Config);
        host.Start();
        return host;
    }

    /// <summary>
    /// Must be called after Start, since before it Port is still 0; SimulationOnly is cleared
    /// because a new AccountSettings defaults to the local simulation.
    /// </summary>
    internal static AccountSettings Login(TradeServer server, long user) => new()
    {
        Platform = server.Platform, UserId = user, Broker = server.Company, Server = server.Name,
        Endpoints = [$"127.0.0.1:{server.Port}"], SimulationOnly = false
    };

    /// <summary>
    /// Checks at once, then every 50 ms, failing the test once 5 s have passed.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        for (var wait = System.Diagnostics.Stopwatch.StartNew(); !condition(); await Task.Delay(50))
            Assert.True(wait.ElapsedMilliseconds < 5000, "condition not met within 5 s");
    }

    /// <summary>
    /// Gives a loopback port that had a listener a moment ago and now has none, so connecting to it
    /// is refused.
    /// </summary>
    static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task LoginRefusesAWrongPasswordWithThePlatformsMessageAndSkipsAnUnreachableEndpoint()
    {
        using var host = Start();
        var account = Login(host.Servers[1], 51001);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => BrokerConnection.ConnectAsync(account, "wrong", "XAUUSD", default));
        Assert.Equal("Invalid account or password", refused.Message);

        var endpoint = account.Endpoints[0];
        // An unreachable endpoint now comes first; the assertions that follow require ConnectAsync
        // to move on and end on the working one.
        account.Endpoints.Insert(0, $"127.0.0.1:{ClosedPort()}");
        using var connection = await BrokerConnection.ConnectAsync(account, "beta51", "XAUUSD", default);
        Assert.Equal(endpoint, connection.Endpoint);
        Assert.Equal(BrokerConnection.ExecutionIdentity(account), connection.Identity);
        // The same user id on the other server yields a different identity, so the identity
        // depends on more than the user id.
        Assert.NotEqual(BrokerConnection.ExecutionIdentity(Login(host.Servers[0], 51001)), connection.Identity);
        Assert.True(connection.Snapshot is { Connected: true, UserId: 51001m, LoginSeconds: > 0 });
    }

    [Fact]
    public async Task AccountValuesAndQuoteTicksComeFromThePlatform()
    {
        using var host = Start();
        using var connection = await BrokerConnection.ConnectAsync(Login(host.Servers[0], 41001), "alpha41", "XAUUSD", default);
        // With nothing open, equity and free margin equal the balance of 10000.
        Assert.True(connection.Snapshot is { Connected: true, Balance: 10000, Equity: 10000, FreeMargin: 10000, Credit: 0, Error: "" });
        Assert.True(connection.Trading.Allowed);
        Assert.False(connection.Netting);

        var ticks = new List<BrokerTick>();
        connection.AttachTickHandler(tick => { lock (ticks) ticks.Add(tick); });
        await Until(() => { lock (ticks) return ticks.Count >= 3; });
        BrokerTick last;
        lock (ticks) last = ticks[ticks.Count - 1];
        Assert.InRange(last.Quote.Bid, 2300, 2500);
        // The server's ask is the bid plus the 0.3 spread; the wide bid range allows for the
        // random walk of the quotes.
        Assert.Equal(0.3, last.Quote.Ask - last.Quote.Bid, 6);
        Assert.True(BrokerHealth.FreshQuote(connection.Snapshot.QuoteReceivedAt!.Value, DateTime.Now));

        // One lot at about 2400 with contract 100 and leverage 100 takes about 2400 of margin.
        await connection.SendMarketAsync("XAUUSD", 0, 1, 7, "");
        // A buy of one lot at an ask near 2400.3 takes about 2400.3 of margin and starts with a
        // floating loss of the spread, 0.3 × 100 = 30. Free margin therefore lands near 10000 − 30
        // − 2400.3 ≈ 7570.
        await Until(() => connection.Snapshot.FreeMargin is > 7000 and < 8000);

        // The watcher logs in to the account that cannot trade and subscribes to a symbol the
        // server does not list. The connection still opens, but it reports the symbol in its error
        // and refuses orders.
        using var watcher = await BrokerConnection.ConnectAsync(Login(host.Servers[0], 41002), "watch", "NOPE", default);
        Assert.False(watcher.Trading.Allowed);
        Assert.Contains("NOPE", watcher.Snapshot.Error);
        await Assert.ThrowsAsync<InvalidOperationException>(() => watcher.SendMarketAsync("XAUUSD", 0, 1, 7, ""));
    }

    [Fact]
    public async Task MarketOpenAndClosePassLiveTradingSessionsChecks()
    {
        using var host = Start();
        var settings = new DesktopSettings { HostAccount = Login(host.Servers[0], 41001), HedgeAccount = Login(host.Servers[1], 51001) };
        using var hostBroker = await BrokerConnection.ConnectAsync(settings.HostAccount, "alpha41", "XAUUSD", default);
        using var hedgeBroker = await BrokerConnection.ConnectAsync(settings.HedgeAccount, "beta51", "XAUUSD", default);
        await Until(() => hostBroker.Snapshot.Quote is not null && hedgeBroker.Snapshot.Quote is not null);
        var directory = Path.Combine(Path.GetTempPath(), $"hed-broker-{Guid.NewGuid():N}");
        try
        {
            // The trade records go to a fresh temporary folder that the finally block deletes, so
            // runs do not share state.
            using var session = new LiveTradingSession(new SimulationSession(settings), () => settings,
                () => hostBroker, () => hedgeBroker, Path.Combine(directory, "live-trades.json"));
            Assert.Null(session.Readiness);

            // The checks below require this call to open a host sell (kind 1) and a hedge buy
            // (kind 0) of 0.1 lots each.
            Assert.StartsWith("双边真实成交", await session.OpenAsync(0, 0, 0.1, false));
            var sold = Assert.Single(await hostBroker.ReadOpenedAsync());
            var bought = Assert.Single(await hedgeBroker.ReadOpenedAsync());
            Assert.Equal((1, 0.1, 0), (sold.Kind, sold.Lots, bought.Kind));

            Assert.Equal("双边真实平仓已确认", await session.CloseAsync(session.Pairs[0], false));
            Assert.Empty(await hostBroker.ReadOpenedAsync());
            Assert.Empty(await hedgeBroker.ReadOpenedAsync());
            var settled = Assert.Single(session.HistorySnapshot());
            Assert.Equal(sold.Ticket, settled.Host.Order!.Ticket);
            // The platform books the closed leg's profit into the balance.
            var balance = 10000 + settled.Host.Order.Profit;
            // Read straight from the server's account first, then Until waits for the connection's
            // own snapshot to catch up with it.
            Assert.Equal(balance, host.Servers[0].Accounts[0].Balance, 6);
            await Until(() => Math.Abs(hostBroker.Snapshot.Balance - balance) < 1e-6);
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public async Task HistoryListsTheClosedOrdersOfTheChosenDays()
    {
        using var host = Start();
        using var connection = await BrokerConnection.ConnectAsync(Login(host.Servers[1], 51001), "beta51", "XAUUSD", default);
        IExecutionBroker broker = connection;
        var opened = await broker.SendMarketAsync("XAUUSD", 0, 0.2, 4242, "history");
        // A fresh order has no close time yet and carries the magic number and user id it was sent
        // with.
        Assert.True(opened is { Kind: 0, Lots: 0.2, Magic: 4242, UserId: 51001m, CloseTime: null, Ticket: > 0 });
        Assert.Equal(opened.Ticket, Assert.Single(connection.OrdersSnapshot!.Orders).Ticket);
        var closed = await broker.CloseMarketAsync(opened);
        Assert.Equal(opened.Ticket, closed.Ticket);

        // The server keeps only closes before its to time, so passing today for both dates expects
        // HistoryAsync to cover the whole of today.
        var today = await connection.HistoryAsync(DateTime.Today, DateTime.Today, default);
        var row = Assert.Single(today.Orders);
        Assert.Equal((opened.Ticket, closed.ClosePrice, closed.Profit), (row.Ticket, row.ClosePrice, row.Profit));
        Assert.NotNull(row.CloseTime);
        // Three days back to yesterday holds no closes in a freshly started host.
        Assert.Empty((await connection.HistoryAsync(DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1), default)).Orders);
        Assert.Equal(opened.Ticket, (await broker.FindClosedAsync(0, 4242, "XAUUSD", DateTime.Today))!.Ticket);
        // 0.2 lots of contract 100 gain 20 on a one-unit rise.
        Assert.Equal(20, broker.ForecastProfit("XAUUSD", 2400, new QuoteFields(2401, 2401.25), 0.2, 0), 6);
    }

    [Fact]
    public async Task ConnectToAnEndpointThatNeverAnswersWaitsUntilCancelled()
    {
        // A bare listener accepts the connection but never answers, so the login reply never
        // comes.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using var cancellation = new CancellationTokenSource();
            var account = new AccountSettings { Platform = 0, UserId = 1, Endpoints = [$"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}"] };
            var connecting = BrokerConnection.ConnectAsync(account, "secret", "XAUUSD", cancellation.Token);
            // Accepting proves the TCP connect finished; the wait that follows is for the login
            // reply.
            using var accepted = await listener.AcceptTcpClientAsync();
            await Task.Delay(500);
            // Half a second later the connect is still pending, so it has no shorter time limit of
            // its own.
            Assert.False(connecting.IsCompleted);
            cancellation.Cancel();
            // The 5 s delay bounds the wait, so a connect that ignores cancellation fails this
            // check instead of hanging the test.
            Assert.Same(connecting, await Task.WhenAny(connecting, Task.Delay(5000)));
            // ThrowsAny also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => connecting);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task DisposeDisconnectsAndALostServerShowsAsSuch()
    {
        using var host = Start();
        var account = Login(host.Servers[1], 51001);
        var first = await BrokerConnection.ConnectAsync(account, "beta51", "XAUUSD", default);
        first.Dispose();
        Assert.False(first.Snapshot.Connected);
        Assert.False(first.Trading.Allowed);
        // After Dispose the snapshot stays readable, but sending an order throws IOException.
        await Assert.ThrowsAsync<IOException>(() => first.SendMarketAsync("XAUUSD", 0, 0.1, 1, ""));

        using var second = await BrokerConnection.ConnectAsync(account, "beta51", "XAUUSD", default);
        // Stopping the host closes every server session, so the second connection must notice the
        // lost socket on its own.
        host.Stop();
        await Until(() => !second.Snapshot.Connected);
        Assert.Equal("服务器连接已断开，请重新登录", second.Snapshot.Error);
        // After the loss the cached quote is cleared, trading is refused and the order list
        // reports itself unavailable.
        Assert.Null(second.Snapshot.Quote);
        Assert.False(second.Trading.Allowed);
        Assert.False(second.OrdersSnapshot!.Available);
    }
}
