/*
 * Checks how one order request is turned into platform-specific broker requests and sent with
 * retries. The test uses a fake broker that echoes each request and answers null a set number of
 * times, and it records every submission, every quote lookup and every retry delay.
 */
namespace RecoveredHed.Core.Tests;

public class SendAdapterFlowTests
{
    static readonly DateTime Expiry = new(2024, 6, 1);
    static readonly SendOrderRequest Request = new("EURUSD", 100, 0.1, 1.5)
    {
        FirstProtectionPrice = 1.4, SecondProtectionPrice = 1.6, Comment = "c", Magic = 42, Expiration = Expiry
    };

    /// <summary>
    /// Each broker request is kept in order, the requested delays are kept, and quotes counts the
    /// quote lookups.
    /// </summary>
    readonly List<BrokerSendOrderRequest> submitted = [];
    readonly List<int> delays = [];
    int quotes;

    // The broker echoes the request, or answers null for the first nullReplies submissions.
    string? Send(OrderPlatform platform, SendOrderRequest request, int attempts = 1, QuoteFields? quote = null,
        bool connected = true, int nullReplies = 0, Action<BrokerSendOrderRequest>? queued = null)
        => SendAdapterFlow.Send(platform, request, attempts, () => connected, _ => { quotes++; return quote; },
            r => { submitted.Add(r); return submitted.Count > nullReplies ? r : null; },
            r => $"order@{r.Price}", queued, delays.Add);

    [Fact]
    public void DisconnectedSendsNothing()
    {
        // When the connection check fails, nothing reaches the broker.
        Assert.Null(Send(OrderPlatform.Mt4, Request, connected: false));
        Assert.Empty(submitted);
    }

    [Fact]
    public void Mt4TakesBothProtectionPricesAndExpirationAndMt5OnlyTakeProfitWithFillAndTradeType()
    {
        // The result is built from the price of the echoed request.
        Assert.Equal("order@1.5", Send(OrderPlatform.Mt4, Request));
        Send(OrderPlatform.Mt5, Request);
        // Mt4 sends kind 6 for the request's kind 100, while Mt5 keeps 100.
        var common = new BrokerSendOrderRequest("EURUSD", 6, 0.1, 1.5) { Comment = "c", Magic = 42 };
        // Mt4 uses the first protection price as stop loss, the second as take profit, and keeps
        // the expiration. Mt5 sets only take profit, from the first price, and adds fill policy 3
        // and trade type 9.
        Assert.Equal([
            common with { StopLoss = 1.4, TakeProfit = 1.6, Expiration = Expiry },
            common with { Kind = 100, TakeProfit = 1.4, FillPolicy = 3, TradeType = 9 }], submitted);
    }

    [Fact]
    public void ZeroPriceIsQuotedOnceAndReusedAcrossNullReplies()
    {
        // For a kind 0 order with price 0, the second quote field, 1.2, is used. After two null
        // replies, the third attempt is accepted.
        Assert.Equal("order@1.2", Send(OrderPlatform.Mt4, Request with { Kind = 0, Price = 0 }, attempts: 3, quote: new(1.1, 1.2), nullReplies: 2));
        // The quote is fetched once and reused on every retry.
        Assert.Equal(1, quotes);
        Assert.Equal([1.2, 1.2, 1.2], submitted.Select(r => r.Price));
        // Each of the two retries waits 100.
        Assert.Equal([100, 100], delays);
    }

    [Fact]
    public void MissingQuoteThrowsForMt4MarketOrdersButMt5SendsPriceZero()
    {
        // An Mt4 kind 1 market order without a quote throws before any submission or delay.
        Assert.Throws<NullReferenceException>(() => Send(OrderPlatform.Mt4, Request with { Kind = 1, Price = 0 }, attempts: 2));
        Assert.Empty(submitted);
        Assert.Empty(delays);
        // Mt5 sends the order with price 0 instead.
        Assert.Equal("order@0", Send(OrderPlatform.Mt5, Request with { Kind = 1, Price = 0 }));
    }

    [Fact]
    public void FailingQueueCallbackKeepsTheAcceptedReply()
    {
        // A throwing queue callback does not discard the accepted reply and does not cause another
        // attempt.
        Assert.Equal("order@1.5", Send(OrderPlatform.Mt5, Request, attempts: 2, queued: _ => throw new InvalidOperationException()));
        Assert.Single(submitted);
    }
}
