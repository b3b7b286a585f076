namespace HedDesktop;

/// <summary>The outcome of placing one leg of a pair.</summary>
internal sealed record PendingTrade(string PairId, bool Host, string Symbol, LivePhase Phase,
    long Magic, string Error);
