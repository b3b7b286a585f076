/*
 * Saves closed-order reports to a LiteDB file and inserts each user and ticket pair at most once.
 * The constructor opens the database and collection and picks the clock. TryInsert copies an
 * OrderReport into a private stored row and stamps both open and close times from the clock,
 * because the report carries no times. Dispose closes the database, after which inserts can't be
 * made.
 */
using System.Linq.Expressions;
using LiteDB;

namespace RecoveredHed.Core;

public sealed record OrderReport(ulong UserId, long Ticket, string Symbol, int OrderType, double Profit,
    double ClosePrice, double CloseLots, double OpenPrice, double Lots);

/// <summary>
/// Carries what CloseAdapterFlow.CloseMt5 needs to close a position.
/// </summary>
public sealed record Mt5ClosePosition(long PositionTicket, string Symbol, double Volume);

public sealed class LiteOrderReportStore : IDisposable
{
    public const string FileName = "Lite_TCOrder.dat";
    public const string CollectionName = "Lite_TCOrder";
    private readonly LiteDatabase database;
    private readonly ILiteCollection<StoredReport> reports;
    private readonly TimeProvider clock;
    private readonly object gate = new();

    public LiteOrderReportStore(string databasePath, TimeProvider? clock = null)
    {
        var fullPath = Path.GetFullPath(databasePath);
        // The parent directory is created first so that a path in a new folder can still be
        // opened.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        database = new LiteDatabase(new ConnectionString
        {
            Filename = fullPath,
            Connection = ConnectionType.Shared
        });
        reports = database.GetCollection<StoredReport>(CollectionName);
        this.clock = clock ?? TimeProvider.System;
    }

    public bool TryInsert(OrderReport report)
    {
        lock (gate)
        {
            // The existence check and the insert sit under one lock, so two threads in this
            // instance can't both insert the same user and ticket.
            if (reports.Exists(row => row.UserId == report.UserId && row.Ticket == report.Ticket)) return false;
            var closeTime = clock.GetLocalNow().LocalDateTime;
            var openTime = clock.GetLocalNow().LocalDateTime;
            // Insert returns the new id as a BsonValue, and success means an id greater than zero.
            return reports.Insert(new StoredReport
            {
                UserId = report.UserId,
                Ticket = report.Ticket,
                Profit = report.Profit,
                ClosePrice = report.ClosePrice,
                CloseTime = closeTime,
                CloseLots = report.CloseLots,
                OpenPrice = report.OpenPrice,
                OpenTime = openTime,
                Lots = report.Lots,
                OrderType = report.OrderType,
                Symbol = report.Symbol
            }).CompareTo(new BsonValue(0)) > 0;
        }
    }

    public void Dispose() => database.Dispose();

    private sealed class StoredReport
    {
        /// <summary>
        /// The int ID starts at 0, so LiteDB treats it as the document id and assigns an
        /// auto-incremented value on insert.
        /// </summary>
        public int ID { get; set; }
        public ulong UserId { get; init; }
        public long Ticket { get; init; }
        public double Profit { get; init; }
        public double ClosePrice { get; init; }
        public DateTime CloseTime { get; init; }
        public double CloseLots { get; init; }
        public double OpenPrice { get; init; }
        public DateTime OpenTime { get; init; }
        public double Lots { get; init; }
        public int OrderType { get; init; }
        public string Symbol { get; init; } = "";
    }
}
