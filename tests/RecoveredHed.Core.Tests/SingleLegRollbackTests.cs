namespace RecoveredHed.Core.Tests;

public class SingleLegRollbackTests
{
    static async Task<(string? Result, List<string> Log)> Run(string? remote, string? local, params bool[] exists)
    {
        var log = new List<string>();
        var lookups = 0;
        var result = await SingleLegRollback.RunAsync(7,
            (_, _) => { log.Add("remote"); return Task.FromResult(remote); },
            _ => exists[Math.Min(lookups++, exists.Length - 1)] ? "open" : null,
            (_, _) => { log.Add("local"); return local; },
            _ => log.Add("enqueue"));
        return (result, log);
    }

    [Fact]
    public async Task RemoteSuccessOrVanishedTicketEndsTheRollback()
    {
        var remote = await Run("R", null, true);
        Assert.Equal("R", remote.Result);
        Assert.Equal(["remote"], remote.Log);
        var gone = await Run(null, "L", false);
        Assert.Null(gone.Result);
        Assert.Equal(["remote"], gone.Log);
    }

    [Fact]
    public async Task LocalCloseRunsNextAndOnlyAStillOpenFailureIsEnqueued()
    {
        var local = await Run(null, "L", true);
        Assert.Equal("L", local.Result);
        Assert.Equal(["remote", "local"], local.Log);
        Assert.Equal(["remote", "local", "enqueue"], (await Run(null, null, true, true)).Log);
        Assert.Equal(["remote", "local"], (await Run(null, null, true, false)).Log);
    }
}
