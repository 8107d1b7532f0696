/*
 * Plain data holders for a live map. LiveMapSnapshot holds a header (the viewer cell, chunk
 * radius, view and watched client) plus lists of centers, clients, chunks, per-client chunk
 * records, animals and players. LiveMapBatch holds one decoded batch: its snapshot id, its index
 * and count, a header, and its own chunk lists. Every list and array is readonly and created with
 * its object, so it starts empty (never null) and is filled in place rather than replaced.
 * LiveMapChunk is the only type with behaviour.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Terrain {
  /// <summary>实时地图快照：表头 + 中心/玩家端/区块/玩家端区块/动物/角色槽位清单（线格式见 LiveMapCodec）。</summary>
  public sealed class LiveMapSnapshot {
    public bool HasViewerCell;
    public int CellX;
    public int CellY;
    public int CellZ;
    public int ChunkRadius;
    public LiveMapView View;
    public int WatchedClientId;
    public string WatchedClientName;
    public string WatchedStableKey;
    /// <summary>
    /// Readonly only fixes the reference. Callers add to these lists and never assign new ones.
    /// </summary>
    public readonly List<LiveMapCenter> Centers = new List<LiveMapCenter>();
    public readonly List<LiveMapClient> Clients = new List<LiveMapClient>();
    public readonly List<LiveMapChunk> Chunks = new List<LiveMapChunk>();
    public readonly List<LiveMapClientChunk> ClientChunks = new List<LiveMapClientChunk>();
    public readonly List<LiveMapAnimal> Animals = new List<LiveMapAnimal>();
    public readonly List<LiveMapPlayer> Players = new List<LiveMapPlayer>();
  }

  /// <summary>解出的一批：表头每批重复，区块与玩家端区块是本批的切片。</summary>
  public sealed class LiveMapBatch {
    public int SnapshotId;
    public int BatchIndex;
    public int BatchCount;
    /// <summary>
    /// The header is a separate snapshot object. This batch's Chunks and ClientChunks are its own
    /// lists, apart from Header.Chunks and Header.ClientChunks.
    /// </summary>
    public LiveMapSnapshot Header;
    public readonly List<LiveMapChunk> Chunks = new List<LiveMapChunk>();
    public readonly List<LiveMapClientChunk> ClientChunks = new List<LiveMapClientChunk>();
  }

  public sealed class LiveMapCenter {
    public int ClientId;
    public bool IsHost;
    public int ChunkX;
    public int ChunkZ;
    public string Name;
    public bool HasCell;
    public int CellX;
    public int CellY;
    public int CellZ;
    public string CellReason;
    public string StableKey;
  }

  public sealed class LiveMapClient {
    public int ClientId;
    public string Name;
    public int ReportedChunkCount;
    public string StableKey;
    public int CurrentLoadedChunkCount;
  }

  /// <summary>一个区块的顶面：16×16 列，下标 x + 16·z。</summary>
  public sealed class LiveMapChunk {
    public int X;
    public int Z;
    public byte State;
    /// <summary>
    /// Both arrays are always 256 long, one slot per column. For example, column x=3, z=2 is at
    /// index 3 + 16·2 = 35 in Contents and in Top.
    /// </summary>
    public readonly ushort[] Contents = new ushort[256];
    public readonly byte[] Top = new byte[256];
    public int PendingClients;

    /// <summary>没有任何一列有方块时为空。</summary>
    public bool IsEmpty() {
      // Only Contents is scanned, all 256 entries. Top is not checked, so a chunk whose Contents
      // are all zero counts as empty whatever Top holds.
      for (int i = 0; i < Contents.Length; i++)
        if (Contents[i] != 0)
          return false;
      return true;
    }
  }

  public sealed class LiveMapClientChunk {
    public int ClientId;
    public int X;
    public int Z;
    public string StableKey;
    public byte State;
  }

  public sealed class LiveMapAnimal {
    public int Key;
    public float X;
    public float Y;
    public float Z;
  }

  public sealed class LiveMapPlayer {
    public int ClientId;
    public int Slot;
    public string Key;
    public string StableKey;
    public string Name;
    public bool IsHost;
    public bool HasCell;
    public int CellX;
    public int CellY;
    public int CellZ;
    public string CellReason;
    public int ChunkX;
    public int ChunkZ;
  }
}
