/*
 * Closes both legs of a pair according to a mode, retrying failed closes. Mode 0 closes both legs
 * at once. Modes 1 and 2 close one leg first and move on to the other only if the first succeeded,
 * otherwise queueing the other leg. Any other mode reports nothing.
 */
namespace RecoveredHed.Core;

public sealed record PairCloseResult<T>(T? Host, T? Hedge, bool Queued) where T : class;

public static class PairCloseScheduler
{
    public static async Task<PairCloseResult<T>> CloseBothAsync<T>(int mode, Func<Task<T?>> closeHost, Func<Task<T?>> closeHedge, Action queueHost, Action queueHedge,
        Func<int, Task> delay, Action timeout, Action<bool, Exception>? exhaustedError = null) where T : class
    {
        switch (mode)
        {
            case 0:
                var host = closeHost();
                var hedge = closeHedge();
                var deadline = delay(5000);
                // Reaching the 5-second deadline only fires timeout; both closes are still awaited
                // to completion, so a fault in either one surfaces from WhenAll.
                if (await Task.WhenAny(host, hedge, deadline).ConfigureAwait(false) == deadline) timeout();
                await Task.WhenAll(host, hedge).ConfigureAwait(false);
                return new(await host.ConfigureAwait(false), await hedge.ConfigureAwait(false), false);
            case 1:
                var first = await RetryAsync(closeHost, 100, delay, error => exhaustedError?.Invoke(true, error)).ConfigureAwait(false);
                // When the host leg still yields nothing after its retries, the hedge is queued
                // instead of closed and the result is flagged Queued with no legs.
                if (first is null) { queueHedge(); return new(null, null, true); }
                return new(first, await RetryAsync(closeHedge, 100, delay, error => exhaustedError?.Invoke(false, error)).ConfigureAwait(false), false);
            case 2:
                var hedgeFirst = await RetryAsync(closeHedge, 100, delay, error => exhaustedError?.Invoke(false, error)).ConfigureAwait(false);
                if (hedgeFirst is null) { queueHost(); return new(null, null, true); }
                return new(await RetryAsync(closeHost, 100, delay, error => exhaustedError?.Invoke(true, error)).ConfigureAwait(false), hedgeFirst, false);
            default:
                return new(null, null, false);
        }
    }

    public static Task<T?> RetrySynchronousAsync<T>(Func<T?> close, Func<int, Task> delay) where T : class =>
        RetryAsync(() => Task.FromResult(close()), 200, delay, null);

    private static async Task<T?> RetryAsync<T>(Func<Task<T?>> close, int pause, Func<int, Task> delay, Action<Exception>? exhaustedError) where T : class
    {
        // Each call makes three attempts. A null result and a thrown exception both count as
        // failure and wait pause ms before the next try, so a pause of 100 spends at most 200 ms
        // waiting.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            Exception? error = null;
            try
            {
                var result = await close().ConfigureAwait(false);
                if (result is not null) return result;
                if (attempt < 2) await delay(pause).ConfigureAwait(false);
            }
            catch (Exception failure)
            {
                error = failure;
            }
            // ExhaustedError runs only when the last attempt threw; if the last attempt returned
            // null, earlier exceptions are dropped and null comes back silently.
            if (error is not null)
            {
                if (attempt < 2) await delay(pause).ConfigureAwait(false);
                else exhaustedError?.Invoke(error);
            }
        }
        return null;
    }
}
