/*
 * Declares enums only, naming pair outcomes, close reasons, pair-close results, event sides and
 * order platforms, with no logic here.
 */
namespace RecoveredHed.Core;

public enum PairOutcome { MissingBoth, HostOnly, HedgeOnly, BothReported }
public enum AutomaticCloseReason { None, Profit, Loss }
public enum PairCloseOutcome
{
    Deferred,
    NoReports,
    BothReported,
    RecoveredHost,
    RecoveredHedge,
    QueuedHost,
    QueuedHedge
}
public enum OrderEventSide { Host, Hedge }
public enum OrderPlatform { Mt4, Mt5, Unknown }
