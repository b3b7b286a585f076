/*
 * Maps order kinds, volumes, amounts, clock offsets and request prices between two order
 * numberings. Order events for the configured symbol go either to an active host/hedge pair or to
 * a stored history row, and are then queued for follow-up. For an active pair, the other ticket is
 * closed under the pair's semaphore, and the pair is finalized only when that ticket is no longer
 * reported open; otherwise recovery is queued after the semaphore is released. The orphan scan
 * helpers test time windows and collect the nonzero tickets held by close slots.
 */
namespace RecoveredHed.Core;

public sealed record OrderEvent(string Symbol, long Ticket, ulong CloseTimeBits, double Profit, double ProfitAtClose);

/// <summary>MT4 request encoding of an order.</summary>
public readonly record struct Mt4RequestEncoding(int Command, int VolumeUnits, double Price, ulong Deviation)
{
   /// <summary>
   /// Volume is counted in whole 0.01 units rounded half to even, so 0.1 gives 10; NaN gives 0 and
   /// values beyond the int range saturate.
   /// </summary>
   public static Mt4RequestEncoding FromOrder(BrokerSendOrderRequest request, int executionMode)
   {
      var units = request.Volume / 0.01;
      var volume = double.IsNaN(units) ? 0 : int.CreateSaturating(Math.Round(units, MidpointRounding.ToEven));

      // Kinds 2 to 5 use command 67 with the request price and deviation; other kinds use 64
      // unless executionMode is 2, which sends command 66 with price and deviation zeroed.
      return request.Kind switch
      {
         >= 2 and <= 5 => new(67, volume, request.Price, request.Deviation),
         _ when executionMode != 2 => new(64, volume, request.Price, request.Deviation),
         _ => new(66, volume, 0, 0),
      };
   }
}

public readonly record struct Mt5OrderAmounts(double Profit, double ProfitAtClose, double At90);

public static class OrderAdapterSemantics
{
   /// <summary>
   /// Kinds 0 to 5 pass through, 6 and 7 become 100 and 101, and anything else becomes 0;
   /// ToMt4OrderKind reverses this on those values.
   /// </summary>
   public static int FromMt4OrderKind(int kind)
      => kind switch
      {
         >= 0 and <= 5 => kind,
         6 => 100,
         7 => 101,
         _ => 0,
      };

   public static int ToMt4OrderKind(int kind)
      => kind switch
      {
         >= 0 and <= 5 => kind,
         100 => 6,
         101 => 7,
         _ => 0,
      };

   /// <summary>
   /// Only 0 to 5, 100 and 101 are kept, so an unknown kind becomes indistinguishable from kind 0.
   /// </summary>
   public static int ToMt5OrderKind(int kind)
      => kind is >= 0 and <= 5 or 100 or 101 ? kind : 0;
   /// <summary>
   /// With unitMode 1 a nonzero amount is divided by 100, so 250 becomes 2.5; other modes pass it
   /// through.
   /// </summary>
   public static double NormalizeAmount(double amount, int unitMode)
      => amount != 0 && unitMode == 1 ? amount / 100 : amount;

   public static Mt5OrderAmounts ConvertMt5OrderAmounts(
      double rawProfit,
      double rawAt90,
      int unitMode,
      bool closeResponse)
   {
      var profit = NormalizeAmount(rawProfit, unitMode);
      // For close responses only ProfitAtClose is scaled, while Profit and At90 stay raw;
      // otherwise Profit, ProfitAtClose and At90 all use normalized values.
      return closeResponse
         ? new(rawProfit, profit, rawAt90)
         : new(profit, profit, NormalizeAmount(rawAt90, unitMode));
   }

   public static double GetClockOffsetMicroseconds(
      double cachedOffset,
      Func<DateTime> localClock,
      Func<DateTime> serverClock)
   {
      // Any nonzero cached offset is reused; the clocks are read only while the cache is zero, so
      // a real offset of zero is recomputed on every call.
      if (cachedOffset != 0)
         return cachedOffset;
      // Ticks are 100 ns, so dividing by 10 gives microseconds; a local clock 2 seconds ahead
      // yields 2,000,000.
      return (localClock() - serverClock()).Ticks / 10.0;
   }

   public static DateTime ProjectOrderTime(DateTime serverTime, double offsetMicroseconds)
      => serverTime.AddMicroseconds(offsetMicroseconds);

   /// <summary>
   /// A zero price is filled from the quote: kind 0 takes Ask, kind 1 takes Bid, and other kinds
   /// keep 0.
   /// </summary>
   public static double SelectRequestPrice(double price, int kind, QuoteFields quote)
      => price != 0
         ? price
         : kind switch
         {
            0 => quote.Ask,
            1 => quote.Bid,
            _ => price,
         };
}

public sealed class OrderEventPair
{
   public OrderEventPair(long hostTicket, long hedgeTicket)
   {
      HostTicket = hostTicket;
      HedgeTicket = hedgeTicket;
   }

   /// <summary>
   /// One-slot semaphore that serializes ProcessActiveAsync work on the same pair.
   /// </summary>
   internal SemaphoreSlim Gate { get; } = new(1);
   public long HostTicket { get; }
   public long HedgeTicket { get; }
   public bool SaveWhenCounterpartMissing { get; init; }
   public double HostValue { get; internal set; }
   public double HedgeValue { get; internal set; }
}

public sealed record OrderEventCounterpart(Func<long, bool> HasOpenOrder, Action<long, double> CloseOrder);

public static class OrderEventFlow
{
   /// <summary>
   /// Events for other symbols are dropped entirely, including the follow-up; the comparison is
   /// ordinal and case-sensitive.
   /// </summary>
   public static async Task RouteAsync(
      OrderEventSide side,
      OrderEvent order,
      string configuredSymbol,
      IReadOnlyList<OrderEventPair> activePairs,
      Func<OrderEventSide, long, OrderEventPair?> findHistory,
      Action<OrderEventPair> saveHistory,
      Action refreshHistory,
      Func<OrderEventPair, double, Task> processActivePair,
      Action<OrderEventSide, OrderEvent> queueFollowUp)
   {
      if (string.Equals(order.Symbol, configuredSymbol, StringComparison.Ordinal) == false)
         return;

      var value = SelectOrderValue(order.CloseTimeBits, order.Profit, order.ProfitAtClose);
      // Depending on side, the ticket is matched against the host or the hedge ticket, and the
      // first match wins.
      var pair = activePairs.FirstOrDefault(pair =>
         (side == OrderEventSide.Host ? pair.HostTicket : pair.HedgeTicket) == order.Ticket);
      if (pair is not null)
      {
         await processActivePair(pair, value).ConfigureAwait(false);
      }
      else if (findHistory(side, order.Ticket) is { } row)
      {
         // With no active pair, the history row, if found, gets the value, is saved and the
         // history is refreshed; with neither, only the follow-up runs.
         SetValue(side, row, value);
         saveHistory(row);
         refreshHistory();
      }

      queueFollowUp(side, order);
   }

   /// <summary>
   /// The top two bits are masked off; if the remaining 62 bits are zero the live profit is used,
   /// otherwise the profit at close.
   /// </summary>
   public static double SelectOrderValue(ulong closeTimeBits, double profit, double profitAtClose)
      => (closeTimeBits & 0x3FFF_FFFF_FFFF_FFFF) == 0 ? profit : profitAtClose;

   /// <summary>
   /// report runs only when the insert succeeds and the kind is 0 or 1; getKind is not called after
   /// a failed insert.
   /// </summary>
   public static async Task PersistFollowUpAsync<T>(T order, Func<T, bool> tryInsert, Func<T, int> getKind, Func<T, Task> report)
   {
      var inserted = tryInsert(order);
      if (inserted)
         inserted = getKind(order) is >= 0 and <= 1;

      if (inserted)
         await report(order).ConfigureAwait(false);
   }

   public static async Task ProcessActiveAsync(
      OrderEventSide side,
      OrderEventPair pair,
      double value,
      OrderEventCounterpart? counterpart,
      Func<OrderEventSide, long, OrderEventPair?> findHistory,
      Action<OrderEventPair> saveHistory,
      Action<OrderEventPair> finalizePair,
      Action refreshHistory,
      Action<OrderEventSide, long> enqueueRecovery)
   {
      if (counterpart is null)
         return;

      // The host value is written before taking the gate, the hedge value inside it.
      if (side == OrderEventSide.Host)
         SetValue(side, pair, value);

      var otherSide = side == OrderEventSide.Host ? OrderEventSide.Hedge : OrderEventSide.Host;
      var otherTicket = otherSide == OrderEventSide.Host ? pair.HostTicket : pair.HedgeTicket;
      var stillOpen = false;
      // The gate covers the check, close and finalize, and the finally releases it even on the
      // early return below.
      await pair.Gate.WaitAsync().ConfigureAwait(false);
      try
      {
         if (side == OrderEventSide.Hedge)
            SetValue(side, pair, value);

         if (counterpart.HasOpenOrder(otherTicket))
         {
            // The other ticket is checked again after the close request; if it is still open, the
            // pair is not finalized.
            counterpart.CloseOrder(otherTicket, 0);
            stillOpen = counterpart.HasOpenOrder(otherTicket);
         }
         else
         {
            // With the other ticket already gone, unflagged pairs return without finalizing;
            // flagged pairs update their history row and then finalize.
            if (pair.SaveWhenCounterpartMissing == false)
               return;

            var ticket = side == OrderEventSide.Host ? pair.HostTicket : pair.HedgeTicket;
            if (findHistory(side, ticket) is { } row)
            {
               SetValue(side, row, value);
               saveHistory(row);
            }
         }

         if (stillOpen == false)
         {
            finalizePair(pair);
            refreshHistory();
         }
      }
      finally
      {
         pair.Gate.Release();
      }

      // Recovery for the still-open ticket is queued only after the gate is released.
      if (stillOpen)
         enqueueRecovery(otherSide, otherTicket);
   }

   static void SetValue(OrderEventSide side, OrderEventPair pair, double value)
   {
      if (side == OrderEventSide.Host)
         pair.HostValue = value;
      else
         pair.HedgeValue = value;
   }
}

public static class OrphanScanPolicy
{
   /// <summary>
   /// A scan is due 30 seconds or more after the last one; a lastScan in the future gives a
   /// negative span and is not due.
   /// </summary>
   public static bool IsDue(DateTime now, DateTime lastScan) => (now - lastScan).TotalSeconds >= 30;

   public static bool IsUntrackedMagicCandidate(
      long ticket, ISet<long> tracked, DateTime now, DateTime openedAt)
      => ticket != 0 && tracked.Contains(ticket) == false && (now - openedAt).TotalSeconds >= 30;

   /// <summary>
   /// The ticket must be nonzero and absent from previousTickets, must match the filter, and must
   /// be at most 120 seconds old, the reverse of the 30-second minimum age above.
   /// </summary>
   public static bool IsRecentlyOpenedCandidate(
      long ticket, ISet<long> previousTickets, bool matchesFilter, DateTime now, DateTime openedAt)
      => ticket != 0
         && previousTickets.Contains(ticket) == false
         && matchesFilter
         && (now - openedAt).TotalSeconds <= 120;

   /// <summary>
   /// Collects one side's tickets from all slots, whether enabled or not, skipping zeros;
   /// duplicates collapse in the set.
   /// </summary>
   public static HashSet<long> CollectTrackedTickets(IEnumerable<CloseSlot> slots, bool host)
   {
      var tracked = new HashSet<long>();
      foreach (var slot in slots)
      {
         var ticket = host ? slot.HostTicket : slot.HedgeTicket;
         if (ticket != 0)
            tracked.Add(ticket);
      }
      return tracked;
   }
}
