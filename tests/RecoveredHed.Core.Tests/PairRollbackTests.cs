namespace RecoveredHed.Core.Tests;

public class PairRollbackTests
{
    static async Task<(PairOutcomeResult<string> Result, List<string> Log)> Process(string? host, string? hedge)
    {
        var log = new List<string>();
        var result = await PairOutcomeFlow.ProcessAsync(host, hedge,
            () => { log.Add("probe"); return Task.CompletedTask; },
            h => { log.Add($"rollback host {h}"); return Task.FromResult<string?>("closed host"); },
            h => { log.Add($"rollback hedge {h}"); return Task.FromResult<string?>("closed hedge"); },
            (h, g) => { log.Add($"store {h} {g}"); return Task.CompletedTask; });
        return (result, log);
    }

    [Fact]
    public async Task EachReportCombinationTakesItsOwnAction()
    {
        var neither = await Process(null, null);
        Assert.Equal(new PairOutcomeResult<string>(PairOutcome.MissingBoth), neither.Result);
        Assert.Equal(["probe"], neither.Log);
        var hostOnly = await Process("H", null);
        Assert.Equal(new PairOutcomeResult<string>(PairOutcome.HostOnly, "closed host"), hostOnly.Result);
        Assert.Equal(["rollback host H"], hostOnly.Log);
        var hedgeOnly = await Process(null, "G");
        Assert.Equal(new PairOutcomeResult<string>(PairOutcome.HedgeOnly, "closed hedge"), hedgeOnly.Result);
        Assert.Equal(["rollback hedge G"], hedgeOnly.Log);
        var both = await Process("H", "G");
        Assert.Equal(new PairOutcomeResult<string>(PairOutcome.BothReported), both.Result);
        Assert.Equal(["store H G"], both.Log);
    }

    [Fact]
    public void OpeningDifferenceSubtractsNotionalsByDirection()
    {
        Assert.Equal(2, PairOutcomeFlow.OpeningDifference(0, 100, 99, 1, 1, 2, 2));
        Assert.Equal(-22, PairOutcomeFlow.OpeningDifference(1, 10, 4, 3, 1, 1, 2)); // 4×1×2 − 10×3×1
        Assert.Null(PairOutcomeFlow.OpeningDifference(2, 100, 99, 1, 1, 2, 2));
    }
}
