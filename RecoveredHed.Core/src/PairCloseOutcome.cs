/*
 * Turns the result of closing a host/hedge pair into an outcome and applies its side effects
 * through callbacks the caller supplies. A queued close is returned untouched. A close where no
 * leg reported only probes for open orders. When exactly one leg reported, its value is recorded
 * first, and then the missing leg is either recovered on the spot or queued. The returned record
 * holds the legs as they stand afterwards, so a queued side stays null.
 */
namespace RecoveredHed.Core;

public sealed record PairCloseOutcomeResult<T>(PairCloseOutcome Outcome, T? Host, T? Hedge)
    where T : class;

public static class PairCloseOutcomeFlow
{
    /// <summary>
    /// Records the close value of each reported leg, tries a synchronous recovery for a missing one
    /// and queues it if that also fails. Save, notify and refresh run once on every path except
    /// Deferred and NoReports.
    /// </summary>
    public static async Task<PairCloseOutcomeResult<T>> ProcessAsync<T>(
        PairCloseResult<T> result,
        Func<T, double> readValue,
        Action<OrderEventSide, double> setValue,
        Func<OrderEventSide, Task<T?>> recoverSynchronously,
        Action<OrderEventSide> enqueueRecovery,
        Func<OrderEventSide, bool> hasOpenOrder,
        Action<int> pause,
        Action save,
        Action? notify,
        Action refresh)
        where T : class
    {
        var host = result.Host;
        var hedge = result.Hedge;
        if (result.Queued)
        {
            return new(PairCloseOutcome.Deferred, host, hedge);
        }

        if (host is null && hedge is null)
        {
            // Both probes always run, even when the first one finds an open order; either finding
            // one triggers a single 300 ms pause.
            var hostProbe = hasOpenOrder(OrderEventSide.Host);
            var hedgeProbe = hasOpenOrder(OrderEventSide.Hedge);
            if (hostProbe || hedgeProbe)
            {
                pause(300);
            }
            return new(PairCloseOutcome.NoReports, null, null);
        }

        var outcome = PairCloseOutcome.BothReported;
        if (host is null)
        {
            // The reported leg is recorded before the recovery await, so its value is already set
            // even if recovery throws.
            setValue(OrderEventSide.Hedge, readValue(hedge!));
            host = await recoverSynchronously(OrderEventSide.Host).ConfigureAwait(false);
            if (host is null)
            {
                // If recovery also fails, this side stays null in the returned record and the
                // outcome names the queued side instead of BothReported.
                enqueueRecovery(OrderEventSide.Host);
                pause(300);
                outcome = PairCloseOutcome.QueuedHost;
            }
            else
            {
                setValue(OrderEventSide.Host, readValue(host));
                outcome = PairCloseOutcome.RecoveredHost;
            }
        }
        else if (hedge is null)
        {
            setValue(OrderEventSide.Host, readValue(host));
            hedge = await recoverSynchronously(OrderEventSide.Hedge).ConfigureAwait(false);
            if (hedge is null)
            {
                enqueueRecovery(OrderEventSide.Hedge);
                pause(300);
                outcome = PairCloseOutcome.QueuedHedge;
            }
            else
            {
                setValue(OrderEventSide.Hedge, readValue(hedge));
                outcome = PairCloseOutcome.RecoveredHedge;
            }
        }
        else
        {
            setValue(OrderEventSide.Host, readValue(host));
            setValue(OrderEventSide.Hedge, readValue(hedge));
        }

        save();
        // Notify is optional and skipped when null; save always runs before it and refresh after
        // it.
        notify?.Invoke();
        refresh();
        return new(outcome, host, hedge);
    }
}
