/*
 * Checks that FuseCellState stores a tick count taken from seconds in a cell's data so the cell
 * reads as lit, keeps the low byte, and clears back to it.
 */
using LanriZo.Engine;
using Xunit;

namespace Tests.Engine;

public class FuseCellStateTests
{
    [Fact]
    public void TicksRoundTripThroughTheKegDataAndKeepTheLowBits()
    {
        int data = FuseCellState.WithTicks(0x2A, FuseCellState.TicksFromSeconds(2.1f));

        Assert.True(FuseCellState.IsLit(data));
        Assert.Equal(0x2A, data & 0xFF);
        Assert.Equal(0x2A, FuseCellState.Clear(data));
        Assert.False(FuseCellState.IsLit(FuseCellState.Clear(data)));
    }
}
