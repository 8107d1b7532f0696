/*
 * Turns live-map requests and snapshots into byte payloads with PayloadWriter and reads them back
 * with PayloadReader. A request holds a radius, an all flag and an optional center chunk.
 * EncodeBatches splits one snapshot into numbered batches. Each batch repeats the header, centers,
 * clients, animals and players, and carries its own slice of chunks and client chunks.
 * TryDecodeBatch reads one batch back, checks the version and every count, and accepts it only if
 * the whole payload is consumed. The field order in EncodeBatch and TryDecodeBatch must match
 * exactly, so any layout change touches both.
 */
using System;
using System.Collections.Generic;
using LanriZo.Net;

namespace LanriZo.Terrain {
  public static class LiveMapCodec {
    public const string HostKey = "host";
    public const int MaxRadius = 3;
    public const int MaxChunksPerBatch = 16;
    public const int MaxClientChunksPerBatch = 256;
    public const int MaxClientChunksTotal = 65536;
    public const int MaxAnimals = 512;
    public const int MaxPlayers = 512;
    /// <summary>
    /// Center and client counts are written as a single byte, so only the first 255 entries of
    /// those lists are encoded.
    /// </summary>
    public const int MaxListCount = 255;
    /// <summary>
    /// Written as the first byte of every batch. TryDecodeBatch rejects any other value, so this
    /// must change whenever the batch layout changes.
    /// </summary>
    public const int Version = 10;

    public static byte[] EncodeRequest(int radius, bool all, bool hasCenter, int centerChunkX, int centerChunkZ) {
      var w = new PayloadWriter();
      // The radius is clamped before the byte cast, so 7 is sent as 3 and -1 as 0 instead of
      // wrapping.
      w.Byte((byte)ClampRadius(radius));
      w.Byte((byte)(all ? 1 : 0));
      w.Byte((byte)(hasCenter ? 1 : 0));
      w.Int32(centerChunkX);
      w.Int32(centerChunkZ);
      return w.ToArray();
    }

    public static void DecodeRequest(byte[] payload, out int radius, out bool all, out bool hasCenter, out int centerChunkX, out int centerChunkZ) {
      // These defaults stand when the payload is missing. A payload holding only the radius byte
      // keeps all false and no center. The center fields are read only when at least nine more
      // bytes remain.
      radius = 2;
      all = false;
      hasCenter = false;
      centerChunkX = 0;
      centerChunkZ = 0;
      if (payload is null || payload.Length == 0)
        return;
      var r = new PayloadReader(payload);
      // A radius byte above 3 is clamped to 3 on the receiving side as well.
      radius = ClampRadius(r.Byte());
      if (r.Remaining >= 1)
        all = r.Byte() != 0;
      if (r.Remaining >= 9) {
        hasCenter = r.Byte() != 0;
        centerChunkX = r.Int32();
        centerChunkZ = r.Int32();
      }
    }

    public static int ClampRadius(int radius) {
      return Math.Max(0, Math.Min(MaxRadius, radius));
    }

    public static List<byte[]> EncodeBatches(LiveMapSnapshot snapshot, int snapshotId) {
      if (snapshot is null)
        throw new ArgumentNullException("snapshot");
      var chunks = snapshot.Chunks;
      var clientChunks = snapshot.ClientChunks;
      // An oversized client-chunk list throws instead of being cut, like the animal and player
      // checks below.
      if (clientChunks.Count > MaxClientChunksTotal)
        throw new ArgumentException(
          "玩家端已加载区块条目 " + clientChunks.Count + " 条超过上限 " + MaxClientChunksTotal + "（不截断：请减少在线玩家端或缩小窗口）"
        );
      // 条目超过线格式上限即为构建 bug，故 throw 而不静默裁剪。
      if (snapshot.Animals.Count > MaxAnimals)
        throw new ArgumentException("实时地图动物条目 " + (snapshot.Animals.Count) + " 条超过上限 " + MaxAnimals + "（应先经 LiveMapAnimalFeed.Fill 截断并计数，不在这里静默裁剪）");
      if (snapshot.Players.Count > MaxPlayers)
        throw new ArgumentException("实时地图角色槽位 " + (snapshot.Players.Count) + " 条超过上限 " + MaxPlayers + "（不截断：请确认在线玩家端数与槽位数）");
      // The chunk batch count is at least 1, so an empty snapshot still yields one batch carrying
      // the header, animals and players. For example, 40 chunks need 3 chunk batches (16, 16, 8)
      // and 300 client chunks need 2 (256, 44), so batchCount is 3.
      int chunkBatchCount = Math.Max(1, (chunks.Count + MaxChunksPerBatch - 1) / MaxChunksPerBatch);
      int clientChunkBatchCount = (clientChunks.Count + MaxClientChunksPerBatch - 1) / MaxClientChunksPerBatch;
      int batchCount = Math.Max(chunkBatchCount, Math.Max(1, clientChunkBatchCount));
      var result = new List<byte[]>(batchCount);
      for (int b = 0; b < batchCount; b++) {
        int from = b * MaxChunksPerBatch;
        int count = Math.Min(MaxChunksPerBatch, chunks.Count - from);
        // Once one list is used up, later batches get a negative remainder, clamped here to 0. In
        // the example above, batch 2 holds 8 chunks and 0 client chunks.
        if (count < 0)
          count = 0;
        int clientFrom = b * MaxClientChunksPerBatch;
        int clientCount = Math.Min(MaxClientChunksPerBatch, clientChunks.Count - clientFrom);
        if (clientCount < 0)
          clientCount = 0;

        result.Add(EncodeBatch(snapshot, snapshotId, b, batchCount, chunks, from, count, clientChunks, clientFrom, clientCount));
      }
      return result;
    }

    private static byte[] EncodeBatch(LiveMapSnapshot snapshot, int snapshotId, int batchIndex, int batchCount, List<LiveMapChunk> chunks, int from, int count, List<LiveMapClientChunk> clientChunks, int clientFrom, int clientCount) {
      var w = new PayloadWriter();
      // The full header goes into every batch, so each batch can be decoded on its own.
      w.Byte(Version);
      w.Int32(snapshotId);
      w.Int32(batchIndex);
      w.Int32(batchCount);
      w.Byte((byte)(snapshot.HasViewerCell ? 1 : 0));
      w.Int32(snapshot.CellX);
      w.Int32(snapshot.CellY);
      w.Int32(snapshot.CellZ);
      // In the All view the radius is written as 0, whatever ChunkRadius holds.
      w.Byte((byte)(snapshot.View == LiveMapView.All ? 0 : ClampRadius(snapshot.ChunkRadius)));
      w.Byte((byte)snapshot.View);
      w.Int32(snapshot.WatchedClientId);
      w.Text(snapshot.WatchedClientName ?? string.Empty);
      w.Text(snapshot.WatchedStableKey ?? string.Empty);

      // The count byte and the loop bound use the same cap, so the written count always matches
      // the entries that follow.
      w.Byte((byte)Math.Min(snapshot.Centers.Count, MaxListCount));
      for (int i = 0; i < snapshot.Centers.Count && i < MaxListCount; i++) {
        LiveMapCenter center = snapshot.Centers[i];
        w.Int32(center.ClientId);
        w.Byte((byte)(center.IsHost ? 1 : 0));
        w.Int32(center.ChunkX);
        w.Int32(center.ChunkZ);
        w.Text(center.Name);
        w.Byte((byte)(center.HasCell ? 1 : 0));
        w.Int32(center.CellX);
        w.Int32(center.CellY);
        w.Int32(center.CellZ);
        w.Text(center.CellReason ?? string.Empty);
        w.Text(center.StableKey ?? string.Empty);
      }

      w.Byte((byte)Math.Min(snapshot.Clients.Count, MaxListCount));
      for (int i = 0; i < snapshot.Clients.Count && i < MaxListCount; i++) {
        LiveMapClient client = snapshot.Clients[i];
        w.Int32(client.ClientId);
        w.Text(client.Name ?? string.Empty);
        w.Int32(client.ReportedChunkCount);
        w.Text(client.StableKey ?? string.Empty);
        w.Int32(client.CurrentLoadedChunkCount);
      }

      // The per-batch chunk count is at most 16 here but is written as Int32. The decoder accepts
      // values up to 4096.
      w.Int32(count);
      for (int i = 0; i < count; i++) {
        LiveMapChunk chunk = chunks[from + i];
        w.Int32(chunk.X);
        w.Int32(chunk.Z);
        w.Byte(chunk.State);
        // Every chunk writes exactly MaxClientChunksPerBatch Contents values and the same number
        // of Top values. Both arrays therefore need at least that many elements, and the decoder
        // reads the same fixed counts.
        for (int j = 0; j < MaxClientChunksPerBatch; j++)
          w.UInt16(chunk.Contents[j]);
        for (int j = 0; j < MaxClientChunksPerBatch; j++)
          w.Byte(chunk.Top[j]);
        w.Int32(chunk.PendingClients);
      }

      w.Int32(clientCount);
      for (int i = 0; i < clientCount; i++) {
        LiveMapClientChunk chunk = clientChunks[clientFrom + i];
        w.Int32(chunk.ClientId);
        w.Int32(chunk.X);
        w.Int32(chunk.Z);
        w.Text(chunk.StableKey ?? string.Empty);
        w.Byte(chunk.State);
      }

      // Animals and players are not split across batches. Every batch carries the whole list.
      w.Int32(snapshot.Animals.Count);
      for (int i = 0; i < snapshot.Animals.Count; i++) {
        LiveMapAnimal animal = snapshot.Animals[i];
        w.Single(animal.X);
        w.Single(animal.Y);
        w.Single(animal.Z);
      }

      w.Int32(snapshot.Players.Count);
      for (int i = 0; i < snapshot.Players.Count; i++) {
        LiveMapPlayer player = snapshot.Players[i];
        w.Int32(player.ClientId);
        w.Int32(player.Slot);
        w.Text(player.Key ?? string.Empty);
        w.Text(player.StableKey ?? string.Empty);
        w.Text(player.Name ?? string.Empty);
        w.Byte((byte)(player.IsHost ? 1 : 0));
        w.Byte((byte)(player.HasCell ? 1 : 0));
        w.Int32(player.CellX);
        w.Int32(player.CellY);
        w.Int32(player.CellZ);
        w.Text(player.CellReason ?? string.Empty);
        w.Int32(player.ChunkX);
        w.Int32(player.ChunkZ);
      }
      return w.ToArray();
    }

    public static bool TryDecodeBatch(byte[] payload, out LiveMapBatch batch) {
      batch = null;
      // Payloads shorter than 24 bytes are rejected before any field is read.
      if (payload is null || payload.Length < 24)
        return false;
      try {
        var r = new PayloadReader(payload);
        int version = r.Byte();
        if (version != Version)
          return false;
        var result = new LiveMapBatch();
        result.SnapshotId = r.Int32();
        result.BatchIndex = r.Int32();
        result.BatchCount = r.Int32();
        var header = new LiveMapSnapshot();
        header.HasViewerCell = r.Byte() != 0;
        header.CellX = r.Int32();
        header.CellY = r.Int32();
        header.CellZ = r.Int32();
        // ChunkRadius and View are taken as read, with no clamp and no enum range check.
        header.ChunkRadius = r.Byte();
        header.View = (LiveMapView)r.Byte();
        header.WatchedClientId = r.Int32();
        header.WatchedClientName = r.Text();
        header.WatchedStableKey = r.Text();

        int centerCount = r.Byte();
        for (int i = 0; i < centerCount; i++) {
          header.Centers.Add(new LiveMapCenter {
            ClientId = r.Int32(),
            IsHost = r.Byte() != 0,
            ChunkX = r.Int32(),
            ChunkZ = r.Int32(),
            Name = r.Text(),
            HasCell = r.Byte() != 0,
            CellX = r.Int32(),
            CellY = r.Int32(),
            CellZ = r.Int32(),
            CellReason = r.Text(),
            StableKey = r.Text()
          });
        }

        int clientCount = r.Byte();
        for (int i = 0; i < clientCount; i++) {
          header.Clients.Add(new LiveMapClient {
            ClientId = r.Int32(),
            Name = r.Text(),
            ReportedChunkCount = r.Int32(),
            StableKey = r.Text(),
            CurrentLoadedChunkCount = r.Int32()
          });
        }

        int chunkCount = r.Int32();
        // This bound is wider than the 16 chunks per batch that EncodeBatches produces.
        if (chunkCount < 0 || chunkCount > 4096)
          return false;
        for (int i = 0; i < chunkCount; i++) {
          var chunk = new LiveMapChunk();
          chunk.X = r.Int32();
          chunk.Z = r.Int32();
          chunk.State = r.Byte();
          for (int j = 0; j < MaxClientChunksPerBatch; j++)
            chunk.Contents[j] = r.UInt16();
          for (int j = 0; j < MaxClientChunksPerBatch; j++)
            chunk.Top[j] = r.Byte();
          chunk.PendingClients = r.Int32();
          result.Chunks.Add(chunk);
        }

        int clientChunkCount = r.Int32();
        // The bound matches the encoder's slice size, so a batch with more than 256 client chunks
        // is refused.
        if (clientChunkCount < 0 || clientChunkCount > MaxClientChunksPerBatch)
          return false;
        for (int i = 0; i < clientChunkCount; i++) {
          result.ClientChunks.Add(new LiveMapClientChunk {
            ClientId = r.Int32(),
            X = r.Int32(),
            Z = r.Int32(),
            StableKey = r.Text(),
            State = r.Byte()
          });
        }

        int animalCount = r.Int32();
        if (animalCount < 0 || animalCount > MaxAnimals)
          return false;
        for (int i = 0; i < animalCount; i++) {
          // Only the position goes over the wire. Decoded animals keep the default Key, so their
          // order from LiveMapAnimalFeed is the only trace of it.
          header.Animals.Add(new LiveMapAnimal {
            X = r.Single(),
            Y = r.Single(),
            Z = r.Single()
          });
        }

        int playerCount = r.Int32();
        if (playerCount < 0 || playerCount > MaxPlayers)
          return false;
        for (int i = 0; i < playerCount; i++) {
          LiveMapPlayer player = new LiveMapPlayer {
            ClientId = r.Int32(),
            Slot = r.Int32(),
            Key = r.Text(),
            StableKey = r.Text(),
            Name = r.Text(),
            IsHost = r.Byte() != 0,
            HasCell = r.Byte() != 0,
            CellX = r.Int32(),
            CellY = r.Int32(),
            CellZ = r.Int32(),
            CellReason = r.Text(),
            ChunkX = r.Int32(),
            ChunkZ = r.Int32()
          };
          // A player slot outside 0 to 3 rejects the whole batch, not just that entry.
          if (player.Slot < 0 || player.Slot > 3)
            return false;
          header.Players.Add(player);
        }
        // Leftover bytes mean the layouts of the two sides differ, so the batch is refused rather
        // than partly trusted.
        if (!r.AtEnd)
          return false;
        // Animals and players belong to the header, while chunks and client chunks sit on the
        // batch itself. The header is attached only after every check has passed.
        result.Header = header;
        batch = result;
        return true;
      } catch (Exception) {
        // Any exception raised while reading, such as running past the end of a short payload,
        // ends as false with batch null.
        batch = null;
        return false;
      }
    }
  }
}
