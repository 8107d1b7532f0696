/*
 * Serializes and parses fixed-width message payloads, and keeps per-channel traffic counters.
 * PayloadWriter appends fields to a growing byte list in call order through chained methods.
 * PayloadReader consumes a byte array with a forward-only cursor, so fields must be read back in
 * exactly the order and types they were written. Strings and byte blocks carry an int32 length
 * prefix that the reader checks before copying. ChannelStats updates its counters with Interlocked
 * operations so several threads can record traffic at once, and the two structs carry per-type
 * snapshots and received frames.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using LanriZo.Protocol;

namespace LanriZo.Net;

/// <summary>payload 内所有数值均小端、固定宽度。</summary>
public sealed class PayloadWriter
{
    /// <summary>
    /// The initial capacity of 256 only presizes the list, which grows as fields are appended.
    /// </summary>
    private readonly List<byte> m_bytes = new(256);

    public int Length => m_bytes.Count;

    /// <summary>
    /// Returns a copy, so the writer can be cleared and reused without changing arrays already
    /// handed out.
    /// </summary>
    public byte[] ToArray() => m_bytes.ToArray();

    public void Clear() => m_bytes.Clear();

    public PayloadWriter Byte(byte v)
    {
        m_bytes.Add(v);
        return this;
    }

    public PayloadWriter UInt16(ushort v)
    {
        // Low byte first: 0x1234 is appended as 0x34 then 0x12.
        m_bytes.Add((byte)v);
        m_bytes.Add((byte)(v >> 8));
        return this;
    }

    public PayloadWriter Int32(int v)
    {
        byte[] buffer = new byte[4];
        // Encoding goes through TerrainFrame so it matches PayloadReader.Int32, which decodes with
        // TerrainFrame.ReadInt32.
        TerrainFrame.WriteInt32(buffer, 0, v);
        m_bytes.AddRange(buffer);
        return this;
    }

    public PayloadWriter Boolean(bool v) => Byte((byte)(v ? 1 : 0));

    /// <summary>
    /// Writes the raw IEEE-754 bit pattern, so the value round-trips exactly through
    /// PayloadReader.Single.
    /// </summary>
    public PayloadWriter Single(float v) => Int32(BitConverter.SingleToInt32Bits(v));

    /// <summary>
    /// Reinterprets the bits: 0xFFFFFFFF is written as int -1, and PayloadReader.UInt32 casts it
    /// back.
    /// </summary>
    public PayloadWriter UInt32(uint v) => Int32((int)v);

    public PayloadWriter Int64(long v)
    {
        byte[] buffer = new byte[8];
        TerrainFrame.WriteInt64(buffer, 0, v);
        m_bytes.AddRange(buffer);
        return this;
    }

    /// <summary>UTF-8 长度前缀字符串。</summary>
    public PayloadWriter Text(string? s)
    {
        // Null is encoded as an empty string with length 0, so the reader returns "" rather than
        // null. The prefix counts UTF-8 bytes, not chars, so "é" gives 2.
        byte[] utf8 = Encoding.UTF8.GetBytes(s ?? string.Empty);
        Int32(utf8.Length);
        m_bytes.AddRange(utf8);
        return this;
    }

    /// <summary>写 <c>int32 length + raw bytes</c>。</summary>
    public PayloadWriter Bytes(byte[] data, int offset, int count)
    {
        // The prefix is count, not data.Length, and only data[offset] through data[offset + count
        // - 1] are copied.
        Int32(count);
        for (int i = 0; i < count; i++) m_bytes.Add(data[offset + i]);
        return this;
    }
}

/// <summary>payload 读取器；长度越界抛 <see cref="InvalidOperationException"/>。</summary>
public sealed class PayloadReader
{
    private readonly byte[] m_bytes;
    private int m_position;

    /// <summary>
    /// A null array is treated as empty, so AtEnd is true at once.
    /// </summary>
    public PayloadReader(byte[] bytes) => m_bytes = bytes ?? Array.Empty<byte>();

    public int Position => m_position;
    public int Remaining => m_bytes.Length - m_position;
    public bool AtEnd => m_position >= m_bytes.Length;

    /// <summary>
    /// Byte, UInt16 and Boolean index the array directly, so reading past the end throws
    /// IndexOutOfRangeException from the array access, not the InvalidOperationException used by
    /// the length-prefixed readers.
    /// </summary>
    public byte Byte() => m_bytes[m_position++];

    public ushort UInt16()
    {
        int v = m_bytes[m_position] | (m_bytes[m_position + 1] << 8);
        m_position += 2;
        return (ushort)v;
    }

    public int Int32()
    {
        int v = TerrainFrame.ReadInt32(m_bytes, m_position);
        m_position += 4;
        return v;
    }

    /// <summary>
    /// Any nonzero byte reads as true, while the writer emits only 0 or 1.
    /// </summary>
    public bool Boolean() => m_bytes[m_position++] != 0;

    public float Single() => BitConverter.Int32BitsToSingle(Int32());

    public uint UInt32() => (uint)Int32();

    public long Int64()
    {
        long v = TerrainFrame.ReadInt64(m_bytes, m_position);
        m_position += 8;
        return v;
    }

    public string Text()
    {
        int length = Int32();
        // Comparing against the bytes remaining, rather than adding length to the position,
        // rejects negative or oversized prefixes before any copy. The cursor has already moved
        // past the prefix when this throws.
        if (length < 0 || length > m_bytes.Length - m_position) throw new InvalidOperationException("payload 截断");
        string value = Encoding.UTF8.GetString(m_bytes, m_position, length);
        m_position += length;
        return value;
    }

    public byte[] RawBytes(int length)
    {
        // Unlike Bytes, the length comes from the caller and no prefix is consumed.
        if (length < 0 || m_position + length > m_bytes.Length) throw new InvalidOperationException("payload 截断");
        byte[] value = new byte[length];
        Buffer.BlockCopy(m_bytes, m_position, value, 0, length);
        m_position += length;
        return value;
    }

    public byte[] Bytes()
    {
        int length = Int32();
        if (length < 0 || length > m_bytes.Length - m_position) throw new InvalidOperationException("payload 截断");
        byte[] value = new byte[length];
        Buffer.BlockCopy(m_bytes, m_position, value, 0, length);
        m_position += length;
        return value;
    }
}

/// <summary>每通道统计与诊断。</summary>
public sealed partial class ChannelStats
{
    /// <summary>
    /// All 2000 slots start null. Per-type updates below are skipped whenever GetTypeCounters
    /// yields null, but the channel totals are still counted.
    /// </summary>
    private readonly TypeCounters[] m_byType = new TypeCounters[2000];

    /// <summary>
    /// These are public fields rather than properties so Interlocked can take them by ref.
    /// </summary>
    public long FramesSent;
    public long FramesReceived;
    public long BytesSent;
    public long BytesReceived;
    public long BackpressureEvents;
    public long ProtocolViolations;
    public long SendQueueHigh;
    public long Dropped;

    public void RecordSent(MessageType type, int bytes)
    {
        Interlocked.Increment(ref FramesSent);
        Interlocked.Add(ref BytesSent, bytes);
        TypeCounters c = GetTypeCounters(type);
        if (c == null) return;
        Interlocked.Increment(ref c.FramesSent);
        Interlocked.Add(ref c.BytesSent, bytes);
    }

    public void RecordReceived(MessageType type, int bytes)
    {
        Interlocked.Increment(ref FramesReceived);
        Interlocked.Add(ref BytesReceived, bytes);
        TypeCounters c = GetTypeCounters(type);
        if (c == null) return;
        Interlocked.Increment(ref c.FramesReceived);
        Interlocked.Add(ref c.BytesReceived, bytes);
    }

    public void RecordBackpressure() => Interlocked.Increment(ref BackpressureEvents);

    public void RecordProtocolViolation() => Interlocked.Increment(ref ProtocolViolations);

    public void ObserveSendQueue(long count)
    {
        long observed = Interlocked.Read(ref SendQueueHigh);
        // Lock-free maximum: with SendQueueHigh at 5 and count 8, the exchange stores 8 if the
        // field is still 5. If another thread stored 10 in the meantime, previous is 10, observed
        // becomes 10, and the loop ends because 8 is not greater.
        while (count > observed)
        {
            long previous = Interlocked.CompareExchange(ref SendQueueHigh, count, observed);
            if (previous == observed) return;
            observed = previous;
        }
    }

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read even on platforms where long accesses are not
    /// atomic.
    /// </summary>
    public long ReadFramesSent() => Interlocked.Read(ref FramesSent);
    public long ReadFramesReceived() => Interlocked.Read(ref FramesReceived);
    public long ReadBytesSent() => Interlocked.Read(ref BytesSent);
    public long ReadBytesReceived() => Interlocked.Read(ref BytesReceived);
    public long ReadBackpressureEvents() => Interlocked.Read(ref BackpressureEvents);
    public long ReadProtocolViolations() => Interlocked.Read(ref ProtocolViolations);
    public long ReadSendQueueHigh() => Interlocked.Read(ref SendQueueHigh);

    public override string ToString() =>
        $"sent={ReadFramesSent()} recv={ReadFramesReceived()} bytes={ReadBytesSent()}/{ReadBytesReceived()} "
        + $"backpressure={ReadBackpressureEvents()} violations={ReadProtocolViolations()} dropped={Dropped}";

    private sealed class TypeCounters
    {
        public long FramesSent;
        public long BytesSent;
        public long FramesReceived;
        public long BytesReceived;
    }
}

/// <summary>按 message type 聚合的流量快照。</summary>
public readonly struct MessageTypeTrafficSnapshot
{
    public MessageTypeTrafficSnapshot(
        ushort typeId,
        long framesSent,
        long bytesSent,
        long framesReceived,
        long bytesReceived)
    {
        TypeId = typeId;
        FramesSent = framesSent;
        BytesSent = bytesSent;
        FramesReceived = framesReceived;
        BytesReceived = bytesReceived;
    }

    public ushort TypeId { get; }
    public long FramesSent { get; }
    public long BytesSent { get; }
    public long FramesReceived { get; }
    public long BytesReceived { get; }
}

/// <summary>一个已收到的帧。</summary>
public readonly struct ReceivedFrame
{
    /// <summary>
    /// Payload is stored by reference, so later changes to the passed array show through the frame.
    /// </summary>
    public ReceivedFrame(int clientId, long sequence, MessageType type, byte[] payload)
    {
        ClientId = clientId;
        Sequence = sequence;
        Type = type;
        Payload = payload;
    }

    public int ClientId { get; }
    public long Sequence { get; }
    public MessageType Type { get; }
    public byte[] Payload { get; }
}
