using System.Collections.Generic;
using System.Threading;
using LanriZo.Protocol;

namespace LanriZo.Net;

/// <summary>每通道统计：按 message type 的计数槽。</summary>
public sealed partial class ChannelStats
{
    /// <summary>
    /// The slot of a type id, created on first use; null for ids outside 0..1999. Two threads
    /// racing on a new slot keep the first one stored.
    /// </summary>
    private TypeCounters GetTypeCounters(MessageType type)
    {
        int id = (int)type;
        if (id < 0 || id >= m_byType.Length) return null;
        TypeCounters c = Volatile.Read(ref m_byType[id]);
        if (c != null) return c;
        TypeCounters created = new TypeCounters();
        return Interlocked.CompareExchange(ref m_byType[id], created, null) ?? created;
    }

    /// <summary>Types that carried any traffic, in ascending id order, at most <paramref name="max"/> rows.</summary>
    public IEnumerable<MessageTypeTrafficSnapshot> SnapshotByMessageType(int max)
    {
        List<MessageTypeTrafficSnapshot> rows = new List<MessageTypeTrafficSnapshot>();
        for (int id = 0; id < m_byType.Length && rows.Count < max; id++)
        {
            TypeCounters c = Volatile.Read(ref m_byType[id]);
            if (c == null) continue;
            rows.Add(new MessageTypeTrafficSnapshot((ushort)id,
                Interlocked.Read(ref c.FramesSent), Interlocked.Read(ref c.BytesSent),
                Interlocked.Read(ref c.FramesReceived), Interlocked.Read(ref c.BytesReceived)));
        }
        return rows;
    }
}
