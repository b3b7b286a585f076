/*
 * Carries slippage gate results and counts consecutive rejections per leg to end a run.
 */
namespace RecoveredHed.Core;

public readonly record struct SlippageDecision(
    bool Allowed,
    DateTime? PauseUntil);

public readonly record struct SlippageRunState(
    bool IsRunning,
    int HostFailures,
    int HedgeFailures)
{
    public SlippageRunState Start()
        => IsRunning ? this : new(true, 0, 0);

    public SlippageRunState Record(bool host, bool allowed)
    {
        // An allowed check resets that leg to 0, and otherwise adds one. A third straight failure
        // (count 3) clears IsRunning until Start resets both counts.
        var count = allowed ? 0 : (host ? HostFailures : HedgeFailures) + 1;
        return host
            ? this with { HostFailures = count, IsRunning = IsRunning && count < 3 }
            : this with { HedgeFailures = count, IsRunning = IsRunning && count < 3 };
    }
}
