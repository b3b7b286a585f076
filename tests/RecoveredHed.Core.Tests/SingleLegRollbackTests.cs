/*
 * Checks a rollback that first tries a remote close, then looks up whether the ticket is still
 * open, then tries a local close, and enqueues only a failure that leaves the ticket open.
 */
namespace RecoveredHed.Core.Tests;

public class SingleLegRollbackTests
{
    readonly List<string> log = [];

    // exists answers the successive lookups (the last repeats).
    Task<string?> Run(string? remote, string? local, params bool[] exists)
    {
        // Lookups advances through the exists answers, and the last answer repeats.
        var lookups = 0;
        return SingleLegRollback.RunAsync(7, (_, _) => { log.Add("remote"); return Task.FromResult(remote); },
            _ => exists[Math.Min(lookups++, exists.Length - 1)] ? "open" : null,
            (_, _) => { log.Add("local"); return local; }, _ => log.Add("enqueue"));
    }

    [Fact]
    public async Task RemoteSuccessOrVanishedTicketEndsTheRollback()
    {
        // A successful remote close ends the rollback with no lookup or local close.
        Assert.Equal("R", await Run("R", "L", true));
        // A ticket that is already gone after a failed remote close ends with null.
        Assert.Null(await Run(null, "L", false));
        Assert.Equal(["remote", "remote"], log);
    }

    [Fact]
    public async Task LocalCloseRunsNextAndOnlyAStillOpenFailureIsEnqueued()
    {
        // While the ticket is open, the local close runs and its result is returned.
        Assert.Equal("L", await Run(null, "L", true));
        // The local close failed and the second lookup still finds the ticket, so it is enqueued.
        await Run(null, null, true, true);
        // The second lookup finds the ticket gone, so nothing is enqueued.
        await Run(null, null, true, false);
        Assert.Equal(["remote", "local", "remote", "local", "enqueue", "remote", "local"], log);
    }
}
