using LanriZo.Terrain;
using Xunit;

namespace Tests.Terrain;

public class LiveMapCodecTests
{
    [Fact]
    public void AViewersRequestAndTheHostsBatchesCarryTheWindowPlayersAndTiles()
    {
        LiveMapCodec.DecodeRequest(LiveMapCodec.EncodeRequest(9, false, true, 1, -2), out int radius, out bool all, out bool hasCenter, out int x, out int z);
        Assert.Equal((LiveMapCodec.MaxRadius, false, true, 1, -2), (radius, all, hasCenter, x, z));

        var snapshot = new LiveMapSnapshot { ChunkRadius = 2 };
        snapshot.Players.Add(new LiveMapPlayer { ClientId = 1, Name = "bob", HasCell = true, CellX = 22, CellY = 67, CellZ = -3, ChunkX = 1, ChunkZ = -1 });
        snapshot.Animals.Add(new LiveMapAnimal { X = 5.5f, Y = 66f, Z = 7.25f });
        for (int i = 0; i < LiveMapCodec.MaxChunksPerBatch + 1; i++)
        {
            var chunk = new LiveMapChunk { X = i, Z = -1, State = 2 };
            chunk.Contents[17] = 91;
            chunk.Top[17] = 66;
            snapshot.Chunks.Add(chunk);
        }

        List<byte[]> batches = LiveMapCodec.EncodeBatches(snapshot, 7);

        Assert.Equal(2, batches.Count);
        Assert.True(LiveMapCodec.TryDecodeBatch(batches[1], out LiveMapBatch batch));
        Assert.Equal((7, 1, 2), (batch.SnapshotId, batch.BatchIndex, batch.BatchCount));
        LiveMapPlayer player = Assert.Single(batch.Header.Players);
        Assert.Equal(("bob", 22, 67, -3), (player.Name, player.CellX, player.CellY, player.CellZ));
        Assert.Equal(7.25f, Assert.Single(batch.Header.Animals).Z);
        LiveMapChunk tile = Assert.Single(batch.Chunks);
        Assert.Equal((LiveMapCodec.MaxChunksPerBatch, (ushort)91, (byte)66), (tile.X, tile.Contents[17], tile.Top[17]));
    }
}
