/*
 * Defines the two kinds of editable block, truth table and memory bank, and converts their edit
 * requests, edit results and state snapshots between readonly DTOs and protobuf messages. The
 * byte-array entry points parse with the protobuf parser inside a catch-all, then pass the message
 * to the matching TryConvert method. That method checks kind, coordinates, block contents and
 * nibble data before building a DTO. The Encode methods perform no checks. The EditableKinds
 * tables fix the block contents value and data length for each kind, and ValidateContent enforces
 * both. Further helpers compare data in full or by its editable prefix, copy a memory bank's
 * stored last byte back into user data, and produce fingerprints and reason codes for logs.
 */
using System;
using Google.Protobuf;
using LanriZo.Protocol;

namespace LanriZo.Net;

/// <summary>
/// Only 1 and 2 are valid kinds. BlockContents, DataBytes and NibbleBytes all return 0 for any
/// other kind. ValidateCell reads an expected contents of 0 as "no contents match required".
/// </summary>
public static class EditableKinds
{
    public const int None = 0;
    public const int TruthTable = 1;
    public const int MemoryBank = 2;

    public static bool IsValid(int kind) => kind == TruthTable || kind == MemoryBank;

    /// <summary>
    /// Invalid kinds still get a readable name, such as "unknown(7)", so log lines never fail on a
    /// bad value.
    /// </summary>
    public static string Name(int kind) => kind switch
    {
        TruthTable => "truth-table",
        MemoryBank => "memory-bank",
        0 => "none",
        _ => "unknown(" + kind + ")",
    };

    /// <summary>各 kind 对应的方块 contents 值。</summary>
    public static int BlockContents(int kind) => kind switch
    {
        TruthTable => 188,
        MemoryBank => 186,
        _ => 0,
    };

    /// <summary>【权威态】整份数据字节数（MemoryBank 多 1 个不可编辑的 LastOutput）。</summary>
    public static int DataBytes(int kind) => kind switch
    {
        TruthTable => 16,
        MemoryBank => 257,
        _ => 0,
    };

    /// <summary>【用户态】可编辑的 nibble 字节数。</summary>
    public static int NibbleBytes(int kind) => kind switch
    {
        TruthTable => 16,
        MemoryBank => 256,
        _ => 0,
    };
}

/// <summary>
/// BaseData and Data are held as passed and may be null; EncodeRequest sends null as empty bytes.
/// Reach has meaning only when HasReach is true.
/// </summary>
public readonly struct EditableEditRequestData
{
    public EditableEditRequestData(long sequence, int x, int y, int z, int contents, int kind,
        int baseRevision, byte[] baseData, byte[] data, bool hasReach = false, float reach = 0f)
    {
        Sequence = sequence; X = x; Y = y; Z = z; Contents = contents; Kind = kind;
        BaseRevision = baseRevision; BaseData = baseData; Data = data;
        HasReach = hasReach; Reach = reach;
    }
    public long Sequence { get; }
    public int X { get; }
    public int Y { get; }
    public int Z { get; }
    public int Contents { get; }
    public int Kind { get; }
    public int BaseRevision { get; }
    public byte[] BaseData { get; }
    public byte[] Data { get; }
    /// <summary>是否带有射线命中距离（可选字段）。</summary>
    public bool HasReach { get; }
    public float Reach { get; }

    /// <summary>
    /// This copies every field and shares the same BaseData and Data arrays.
    /// </summary>
    public EditableEditRequestData WithSequence(long sequence) =>
        new EditableEditRequestData(sequence, X, Y, Z, Contents, Kind, BaseRevision, BaseData, Data, HasReach, Reach);

    public string Describe() =>
        EditableKinds.Name(Kind) + " @" + X + "," + Y + "," + Z + " contents=" + Contents
        + " baseRev=" + BaseRevision + " base=" + EditableCodec.DescribeData(BaseData)
        + " data=" + EditableCodec.DescribeData(Data) + " seq=" + Sequence;
}

/// <summary>
/// A null data array becomes empty, so SameContent and DescribeData never see null from this class.
/// </summary>
public sealed class EditableStateData
{
    public EditableStateData(int x, int y, int z, int contents, int kind, int revision, byte[] data)
    {
        X = x; Y = y; Z = z; Contents = contents; Kind = kind; Revision = revision;
        Data = data ?? Array.Empty<byte>();
    }
    public int X { get; }
    public int Y { get; }
    public int Z { get; }
    public int Contents { get; }
    public int Kind { get; }
    public int Revision { get; }
    public byte[] Data { get; }

    /// <summary>
    /// Contents and Revision are not compared, only position and kind.
    /// </summary>
    public bool SameCell(int x, int y, int z, int kind) => X == x && Y == y && Z == z && Kind == kind;
    /// <summary>
    /// This compares every byte, including a memory bank's last byte. SameUserContent is the
    /// variant that ignores that byte.
    /// </summary>
    public bool SameContent(byte[] data) => EditableCodec.SameData(Data, data);

    public string Describe() =>
        EditableKinds.Name(Kind) + " @" + X + "," + Y + "," + Z + " contents=" + Contents
        + " rev=" + Revision + " data=" + EditableCodec.DescribeData(Data);
}

public readonly struct EditableEditResultData
{
    public EditableEditResultData(long sequence, bool accepted, string reason, int kind,
        int x, int y, int z, int revision)
    {
        // A null reason becomes empty, so Describe and EncodeResult always have a string to work
        // with.
        Sequence = sequence; Accepted = accepted; Reason = reason ?? string.Empty;
        Kind = kind; X = x; Y = y; Z = z; Revision = revision;
    }
    public long Sequence { get; }
    public bool Accepted { get; }
    public string Reason { get; }
    public int Kind { get; }
    public int X { get; }
    public int Y { get; }
    public int Z { get; }
    public int Revision { get; }

    public string Describe() =>
        (Accepted ? "accepted" : "rejected:" + EditableCodec.ReasonCode(Reason))
        + " " + EditableKinds.Name(Kind) + " @" + X + "," + Y + "," + Z + " rev=" + Revision
        + " seq=" + Sequence;
}

/// <summary>
/// 把强类型 DTO 与 SU 的 nibble byte[] 互转。protobuf 解析（不可信输入）抛异常被
/// 安全包住 —— 坏载荷按丢弃处理，绝不让解析异常逃出回调线程。
/// </summary>
public static class EditableCodec
{
    /// <summary>
    /// x and z are checked against the inclusive range of ±16,777,216, a tighter bound than the one
    /// used for burn effects.
    /// </summary>
    public const int MaxAbsCoordinate = 16777216;

    public static EditableEditRequest EncodeRequest(in EditableEditRequestData request)
    {
        // Nothing is validated here. Kind is cast to the enum even when it is invalid, so callers
        // must validate first if they need to.
        var message = new EditableEditRequest
        {
            Sequence = request.Sequence,
            X = request.X,
            Y = request.Y,
            Z = request.Z,
            Contents = request.Contents,
            Kind = (Protocol.EditableKind)request.Kind,
            BaseRevision = request.BaseRevision,
            BaseData = ByteString.CopyFrom(request.BaseData ?? Array.Empty<byte>()),
            Data = ByteString.CopyFrom(request.Data ?? Array.Empty<byte>()),
        };
        // 仅在有值时写出 reach。
        if (request.HasReach) message.Reach = request.Reach;
        return message;
    }

    public static byte[] EncodeRequestBytes(in EditableEditRequestData request)
        => EncodeRequest(request).ToByteArray();

    public static EditableEditResult EncodeResult(in EditableEditResultData result) => new EditableEditResult
    {
        Sequence = result.Sequence,
        Accepted = result.Accepted,
        Reason = result.Reason ?? string.Empty,
        Kind = (Protocol.EditableKind)result.Kind,
        X = result.X,
        Y = result.Y,
        Z = result.Z,
        Revision = result.Revision,
    };

    public static byte[] EncodeResultBytes(in EditableEditResultData result)
        => EncodeResult(result).ToByteArray();

    public static EditableState EncodeState(EditableStateData state) => new EditableState
    {
        X = state.X,
        Y = state.Y,
        Z = state.Z,
        Contents = state.Contents,
        Kind = (Protocol.EditableKind)state.Kind,
        Revision = state.Revision,
        Data = ByteString.CopyFrom(state.Data ?? Array.Empty<byte>()),
    };

    public static byte[] EncodeStateBytes(EditableStateData state)
        => EncodeState(state).ToByteArray();

    /// <summary>
    /// The checks run in a fixed order: kind, then cell and contents, then sequence and base
    /// revision, then both data arrays. The first failure sets error and leaves request default.
    /// </summary>
    public static bool TryConvertRequest(EditableEditRequest message, out EditableEditRequestData request, out string error)
    {
        request = default;
        error = null;
        if (message == null) { error = "EditableEditRequest 为空"; return false; }
        int kind = (int)message.Kind;
        if (!EditableKinds.IsValid(kind))
        {
            error = "kind 非法：" + kind;
            return false;
        }
        // The block contents value must equal the value set for the kind. For example, a
        // TruthTable request must carry contents 188, and 186 is rejected.
        if (!ValidateCell(message.X, message.Y, message.Z, message.Contents, EditableKinds.BlockContents(kind), out error))
            return false;
        if (message.Sequence < 0) { error = "sequence 非法：" + message.Sequence; return false; }
        if (message.BaseRevision < 0) { error = "base_revision 非法：" + message.BaseRevision; return false; }

        // A missing ByteString becomes an empty array, which ValidateContent then rejects on
        // length.
        byte[] baseData = message.BaseData?.ToByteArray() ?? Array.Empty<byte>();
        byte[] data = message.Data?.ToByteArray() ?? Array.Empty<byte>();
        // Both the base snapshot and the new data must have the full authoritative length. For a
        // memory bank that is 257 bytes, including the last byte.
        if (!ValidateContent(kind, baseData, "base_data", out error)) return false;
        if (!ValidateContent(kind, data, "data", out error)) return false;

        request = new EditableEditRequestData(
            message.Sequence, message.X, message.Y, message.Z, message.Contents, kind,
            message.BaseRevision, baseData, data, message.HasReach, message.Reach);
        return true;
    }

    /// <summary>
    /// 唯一的"收包解析"入口。任何二进制 protobuf 解析异常（畸形/截断/恶意长度前缀）
    /// 都被捕获并返回 false —— 调用方按丢弃处理，绝不让异常传播进 RPC 回调线程。
    /// </summary>
    public static bool TryDecodeRequest(byte[] payload, out EditableEditRequestData request, out string error)
    {
        request = default;
        error = null;
        // Empty input is turned away before parsing, because protobuf would decode zero bytes as a
        // message with all default fields.
        if (payload == null || payload.Length == 0) { error = "载荷为空"; return false; }
        EditableEditRequest message;
        try
        {
            // Every exception from parsing is caught and returned as false, so truncated or
            // malformed bytes never escape to the caller.
            message = EditableEditRequest.Parser.ParseFrom(payload);
        }
        catch (Exception ex)
        {
            error = "protobuf 解析失败：" + ex.GetType().Name + " " + ex.Message;
            return false;
        }
        return TryConvertRequest(message, out request, out error);
    }

    public static bool TryConvertResult(EditableEditResult message, out EditableEditResultData result, out string error)
    {
        result = default;
        error = null;
        if (message == null) { error = "EditableEditResult 为空"; return false; }
        int kind = (int)message.Kind;
        if (!EditableKinds.IsValid(kind))
        {
            error = "kind 非法：" + kind;
            return false;
        }
        if (message.Sequence < 0) { error = "sequence 非法：" + message.Sequence; return false; }
        if (message.Revision < 0) { error = "revision 非法：" + message.Revision; return false; }
        // A rejection must carry a reason, while an accepted result may have an empty one. Result
        // coordinates are not range-checked here.
        if (!message.Accepted && string.IsNullOrEmpty(message.Reason))
        {
            error = "拒绝但没有 reason（不允许静默拒绝）";
            return false;
        }
        result = new EditableEditResultData(
            message.Sequence, message.Accepted, message.Reason, kind,
            message.X, message.Y, message.Z, message.Revision);
        return true;
    }

    /// <summary>EditableEditResult 的 byte 形态解析入口（含全部异常隔离）。</summary>
    public static bool TryConvertResult(byte[] payload, out EditableEditResultData result, out string error)
    {
        result = default;
        error = null;
        if (payload == null || payload.Length == 0) { error = "载荷为空"; return false; }
        EditableEditResult message;
        try
        {
            message = EditableEditResult.Parser.ParseFrom(payload);
        }
        catch (Exception ex)
        {
            error = "protobuf 解析失败：" + ex.GetType().Name + " " + ex.Message;
            return false;
        }
        return TryConvertResult(message, out result, out error);
    }

    public static bool TryConvertState(EditableState message, out EditableStateData state, out string error)
    {
        // EditableStateData is a class, so failure leaves state null rather than default.
        state = null;
        error = null;
        if (message == null) { error = "EditableState 为空"; return false; }
        int kind = (int)message.Kind;
        if (!EditableKinds.IsValid(kind))
        {
            error = "kind 非法：" + kind;
            return false;
        }
        if (!ValidateCell(message.X, message.Y, message.Z, message.Contents, EditableKinds.BlockContents(kind), out error))
            return false;
        if (message.Revision < 0) { error = "revision 非法：" + message.Revision; return false; }
        byte[] data = message.Data?.ToByteArray() ?? Array.Empty<byte>();
        if (!ValidateContent(kind, data, "data", out error)) return false;
        state = new EditableStateData(message.X, message.Y, message.Z, message.Contents, kind, message.Revision, data);
        return true;
    }

    public static bool TryConvertState(byte[] payload, out EditableStateData state, out string error)
    {
        state = null;
        error = null;
        if (payload == null || payload.Length == 0) { error = "载荷为空"; return false; }
        EditableState message;
        try
        {
            message = EditableState.Parser.ParseFrom(payload);
        }
        catch (Exception ex)
        {
            error = "protobuf 解析失败：" + ex.GetType().Name + " " + ex.Message;
            return false;
        }
        return TryConvertState(message, out state, out error);
    }

    public static bool ValidateCell(int x, int y, int z, int contents, int expectedContents, out string error)
    {
        error = null;
        // Both the y range of 0..255 and the x/z bound are inclusive.
        if (y < 0 || y > 255) { error = "y 越界：" + y; return false; }
        if (x < -MaxAbsCoordinate || x > MaxAbsCoordinate || z < -MaxAbsCoordinate || z > MaxAbsCoordinate)
        {
            error = "x/z 越界：" + x + "," + z;
            return false;
        }
        // Contents must be positive even when no specific value is expected.
        if (contents <= 0) { error = "contents 非法：" + contents; return false; }
        // contents 必须与 kind 匹配。
        if (expectedContents != 0 && contents != expectedContents)
        {
            error = "contents 与 kind 不符：contents=" + contents + " expected=" + expectedContents;
            return false;
        }
        return true;
    }

    /// <summary>
    /// 每元素一个 0..15 的 nibble、元素数固定。
    /// </summary>
    public static bool ValidateContent(int kind, byte[] data, string label, out string error)
    {
        error = null;
        if (!EditableKinds.IsValid(kind))
        {
            error = label + "：kind 非法：" + kind;
            return false;
        }
        int expected = EditableKinds.DataBytes(kind);
        // A null array counts as length 0, which never matches the 16 or 257 bytes required for a
        // valid kind.
        int length = data != null ? data.Length : 0;
        if (length != expected)
        {
            error = label + "：长度 " + length + " ≠ " + expected + "（" + EditableKinds.Name(kind) + "）";
            return false;
        }
        int nibbleBytes = EditableKinds.NibbleBytes(kind);
        // Every byte, including a memory bank's last byte, must be in 0..15. For example, 16 at
        // index 3 fails with the position in the message.
        for (int i = 0; i < length; i++)
        {
            int nibble = data[i];
            if (nibble > 15)
            {
                error = label + "：第 " + i + " 字节 " + nibble + " 超出 nibble 范围 0..15";
                return false;
            }
        }
        // With the current tables (256 nibbles, 257 bytes), this check passes whenever the length
        // check has passed. It ties the two tables to each other.
        if (kind == EditableKinds.MemoryBank
            && nibbleBytes != length - 1)
        {
            error = label + "：LastOutput 位置不成立（nibbles=" + nibbleBytes + " len=" + length + "）";
            return false;
        }
        return true;
    }

    public static bool SameData(byte[] left, byte[] right)
    {
        // Two nulls, or the same array, count as equal. A single null never equals anything.
        if (ReferenceEquals(left, right)) return true;
        if (left == null || right == null) return false;
        if (left.Length != right.Length) return false;
        for (int i = 0; i < left.Length; i++)
        {
            if (left[i] != right[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// 【用户态】可编辑数据的字节数：真值表 16，内存条仅前 256 个地址
    /// （最后 1 个 nibble 是 SU 不允许编辑的 LastOutput）。
    /// </summary>
    public static int UserDataBytes(int kind)
        => kind == EditableKinds.MemoryBank ? EditableKinds.NibbleBytes(EditableKinds.MemoryBank) : EditableKinds.DataBytes(kind);

    /// <summary>
    /// 用户态内容是否相等。内存条比较前 256 个地址即可 —— LastOutput 反映上一次
    /// 读到的数据，是机器状态而非用户配置，整份字节比较会把它当成用户编辑。
    /// </summary>
    public static bool SameUserContent(int kind, byte[] left, byte[] right)
    {
        if (ReferenceEquals(left, right)) return true;
        if (left == null || right == null) return false;
        // For an invalid kind this is 0, so any two non-null arrays compare equal.
        int bytes = UserDataBytes(kind);
        // An array shorter than the editable prefix is never equal, even to another short array.
        if (left.Length < bytes || right.Length < bytes) return false;
        for (int i = 0; i < bytes; i++)
        {
            if (left[i] != right[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// 用户态快照并入权威内容：只替换可编辑的前缀，保留权威的 LastOutput。
    /// </summary>
    public static byte[] MergeUserContent(int kind, byte[] userData, byte[] authoritative)
    {
        if (userData == null) return null;
        // The clone keeps the caller's array untouched. Non-memory-bank kinds, or arrays of the
        // wrong length, come back as a plain copy.
        var merged = (byte[])userData.Clone();
        if (kind == EditableKinds.MemoryBank && merged.Length == EditableKinds.DataBytes(kind)
            && authoritative != null && authoritative.Length == EditableKinds.DataBytes(kind))
        {
            // Index 256 is the memory bank's last byte. It is taken from the authoritative array,
            // while bytes 0..255 come from the user data.
            merged[EditableKinds.NibbleBytes(EditableKinds.MemoryBank)] =
                authoritative[EditableKinds.NibbleBytes(EditableKinds.MemoryBank)];
        }
        return merged;
    }

    /// <summary>日志用指纹（FNV-1a 风格的 64 位散列，只用于可读地判断内容是否相同）。</summary>
    public static long Fingerprint(byte[] data)
    {
        // These are the FNV-1a 64-bit offset basis and prime. Each byte is XORed into the hash,
        // which is then multiplied, with overflow wrapping inside the signed long. Null and empty
        // input both return the offset unchanged.
        const long offset = 1469598103934665603L;
        const long prime = unchecked((long)0x100000001b3UL);
        long hash = offset;
        if (data != null)
        {
            for (int i = 0; i < data.Length; i++) hash = unchecked((hash ^ data[i]) * prime);
        }
        return hash;
    }

    public static string DescribeData(byte[] data)
    {
        if (data == null) return "null";
        // The output has the form "16B/fnv=" followed by the hash as 16 hex digits of its
        // two's-complement value.
        return data.Length + "B/fnv=" + Fingerprint(data).ToString("x16");
    }

    /// <summary>从拒绝原因取出前缀码（"原因:详细"→"原因"），用于统计分桶。</summary>
    public static string ReasonCode(string reason)
    {
        if (string.IsNullOrEmpty(reason)) return "unknown";
        // Only an ASCII colon at position 1 or later splits the string. For example, "stale: tick
        // 5" gives "stale", while ":x" is returned whole. Empty or whitespace results become
        // "unknown".
        int colon = reason.IndexOf(':');
        string code = colon > 0 ? reason.Substring(0, colon) : reason;
        return string.IsNullOrWhiteSpace(code) ? "unknown" : code.Trim();
    }
}
