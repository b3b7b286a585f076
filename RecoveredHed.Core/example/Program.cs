using RecoveredHed.Core;

// A few host/hedge quotes (Bid, Ask) turned into spreads.
QuoteFields[][] ticks =
[
    [new(102.0, 101.0), new(99.0, 100.0)],
    [new(102.5, 101.5), new(99.1, 100.1)],
    [new(103.0, 102.0), new(99.2, 100.2)],
];
var samples = ticks
    .Select(t => new QuoteHistorySample(t[0], t[1], SpreadKernel.Calculate(t[0], t[1], 1, 1, 1, 1, 0.5)))
    .ToList();
foreach (var s in samples)
    Console.WriteLine($"spread first={s.Spread.First:0.##} second={s.Spread.Second:0.##}");
Console.WriteLine($"spread valid (limit 2): {QuoteHistoryRules.IsSpreadValid(samples, 2, 2)}");
Console.WriteLine($"fluctuates within 1: {QuoteHistoryRules.IsFluctuate(samples, 1, null, null)}");
Console.WriteLine($"entry direction 0 above 1: {QuoteHistoryRules.EntryMatches(samples, 1, 0, 1)}");

// Open a pair with fake legs (the record's Kind holds the side): mode 1 sends host first, then hedge.
var (host, hedge) = await PairSendScheduler.SendAsync(1, 0,
    side => Task.FromResult<Mt4CloseOrder?>(new(1001, "XAUUSD", 0.1, side)),
    side => Task.FromResult<Mt4CloseOrder?>(new(2002, "XAUUSD.h", 0.1, side)));
Console.WriteLine($"sent: {host} / {hedge}");

// Close it hedge first (mode 2); the host leg fails once before it closes.
var hostTries = 0;
var closed = await PairCloseScheduler.CloseBothAsync(2,
    () => Task.FromResult(++hostTries < 2 ? null : host),
    () => Task.FromResult(hedge),
    () => Console.WriteLine("queue host"), () => Console.WriteLine("queue hedge"),
    _ => Task.CompletedTask, () => Console.WriteLine("timeout"));
Console.WriteLine($"closed: {closed.Host} / {closed.Hedge}, queued={closed.Queued}, host tries={hostTries}");

// Store the closed host leg's report; the same ticket again is refused.
var path = Path.Combine(Path.GetTempPath(), $"hed-example-{Guid.NewGuid():N}", LiteOrderReportStore.FileName);
using (var store = new LiteOrderReportStore(path))
{
    var report = new OrderReport(7, closed.Host!.Ticket, closed.Host.Symbol, closed.Host.Kind, 12.5, 2001.5, 0.1, 1990.0, 0.1);
    Console.WriteLine($"stored: {store.TryInsert(report)}, again: {store.TryInsert(report)}");
}
Directory.Delete(Path.GetDirectoryName(path)!, true);
