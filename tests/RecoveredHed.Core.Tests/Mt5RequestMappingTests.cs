/*
 * Covers Mt4RequestEncoding, the OrderAdapterSemantics conversions, OrderEventFlow routing and
 * follow-up, and OrphanScanPolicy limits. Event-flow callbacks append to a log, so each assertion
 * pins which steps ran and in what order; xUnit builds a new instance per test, so the log and
 * history fields start fresh each time.
 */
namespace RecoveredHed.Core.Tests;

public class Mt5RequestMappingTests
{
    // Mt4RequestEncoding

    [Fact]
    public void Mt4EncodingCountsHundredthsAndPicksCommandByKindAndExecutionMode()
    {
        var order = new BrokerSendOrderRequest("EURUSD", 0, 0.1, 1.5) { Deviation = 3 };
        // Volume 0.1 becomes 10 hundredths; kind 0 gives command 64 under mode 0 and 66 under mode
        // 2, where price and deviation are zeroed, while kind 5 under mode 2 keeps them.
        Assert.Equal(new Mt4RequestEncoding(64, 10, 1.5, 3), Mt4RequestEncoding.FromOrder(order, 0));
        Assert.Equal(new Mt4RequestEncoding(66, 10, 0, 0), Mt4RequestEncoding.FromOrder(order, 2));
        Assert.Equal(new Mt4RequestEncoding(67, 10, 1.5, 3), Mt4RequestEncoding.FromOrder(order with { Kind = 5 }, 2));
        // A NaN volume encodes as 0 and an oversized one saturates at int.MaxValue.
        Assert.Equal(0, Mt4RequestEncoding.FromOrder(order with { Volume = double.NaN }, 0).VolumeUnits);
        Assert.Equal(int.MaxValue, Mt4RequestEncoding.FromOrder(order with { Volume = 1e12 }, 0).VolumeUnits);
    }

    // OrderAdapterSemantics

    [Fact]
    public void OrderKindsMapBetweenPlatforms()
    {
        // 6 and 7 map to 100 and 101 and back, 3 and 5 pass through, and unmapped kinds become 0.
        Assert.Equal([3, 100, 101, 0], new[] { 3, 6, 7, 8 }.Select(OrderAdapterSemantics.FromMt4OrderKind));
        Assert.Equal([3, 6, 7, 0], new[] { 3, 100, 101, 6 }.Select(OrderAdapterSemantics.ToMt4OrderKind));
        Assert.Equal([5, 100, 101, 0], new[] { 5, 100, 101, 6 }.Select(OrderAdapterSemantics.ToMt5OrderKind));
    }

    [Fact]
    public void UnitModeOneDividesByHundredAndCloseResponsesNormalizeOnlyProfitAtClose()
    {
        Assert.Equal(250, OrderAdapterSemantics.NormalizeAmount(250, 0));
        // Unit mode 1 divides by 100: with the close flag only the middle amount is divided,
        // giving (250, 2.5, 90); otherwise the result is (2.5, 2.5, 0.9).
        Assert.Equal(new Mt5OrderAmounts(250, 2.5, 90), OrderAdapterSemantics.ConvertMt5OrderAmounts(250, 90, 1, true));
        Assert.Equal(new Mt5OrderAmounts(2.5, 2.5, 0.9), OrderAdapterSemantics.ConvertMt5OrderAmounts(250, 90, 1, false));
    }

    [Fact]
    public void ClockOffsetIsCachedUnlessZeroAndPositiveWhenLocalIsAhead()
    {
        var server = new DateTime(2024, 1, 1);
        // A cached nonzero offset is returned without reading the local clock, which would throw;
        // otherwise a local clock 15 000 ticks (1.5 ms) ahead gives +1500.
        Assert.Equal(5, OrderAdapterSemantics.GetClockOffsetMicroseconds(5, () => throw new InvalidOperationException(), () => server));
        Assert.Equal(1500, OrderAdapterSemantics.GetClockOffsetMicroseconds(0, () => server.AddTicks(15_000), () => server));
    }

    [Fact]
    public void ZeroRequestPriceTakesTheOpeningQuoteSide()
    {
        var quote = new QuoteFields(1.1, 1.2);
        // A nonzero price is kept; zero takes the quote's second field for kind 0, the first for
        // kind 1, and 0 otherwise.
        Assert.Equal(1.5, OrderAdapterSemantics.SelectRequestPrice(1.5, 0, quote));
        Assert.Equal(1.2, OrderAdapterSemantics.SelectRequestPrice(0, 0, quote));
        Assert.Equal(1.1, OrderAdapterSemantics.SelectRequestPrice(0, 1, quote));
        Assert.Equal(0, OrderAdapterSemantics.SelectRequestPrice(0, 2, quote));
    }

    // OrderEventFlow

    static async Task<List<string>> Route(OrderEventSide side, OrderEvent order, OrderEventPair history, params OrderEventPair[] active)
    {
        // The history lookup answers only when the ticket equals the history pair's ticket on the
        // routed side.
        var log = new List<string>();
        await OrderEventFlow.RouteAsync(side, order, "EURUSD", active,
            (s, t) => (s == OrderEventSide.Host ? history.HostTicket : history.HedgeTicket) == t ? history : null,
            _ => log.Add("save"), () => log.Add("refresh"),
            (p, v) => { log.Add($"active {p.HostTicket} {v}"); return Task.CompletedTask; },
            (s, o) => log.Add($"follow {s} {o.Ticket}"));
        return log;
    }

    [Fact]
    public async Task RouteMatchesActivePairsBySideTicketThenHistoryAndAlwaysFollowsUp()
    {
        var history = new OrderEventPair(11, 21);
        // Hedge ticket 2 skips the pair with host ticket 2 and matches the pair with hedge ticket
        // 2.
        Assert.Equal(["active 1 5", "follow Hedge 2"],
            await Route(OrderEventSide.Hedge, new("EURUSD", 2, 0, 5, 9), history, new OrderEventPair(2, 99), new OrderEventPair(1, 2)));
        // With no active match, hedge ticket 21 hits history: the hedge value becomes 9, then save
        // and refresh run before the follow-up.
        Assert.Equal(["save", "refresh", "follow Hedge 21"], await Route(OrderEventSide.Hedge, new("EURUSD", 21, 1, 5, 9), history));
        Assert.Equal((0, 9), (history.HostValue, history.HedgeValue));
        Assert.Equal(["follow Host 21"], await Route(OrderEventSide.Host, new("EURUSD", 21, 1, 5, 9), history));
        // A symbol differing from EURUSD only in case is not routed; nothing at all is logged.
        Assert.Empty(await Route(OrderEventSide.Host, new("eurusd", 11, 0, 5, 9), history, new OrderEventPair(11, 21)));
    }

    [Fact]
    public void OrderValueIsProfitUntilCloseTimeIsSet()
    {
        // The close time decides between the profit 5 and the other value 9.
        Assert.Equal(5, OrderEventFlow.SelectOrderValue(0xC000_0000_0000_0000UL, 5, 9));
        Assert.Equal(9, OrderEventFlow.SelectOrderValue(1, 5, 9));
    }

    /// <summary>
    /// Only an inserted report of kind 1 is reported.
    /// </summary>
    [Theory]
    [InlineData(true, 1, true)]
    [InlineData(true, 2, false)]
    [InlineData(false, 0, false)]
    public async Task FollowUpReportsOnlyInsertedMarketOrders(bool inserted, int kind, bool expected)
    {
        var reported = false;
        await OrderEventFlow.PersistFollowUpAsync(kind, _ => inserted, k => k, _ => { reported = true; return Task.CompletedTask; });
        Assert.Equal(expected, reported);
    }

    readonly List<string> log = [];
    readonly OrderEventPair history = new(1, 2);

    // open answers the successive counterpart probes; a null open means no counterpart.
    async Task<OrderEventPair> Active(OrderEventSide side, double value, bool saveWhenMissing, params bool[]? open)
    {
        var pair = new OrderEventPair(1, 2) { SaveWhenCounterpartMissing = saveWhenMissing };
        var probes = 0;
        await OrderEventFlow.ProcessActiveAsync(side, pair, value,
            open is null ? null : new(t => { log.Add($"open? {t}"); return open[probes++]; }, (t, _) => log.Add($"close {t}")),
            (s, t) => { log.Add($"history {s} {t}"); return history; }, _ => log.Add("save"), _ => log.Add("finalize"),
            () => log.Add("refresh"), (s, t) => log.Add($"recover {s} {t}"));
        return pair;
    }

    [Fact]
    public async Task ActivePairClosesTheCounterpartAndFinalizesOrQueuesRecovery()
    {
        // Host value 5: counterpart 2 is open, is closed, then found shut on the recheck, so the
        // pair is finalized and refreshed.
        Assert.Equal(5, (await Active(OrderEventSide.Host, 5, false, true, false)).HostValue);
        Assert.Equal(["open? 2", "close 2", "open? 2", "finalize", "refresh"], log);
        log.Clear();
        var pair = await Active(OrderEventSide.Hedge, 7, false, true, true);
        // A counterpart still open after closing is queued for recovery as Host 1, and 7 goes to
        // the hedge only.
        Assert.Equal(["open? 1", "close 1", "open? 1", "recover Host 1"], log);
        Assert.Equal((0, 7), (pair.HostValue, pair.HedgeValue));
    }

    [Fact]
    public async Task MissingCounterpartFinalizesOnlyWhenSavingIsConfigured()
    {
        await Active(OrderEventSide.Host, 5, true, null);
        await Active(OrderEventSide.Host, 5, false, false);
        await Active(OrderEventSide.Hedge, 7, true, false);
        // The first run, with no counterpart probe, logs nothing; saving off stops after the
        // probe; saving on writes 7 to the history pair, then saves, finalizes and refreshes.
        Assert.Equal(["open? 2", "open? 1", "history Hedge 2", "save", "finalize", "refresh"], log);
        Assert.Equal(7, history.HedgeValue);
    }

    // OrphanScanPolicy

    [Fact]
    public void OrphanScanRulesUseTheirTimeLimits()
    {
        var now = new DateTime(2024, 1, 1, 12, 0, 0);
        HashSet<long> tracked = [5];
        // Scans are due after 30 s; untracked nonzero tickets become candidates after 30 s;
        // recently opened ones need the flag and at most 120 s.
        Assert.Equal([true, false], new[] { -30, -29 }.Select(s => OrphanScanPolicy.IsDue(now, now.AddSeconds(s))));
        Assert.Equal([true, false, false, false], new (long, int)[] { (6, -30), (6, -29), (5, -99), (0, -99) }
            .Select(c => OrphanScanPolicy.IsUntrackedMagicCandidate(c.Item1, tracked, now, now.AddSeconds(c.Item2))));
        Assert.Equal([true, false, false, false], new (long, bool, int)[] { (6, true, -120), (6, true, -121), (6, false, 0), (5, true, 0) }
            .Select(c => OrphanScanPolicy.IsRecentlyOpenedCandidate(c.Item1, tracked, c.Item2, now, now.AddSeconds(c.Item3))));
    }

    [Fact]
    public void TrackedTicketsComeFromTheChosenSideSkippingZero()
    {
        CloseSlot[] slots = [new(true, 1, 2), new(false, 0, 4)];
        // Ticket 0 is skipped, but the disabled slot still contributes hedge ticket 4; the hedge
        // tickets are sorted before comparing.
        Assert.Equal([1L], OrphanScanPolicy.CollectTrackedTickets(slots, host: true));
        Assert.Equal([2L, 4L], OrphanScanPolicy.CollectTrackedTickets(slots, host: false).OrderBy(t => t));
    }
}
