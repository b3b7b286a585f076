/*
 * Keeps one-minute Ask/Bid spread candles per symbol in a LiteDB file and turns desktop settings
 * into spread parameters. SpreadConfiguration converts multipliers, offset and digit counts, then
 * hands the arithmetic to the core kernel. SpreadHistoryStore.Record folds each sample into the
 * candle for its minute, keyed symbol:yyyyMMddHHmm. Load returns one day's candles for a symbol in
 * time order, and MergeBatch folds externally built candles into stored ones by the same key. Both
 * writers use explicit transactions that are rolled back and rethrown on failure.
 */
using LiteDB;
using RecoveredHed.Core;

namespace HedDesktop;

internal readonly record struct SpreadConfiguration(double HostMultiplier, double HedgeMultiplier, int HostUnits, int HedgeUnits, double Offset)
{
    public static SpreadConfiguration From(DesktopSettings settings)
        => new((double)settings.HostDataMultiplier, (double)settings.HedgeDataMultiplier, Units(settings.HostDigits), Units(settings.HedgeDigits), (double)settings.DataOffset);

    private static int Units(decimal digits)
    {
        // Only whole numbers 0 to 8 are accepted, which turns digits into a power of ten that fits
        // an int. Example: 3 gives 1000, and 8 gives 100,000,000.
        if (digits < 0 || digits > 8 || decimal.Truncate(digits) != digits) throw new InvalidDataException("进位必须为 0 到 8 的整数");
        int result = 1;
        for (int index = 0; index < digits; index++) result *= 10;
        return result;
    }
    public RecoveredHed.Core.SpreadFields Calculate(RecoveredHed.Core.QuoteFields host, RecoveredHed.Core.QuoteFields hedge)
        => RecoveredHed.Core.SpreadKernel.Calculate(host, hedge, HostMultiplier, HedgeMultiplier, HostUnits, HedgeUnits, Offset);
    /// <summary>
    /// The core returns null for a direction it does not handle, which surfaces here as an argument
    /// error.
    /// </summary>
    public double OpeningDifference(int direction, double hostPrice, double hedgePrice)
        => RecoveredHed.Core.PairOutcomeFlow.OpeningDifference(direction, hostPrice, hedgePrice, HostMultiplier, HedgeMultiplier, HostUnits, HedgeUnits)
            ?? throw new ArgumentOutOfRangeException(nameof(direction));
}

internal sealed class SpreadCandle
{
    /// <summary>
    /// LiteDB maps a property named Id to the document key, which FindById and Upsert rely on.
    /// </summary>
    public string Id { get; set; } = "";
    public string Symbol { get; set; } = "";
    public DateTime Time { get; set; }
    public CandleValues Ask { get; set; } = new();
    public CandleValues Bid { get; set; } = new();
}
internal sealed class CandleValues
{
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public static CandleValues First(double value) => new() { Open = value, High = value, Low = value, Close = value };
    /// <summary>
    /// Open stays as the first sample; High and Low widen, and Close follows the latest value.
    /// </summary>
    public void Append(double value)
    {
        High = Math.Max(High, value);
        Low = Math.Min(Low, value);
        Close = value;
    }
}

internal sealed class SpreadHistoryStore : IDisposable
{
    private readonly LiteDatabase database;
    private readonly ILiteCollection<SpreadCandle> candles;
    public SpreadHistoryStore(string path)
    {
        // Shared mode lets more than one process open the same database file.
        database = new LiteDatabase(new ConnectionString { Filename = path, Connection = ConnectionType.Shared });
        candles = database.GetCollection<SpreadCandle>("SpreadCandles");
        // Indexes Time for Load's day-range query.
        candles.EnsureIndex(candle => candle.Time);
    }
    public void Record(string symbol, DateTime time, RecoveredHed.Core.SpreadFields values)
    {
        // NaN or infinite samples are dropped without a write.
        if (!double.IsFinite(values.First) || !double.IsFinite(values.Second)) return;
        // Truncates to the minute and labels the value Local whatever Kind the input had. All
        // samples within one minute share the same id.
        var start = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0, DateTimeKind.Local);
        string id = $"{symbol}:{start:yyyyMMddHHmm}";
        database.BeginTrans();
        try
        {
            // For a new candle, the following Append repeats the seed value, so all four fields
            // stay equal to it.
            var candle = candles.FindById(id) ?? new SpreadCandle { Id = id, Symbol = symbol, Time = start, Ask = CandleValues.First(values.First), Bid = CandleValues.First(values.Second) };
            candle.Ask.Append(values.First);
            candle.Bid.Append(values.Second);
            candles.Upsert(candle);
            database.Commit();
        }
        catch { database.Rollback(); throw; }
    }
    public List<SpreadCandle> Load(string symbol, DateTime date)
    {
        // Half-open range from midnight to the next midnight, so a candle at exactly midnight
        // belongs only to the later day.
        var start = date.Date;
        var end = start.AddDays(1);
        return candles.Query().Where(candle => candle.Symbol == symbol && candle.Time >= start && candle.Time < end).OrderBy(candle => candle.Time).ToList();
    }

    public void MergeBatch(IReadOnlyList<SpreadCandle> batch)
    {
        // An empty batch returns without opening a transaction.
        if (batch.Count == 0) return;
        database.BeginTrans();
        try
        {
            foreach (var value in batch)
            {
                // A candle not yet stored is inserted as is. An existing one keeps its Open,
                // widens High and Low, and takes the batch's Close, so items sharing an id fold in
                // list order.
                var existing = candles.FindById(value.Id);
                if (existing is null)
                {
                    candles.Upsert(value);
                    continue;
                }
                existing.Ask.High = Math.Max(existing.Ask.High, value.Ask.High);
                existing.Ask.Low = Math.Min(existing.Ask.Low, value.Ask.Low);
                existing.Ask.Close = value.Ask.Close;
                existing.Bid.High = Math.Max(existing.Bid.High, value.Bid.High);
                existing.Bid.Low = Math.Min(existing.Bid.Low, value.Bid.Low);
                existing.Bid.Close = value.Bid.Close;
                candles.Upsert(existing);
            }
            database.Commit();
        }
        catch { database.Rollback(); throw; }
    }
    public void Dispose() => database.Dispose();
}
