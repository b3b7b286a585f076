namespace RecoveredHed.Core;

/// <summary>Pairs a remembered host ticket with its hedge ticket.</summary>
public sealed record CloseSlot(bool Enabled, long HostTicket, long HedgeTicket);

public static class ManualCloseGate
{
   // The combined profit of the pair decides, and profit-only mode cancels
   // when it is not positive.
   public static async Task CloseAsync(
      CloseSlot slot,
      Func<long, double?> readHostProfit,
      Func<long, double?> readHedgeProfit,
      bool profitOnly,
      Func<CloseSlot, Task> close)
   {
      if (slot is null || slot.Enabled == false || readHostProfit is null || readHedgeProfit is null)
         return;

      var host = readHostProfit(slot.HostTicket);
      var hedge = readHedgeProfit(slot.HedgeTicket);
      // If either profit is unknown the close is skipped, so one side alone never decides.
      if (host.HasValue == false || hedge.HasValue == false)
         return;
      // Host 5 and hedge -7 sum to -2, so profit-only mode keeps the pair open.
      if (profitOnly && host.Value + hedge.Value <= 0)
         return;

      await close(slot).ConfigureAwait(false);
   }
}
