/*
 * Checks PairOutcomeFlow: ProcessAsync acts on which reports arrived, and OpeningDifference gives
 * a signed difference of notionals by direction.
 */
namespace RecoveredHed.Core.Tests;

public class PairRollbackTests
{
    readonly List<string> log = [];

    Task<PairOutcomeResult<string>> Process(string? host, string? hedge)
        => PairOutcomeFlow.ProcessAsync(host, hedge,
            () => { log.Add("probe"); return Task.CompletedTask; },
            h => { log.Add($"rollback host {h}"); return Task.FromResult<string?>("closed host"); },
            h => { log.Add($"rollback hedge {h}"); return Task.FromResult<string?>("closed hedge"); },
            (h, g) => { log.Add($"store {h} {g}"); return Task.CompletedTask; });

    [Fact]
    public async Task EachReportCombinationTakesItsOwnAction()
    {
        // Missing both only probes, a lone report is rolled back and its close result returned,
        // and both reports are stored together.
        Assert.Equal(new(PairOutcome.MissingBoth), await Process(null, null));
        Assert.Equal(new(PairOutcome.HostOnly, "closed host"), await Process("H", null));
        Assert.Equal(new(PairOutcome.HedgeOnly, "closed hedge"), await Process(null, "G"));
        Assert.Equal(new(PairOutcome.BothReported), await Process("H", "G"));
        Assert.Equal(["probe", "rollback host H", "rollback hedge G", "store H G"], log);
    }

    [Fact]
    public void OpeningDifferenceSubtractsNotionalsByDirection()
    {
        // Direction 0 subtracts the other way: 100×1×2 − 99×1×2 = 2; directions other than 0 and 1
        // give null.
        Assert.Equal(2, PairOutcomeFlow.OpeningDifference(0, 100, 99, 1, 1, 2, 2));
        Assert.Equal(-22, PairOutcomeFlow.OpeningDifference(1, 10, 4, 3, 1, 1, 2)); // 4×1×2 − 10×3×1
        Assert.Null(PairOutcomeFlow.OpeningDifference(2, 100, 99, 1, 1, 2, 2));
    }
}
