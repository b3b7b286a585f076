using System;
using System.Collections.Generic;

namespace HedDesktop;

/// <summary>One side of a live hedge — its account, order, phase and last error.</summary>
internal sealed record LiveLeg(bool Host, string Account, string Symbol, int Direction, long Magic,
    double Requested, LivePhase Phase, BrokerOrderRow? Order = null, string Error = "");

/// <summary>A live pair with both legs and its entry and exit decisions.</summary>
internal sealed record LivePairRecord(string Id, string Symbol, int Direction, DateTime Created,
    SpreadConfiguration Scale, bool AutoExit, bool PointMode, double Volume, LiveLeg Host, LiveLeg Hedge,
    double Difference = 0, bool Initialized = false, double? EntryPoint = null, double? ExitPoint = null,
    string? CloseNote = null, int HostUnit = 0, int HedgeUnit = 0);

/// <summary>The full live book as one versioned record.</summary>
internal sealed record LiveJournal(int Version, List<LivePairRecord> Pairs);
