using LiteDB;

namespace HedDesktop;

internal sealed record OriginalPairRow(DateTime Time, long HostTicket, long HedgeTicket, string Direction,
    double Profit, double Entry, string Note);

/// <summary>
/// Reads the pair history that the earlier version kept in a LiteDB file (collection history_Order).
/// </summary>
internal static class OriginalPairHistory
{
    /// <summary>Rows stamped in [from, until); PayType 1 is a buy, whose entry is BuyPoint.</summary>
    public static List<OriginalPairRow> Read(string path, DateTime from, DateTime until)
    {
        using var db = new LiteDatabase(new ConnectionString { Filename = path, ReadOnly = true });
        return db.GetCollection("history_Order")
            .Find(Query.And(Query.GTE("UpTime", from), Query.LT("UpTime", until)))
            .Select(document =>
            {
                var buy = document["PayType"].AsInt32 == 1;
                return new OriginalPairRow(document["UpTime"].AsDateTime, document["HostOrderID"].AsInt64,
                    document["RatioOrderID"].AsInt64, buy ? "Buy" : "Sell", document["Profit"].AsDouble,
                    (buy ? document["BuyPoint"] : document["SellPoint"]).AsDouble, document["text"].AsString);
            })
            .ToList();
    }
}
