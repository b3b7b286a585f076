/*
 * Checks ManualCloseGate.CloseAsync with profit lookups that know only host ticket 1 and hedge
 * ticket 2, recording whether the close ran.
 */
namespace RecoveredHed.Core.Tests;

public class ManualCloseTests
{
    static async Task<bool> Closes(CloseSlot slot, double? host, double? hedge, bool profitOnly)
    {
        var closed = false;
        await ManualCloseGate.CloseAsync(slot, t => t == 1 ? host : null, t => t == 2 ? hedge : null, profitOnly,
            _ => { closed = true; return Task.CompletedTask; });
        return closed;
    }

    static readonly CloseSlot Slot = new(true, 1, 2);

    [Fact]
    public async Task ClosesUnlessDisabledOrAProfitIsUnknown()
    {
        Assert.True(await Closes(Slot, 5, -7, profitOnly: false));
        Assert.False(await Closes(Slot with { Enabled = false }, 5, 1, false));
        // An unknown profit on either side blocks the close.
        Assert.False(await Closes(Slot, null, 1, false));
        Assert.False(await Closes(Slot, 1, null, false));
    }

    [Fact]
    public async Task ProfitOnlyNeedsAPositiveCombinedProfit()
    {
        // Profit-only needs a combined profit above zero: 5 and −5 sum to 0 and stay open, while 5
        // and −4 close.
        Assert.False(await Closes(Slot, 5, -5, profitOnly: true));
        Assert.True(await Closes(Slot, 5, -4, profitOnly: true));
    }
}
