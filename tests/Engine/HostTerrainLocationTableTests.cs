/*
 * Checks that Apply reports true only when a player's chunk changes and that later changes count
 * as moves, and that Remove empties the table.
 */
using Engine;
using LanriZo.Engine;
using LanriZo.Players;
using LanriZo.Terrain;
using Xunit;

namespace Tests.Engine;

public class HostTerrainLocationTableTests
{
    [Fact]
    public void ApplyReportsChangesAndCountsMoves()
    {
        var table = new HostTerrainLocationTable();
        var key = new PlayerKey(3, 0);

        Assert.True(table.Apply(key, 1, new Vector2(5f, 5f), 4, 64f));
        // (10,10) gives no change after (5,5), but (20,5) yields chunk (1,0) and one counted move.
        Assert.False(table.Apply(key, 1, new Vector2(10f, 10f), 4, 64f));
        Assert.True(table.Apply(key, 1, new Vector2(20f, 5f), 4, 64f));
        Assert.Equal(1, table.Moves);
        Assert.True(table.TryGet(key, out HostTerrainLocation location));
        Assert.Equal(new ChunkKey(1, 0), location.Chunk);

        table.Remove(key);
        Assert.Equal(0, table.Count);
    }
}
