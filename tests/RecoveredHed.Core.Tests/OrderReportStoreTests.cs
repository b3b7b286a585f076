/*
 * Runs LiteOrderReportStore on a real LiteDB file inside a fresh temporary folder per test, under
 * a nested subfolder that must be created on demand, and deletes the folder on dispose. Tests
 * cover duplicates by user and ticket, two stores open on one file, and the raw stored fields.
 */
using LiteDB;

namespace RecoveredHed.Core.Tests;

public sealed class OrderReportStoreTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), $"hed-tests-{Guid.NewGuid():N}");
    string DatabasePath => Path.Combine(folder, "nested", LiteOrderReportStore.FileName);

    static OrderReport Report(ulong user, long ticket) => new(user, ticket, "EURUSD", 0, 1, 1.1, 0.1, 1.0, 0.1);

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void SameUserAndTicketIsADuplicateAcrossInstances()
    {
        using (var store = new LiteOrderReportStore(DatabasePath))
        {
            Assert.True(store.TryInsert(Report(1, 10)));
            // Same user and ticket is refused even with another profit; another user or ticket is
            // accepted.
            Assert.False(store.TryInsert(Report(1, 10) with { Profit = 99 }));
            Assert.True(store.TryInsert(Report(2, 10)));
            Assert.True(store.TryInsert(Report(1, 11)));
        }

        using var reopened = new LiteOrderReportStore(DatabasePath);
        // A reopened store still sees the earlier rows.
        Assert.False(reopened.TryInsert(Report(2, 10)));
    }

    [Fact]
    public void SharedModeLetsTwoOpenStoresSeeEachOthersRows()
    {
        using var first = new LiteOrderReportStore(DatabasePath);
        using var second = new LiteOrderReportStore(DatabasePath);
        Assert.True(first.TryInsert(Report(1, 10)));
        // Two stores open at once see each other's inserts.
        Assert.False(second.TryInsert(Report(1, 10)));
    }

    /// <summary>
    /// A clock fixed at one instant, so both stamped times compare exactly.
    /// </summary>
    sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    [Fact]
    public void EachFieldIsStoredUnderItsOwnNameAndBothTimesAreStampedAtInsert()
    {
        var now = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);
        using (var store = new LiteOrderReportStore(DatabasePath, new FixedClock(now)))
            store.TryInsert(new OrderReport(3, 30, "XAUUSD", 1, 2.5, 1.25, 0.3, 1.5, 0.4));

        // A raw shared connection reads the row back to check the field names directly.
        using var database = new LiteDatabase(new ConnectionString { Filename = DatabasePath, Connection = ConnectionType.Shared });
        var row = database.GetCollection(LiteOrderReportStore.CollectionName).FindAll().Single();
        Assert.Equal(
            ("XAUUSD", 30L, 1, 2.5, 1.25, 0.3, 1.5, 0.4),
            (row["Symbol"].AsString, row["Ticket"].AsInt64, row["OrderType"].AsInt32, row["Profit"].AsDouble,
                row["ClosePrice"].AsDouble, row["CloseLots"].AsDouble, row["OpenPrice"].AsDouble, row["Lots"].AsDouble));
        // Both times are converted to UTC so they match the fixed clock's instant.
        Assert.Equal(now.UtcDateTime, row["CloseTime"].AsDateTime.ToUniversalTime());
        Assert.Equal(now.UtcDateTime, row["OpenTime"].AsDateTime.ToUniversalTime());
    }
}
