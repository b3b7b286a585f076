/*
 * Closes a ticket at price 0 through the async path first. If that yields null while lookup still
 * finds the ticket, it closes locally and enqueues the ticket if it still remains.
 */
namespace RecoveredHed.Core;

public static class SingleLegRollback
{
    public static async Task<T?> RunAsync<T>(
        long ticket,
        Func<long, double, Task<T?>> closeAsync,
        Func<long, T?> lookup,
        Func<long, double, T?> close,
        Action<long> enqueueIfAbsent) where T : class
    {
        var remote = await closeAsync(ticket, 0).ConfigureAwait(false);
        if (remote is not null || lookup(ticket) is null) return remote;
        var local = close(ticket, 0);
        if (local is null && lookup(ticket) is not null) enqueueIfAbsent(ticket);
        return local;
    }
}
