/*
 * Exercises CloseAdapterFlow's retry loops through recording delegates: each call gets three
 * attempts, delays collect the pauses between attempts, prices the close prices, quotes the quote
 * lookups and deleted the pending-order deletions. xUnit builds a new instance per test, so the
 * lists start empty in each.
 */
namespace RecoveredHed.Core.Tests;

public class CloseAdapterFlowTests
{
    readonly List<double> prices = [];
    readonly List<int> delays = [];
    int quotes, deleted;

    // Ticket 5 is an order of the given kind; close succeeds from attempt closesFrom on.
    Mt4CloseOrder? CloseMt4(int ticket, double price, int kind, int closesFrom = 1)
        => CloseAdapterFlow.CloseMt4(ticket, price, 3, t => t == 5 ? new Mt4CloseOrder(5, "EURUSD", 0.1, kind) : null,
            _ => { quotes++; return new QuoteFields(1.1, 1.2); },
            (o, p) => { prices.Add(p); return prices.Count >= closesFrom ? o : null; },
            _ => deleted++, delays.Add);

    [Fact]
    public void Mt4UnknownTicketIsNotClosed()
    {
        Assert.Null(CloseMt4(9, 1.0, 0));
        Assert.Empty(prices);
    }

    [Fact]
    public void Mt4ZeroPriceTakesTheClosingQuoteSideOnceAndRetries()
    {
        // Price 0 fetches one quote and closes kind 0 at its first field 1.1, retrying at the same
        // price after a delay of 100; kind 1 uses 1.2.
        Assert.NotNull(CloseMt4(5, 0, kind: 0, closesFrom: 2));
        Assert.Equal([1.1, 1.1], prices);
        Assert.Equal(1, quotes);
        Assert.Equal([100], delays);
        CloseMt4(5, 0, kind: 1);
        Assert.Equal(1.2, prices.Last());
    }

    [Fact]
    public void Mt4PendingKindsAreDeletedAndOtherKindsRetriedUntilNull()
    {
        // Kind 4 is deleted and returned without a close; kind 6 is neither deleted nor closed,
        // and each attempt is followed by a delay of 100 before null.
        Assert.Equal(5, CloseMt4(5, 1.0, kind: 4)!.Ticket);
        Assert.Equal(1, deleted);
        Assert.Null(CloseMt4(5, 1.0, kind: 6));
        Assert.Equal(1, deleted);
        Assert.Empty(prices);
        Assert.Equal([100, 100], delays.Take(2));
    }

    string? CloseMt5(Func<int, int?> kindOnAttempt, Func<int, string?>? close = null, int attempts = 3)
    {
        // attempt counts kind lookups, so close sees the number of the attempt in progress.
        var attempt = 0;
        return CloseAdapterFlow.CloseMt5<string>(7, 1.5, attempts, t => t == 7 ? new Mt5ClosePosition(70, "EURUSD", 0.1) : null,
            p => p == 70 ? kindOnAttempt(++attempt) : null,
            (position, price, kind) => close is null ? $"{position.PositionTicket}:{price}:{kind}" : close(attempt), delays.Add);
    }

    [Fact]
    public void Mt5LooksUpThePositionKindEachAttemptAndANullKindFails()
    {
        // Null kinds on attempts 1 and 2 each cost a delay, and attempt 3 closes with kind 1; zero
        // attempts and an unknown ticket both give null.
        Assert.Equal("70:1.5:1", CloseMt5(a => a < 3 ? null : 1));
        Assert.Equal([100, 100], delays);
        Assert.Null(CloseMt5(_ => 1, attempts: 0));
        Assert.Null(CloseAdapterFlow.CloseMt5<string>(8, 0, 3, _ => null, _ => 1, (_, _, _) => "x", _ => { }));
    }

    [Fact]
    public void Mt5ThrownAttemptRetriesAtOnceAndIsRethrownAfterLaterNulls()
    {
        // A throwing attempt is followed by the next with no delay; when every later attempt
        // returns null, the first exception is rethrown.
        Assert.Equal("ok", CloseMt5(_ => 0, a => a == 1 ? throw new InvalidOperationException() : "ok"));
        Assert.Empty(delays);
        var error = Assert.Throws<InvalidOperationException>(() => CloseMt5(_ => 0, a => a == 1 ? throw new InvalidOperationException("first") : null));
        Assert.Equal("first", error.Message);
    }
}
