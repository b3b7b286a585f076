/*
 * Decides what follows an opened pair from which legs reported back, and computes the pair's
 * opening price difference.
 */
namespace RecoveredHed.Core;

public sealed record PairOutcomeResult<T>(PairOutcome Outcome, T? RollbackResult = null) where T : class;

public static class PairOutcomeFlow
{
    public static async Task<PairOutcomeResult<T>> ProcessAsync<T>(
        T? host,
        T? hedge,
        Func<Task> probeBoth,
        Func<T, Task<T?>> rollbackHost,
        Func<T, Task<T?>> rollbackHedge,
        Func<T, T, Task> storePair)
        where T : class
    {
        // A lone reported leg is rolled back and the rollback result returned; only a complete
        // pair is stored, and a pair with no legs just probes both sides.
        if (host is null)
        {
            if (hedge is null)
            {
                await probeBoth().ConfigureAwait(false);
                return new(PairOutcome.MissingBoth, null);
            }
            return new(PairOutcome.HedgeOnly, await rollbackHedge(hedge).ConfigureAwait(false));
        }
        if (hedge is null)
        {
            return new(PairOutcome.HostOnly, await rollbackHost(host).ConfigureAwait(false));
        }
        await storePair(host, hedge).ConfigureAwait(false);
        return new(PairOutcome.BothReported, null);
    }

    /// <summary>
    /// Direction 0 subtracts the hedge notional from the host notional and direction 1 the reverse.
    /// For example, host 10×2×3 = 60 and hedge 9×2×3 = 54 give 6 for direction 0 and −6 for
    /// direction 1; any other direction gives null.
    /// </summary>
    public static double? OpeningDifference(int direction, double hostPrice, double hedgePrice,
        double hostMultiplier, double hedgeMultiplier, int hostUnits, int hedgeUnits) =>
        direction switch
        {
            0 => hostPrice * hostMultiplier * hostUnits - hedgePrice * hedgeMultiplier * hedgeUnits,
            1 => hedgePrice * hedgeMultiplier * hedgeUnits - hostPrice * hostMultiplier * hostUnits,
            _ => null
        };
}
