/*
 * Sends the opening orders for both legs of a pair, either together or one after the other
 * depending on the mode.
 */
namespace RecoveredHed.Core;

public static class PairSendScheduler
{
    public static async Task<(T? Host, T? Hedge)> SendAsync<T>(int mode, int direction, Func<int, Task<T?>> sendHost, Func<int, Task<T?>> sendHedge) where T : class
    {
        // Direction 0 sends the host on side 1 and the hedge on side 0; any other direction swaps
        // them, so the two legs always take opposite sides.
        var hostSide = direction == 0 ? 1 : 0;
        var hedgeSide = 1 - hostSide;
        switch (mode)
        {
            case 0:
            {
                var pair = await Task.WhenAll(sendHost(hostSide), sendHedge(hedgeSide)).ConfigureAwait(false);
                return (pair[0], pair[1]);
            }
            case 1:
            {
                var host = await sendHost(hostSide).ConfigureAwait(false);
                // In the sequential modes, a failed first leg stops the second send and returns no
                // legs at all.
                if (host is null) return (null, null);
                var hedge = await sendHedge(hedgeSide).ConfigureAwait(false);
                return (host, hedge);
            }
            case 2:
            {
                var hedge = await sendHedge(hedgeSide).ConfigureAwait(false);
                if (hedge is null) return (null, null);
                var host = await sendHost(hostSide).ConfigureAwait(false);
                return (host, hedge);
            }
            default:
                return (null, null);
        }
    }
}
