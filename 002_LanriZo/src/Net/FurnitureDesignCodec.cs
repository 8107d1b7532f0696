/*
 * Validates furniture design data and converts it between the in-memory record, request, result,
 * state and content types and their protobuf messages. Design values travel run-length encoded:
 * the encoders compress them with TryEncodeRuns, and the decoders expand them with TryDecodeRuns
 * before building records. Values pass through FurnitureDesignHash.StripLight on both sides, so
 * variants that differ only in what that call removes are sent as the same value. Request encoding
 * validates before building the message, while request decoding expands the runs first and
 * validates the finished data. The Encode*Bytes helpers wrap the Try methods and throw
 * ArgumentException where those would return false. Every member is static and no state is shared
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Google.Protobuf;
using LanriZo.Furniture;
using LanriZo.Protocol;
using System.Linq;

namespace LanriZo.Net;

public static class FurnitureDesignCodec
{
    /// <summary>
    /// Resolution is the edge length of a cubic grid, so a design holds resolution cubed values,
    /// from 8 at 2 up to 4096 at 16.
    /// </summary>
    public const int MinResolution = 2;
    public const int MaxResolution = 16;
    /// <summary>
    /// Equals MaxResolution cubed (16 * 16 * 16), which is the largest value list any accepted
    /// resolution can produce.
    /// </summary>
    public const int MaxValues = 4096;
    public const int MaxSourceCells = MaxValues;
    public const int MaxNameLength = 20;
    /// <summary>
    /// Also used as a bit mask (0x3FF), so a block index is read from the low 10 bits of a stripped
    /// value.
    /// </summary>
    public const int MaxDesignIndex = 1023;
    /// <summary>
    /// Caps the design records in one state message, checked both when encoding and when decoding.
    /// </summary>
    public const int MaxDesignsPerState = 8;
    public const int MaxPayloadBytes = 48 * 1024;
    public const int MaxInteractionMode = 4;
    /// <summary>
    /// Besides bounding paint colours, TryValidateRequest uses this as the upper bound for StartY
    /// and for each source Y.
    /// </summary>
    public const int MaxPaintColor = 255;

    /// <summary>
    /// Accepts null-free names of up to 20 ASCII letters, digits and spaces, with no space at
    /// either end. An empty name is accepted before the edge check runs. For example, "Chair 2"
    /// passes, " Chair" fails with name-edge-space, and "Café" fails with name-char:233.
    /// </summary>
    public static bool TryValidateName(string? name, out string? reason)
    {
        reason = null;
        if (name == null)
        {
            reason = "name-null";
            return false;
        }
        if (name.Length > MaxNameLength)
        {
            reason = "name-too-long:" + name.Length.ToString();
            return false;
        }
        if (name.Length == 0)
            return true;
        if (name[0] == ' ' || name[^1] == ' ')
        {
            reason = "name-edge-space";
            return false;
        }
        for (int i = 0; i < name.Length; i++)
        {
            char ch = name[i];
            // Testing ch > 127 first limits char.IsLetterOrDigit to ASCII letters and digits. Only
            // edge spaces are checked, so inner runs such as "a  b" pass.
            if (ch > 127 || (!char.IsLetterOrDigit(ch) && ch != ' '))
            {
                reason = "name-char:" + ((int)ch).ToString(CultureInfo.InvariantCulture);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A looser rule than TryValidateName: empty names, edge spaces and non-ASCII characters are
    /// all allowed. Only C0 control characters (below 32) and DEL (127) are refused.
    /// </summary>
    public static bool TryValidateSetName(string? name, out string? reason)
    {
        reason = null;
        if (name == null)
        {
            reason = "set-name-null";
            return false;
        }
        if (name.Length > MaxNameLength)
        {
            reason = "set-name-too-long:" + name.Length.ToString();
            return false;
        }
        for (int i = 0; i < name.Length; i++)
        {
            char ch = name[i];
            if (ch < 32 || ch == 127)
            {
                reason = "set-name-char:" + ((int)ch).ToString(CultureInfo.InvariantCulture);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Checks that resolution is in 2..16, that exactly resolution cubed values are present (64 at
    /// resolution 4), and that each value names a block below blockCount. A non-positive blockCount
    /// fails before any value is read.
    /// </summary>
    public static bool TryValidateValues(int resolution, IReadOnlyList<int>? values, int blockCount, out string? reason)
    {
        reason = null;
        if (resolution < MinResolution || resolution > MaxResolution)
        {
            reason = "resolution:" + resolution.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        int expected = resolution * resolution * resolution;
        if (values == null || values.Count != expected)
        {
            reason = "values-count:" + (values == null ? 0 : values.Count).ToString() + "!=" + expected.ToString();
            return false;
        }
        if (blockCount <= 0)
        {
            reason = "block-count-unavailable";
            return false;
        }
        for (int i = 0; i < values.Count; i++)
        {
            // Only the low 10 bits of the stripped value are checked. For example, a stripped
            // value of 1029 gives index 1029 & 1023 = 5. The failure reason records both the index
            // and its position, as in contents:5>=4@17.
            int index = FurnitureDesignHash.StripLight(values[i]) & MaxDesignIndex;
            if (index >= blockCount)
            {
                reason = "contents:" + index.ToString(CultureInfo.InvariantCulture) + ">=" + blockCount.ToString(CultureInfo.InvariantCulture) + "@" + i.ToString();
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Applies shared header checks (op, face 0..5, StartY 0..255) and then branches by op. Op 1
    /// needs only a base index and a paint colour in -1..255. Op 2 needs a base index and a valid
    /// name. Any other op accepted by FurnitureDesignOps.IsValid gets the full check of name, mode,
    /// base, values and sources.
    /// </summary>
    public static bool TryValidateRequest(in FurnitureDesignRequestData data, int blockCount, out string? reason)
    {
        reason = null;
        if (!FurnitureDesignOps.IsValid(data.Op))
        {
            reason = "op:" + data.Op.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        if (data.Face < 0 || data.Face > 5)
        {
            reason = "face:" + data.Face.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        if (data.StartY < 0 || data.StartY > MaxPaintColor)
        {
            reason = "start-y:" + data.StartY.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        if (data.Op == 1)
        {
            if (data.BaseDesignIndex < 0 || data.BaseDesignIndex > MaxDesignIndex)
            {
                reason = "paint-base:" + data.BaseDesignIndex.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            if (data.PaintColor < -1 || data.PaintColor > MaxPaintColor)
            {
                reason = "paint-color:" + data.PaintColor.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            // Op 1 returns here, so name, resolution, values and sources are never inspected for
            // paint requests.
            return true;
        }
        if (data.Op == 2)
        {
            if (data.BaseDesignIndex < 0 || data.BaseDesignIndex > MaxDesignIndex)
            {
                reason = "rename-base:" + data.BaseDesignIndex.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            return TryValidateName(data.Name, out reason);
        }
        // From here the base index may also be -1, which ops 1 and 2 reject.
        if (!TryValidateName(data.Name, out reason))
            return false;
        if (data.InteractionMode < 0 || data.InteractionMode > MaxInteractionMode)
        {
            reason = "interaction-mode:" + data.InteractionMode.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        if (data.BaseDesignIndex < -1 || data.BaseDesignIndex > MaxDesignIndex)
        {
            reason = "base-design:" + data.BaseDesignIndex.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        if (!TryValidateValues(data.Resolution, data.Values, blockCount, out reason))
            return false;
        // SourceCount must be between 1 and 4096, and all four source arrays must have exactly
        // that many entries.
        int count = data.SourceCount;
        if (count <= 0)
        {
            reason = "sources-empty";
            return false;
        }
        if (count > MaxSourceCells)
        {
            reason = "sources-too-many:" + count.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        if (data.SourceX.Length != count || data.SourceY.Length != count ||
            data.SourceZ.Length != count || data.SourceValues.Length != count)
        {
            reason = "sources-length";
            return false;
        }
        HashSet<long> seen = new HashSet<long>();
        for (int i = 0; i < count; i++)
        {
            int x = data.SourceX[i];
            int y = data.SourceY[i];
            int z = data.SourceZ[i];
            if (y < 0 || y > MaxPaintColor)
            {
                reason = "source-y:" + y.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            // Each source must lie within 15 cells of the start on every axis, so with StartX 100
            // an X of 115 passes and 116 fails. The subtraction is done in long so that extreme
            // ints cannot overflow.
            if (Math.Abs((long)x - data.StartX) >= MaxResolution ||
                Math.Abs((long)y - data.StartY) >= MaxResolution ||
                Math.Abs((long)z - data.StartZ) >= MaxResolution)
            {
                reason = "source-too-far:" + i.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            // Casting to uint keeps negative coordinates as their 32-bit pattern before the shifts
            // and XOR combine them into one key. When a key repeats, the source is rejected as a
            // duplicate.
            long key = (((long)(uint)x) << 40) ^ (((long)(uint)y) << 20) ^ (uint)z;
            if (!seen.Add(key))
            {
                reason = "source-duplicate:" + i.ToString(CultureInfo.InvariantCulture);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Validates a stored record: its index goes through FurnitureDesignStore.IsValidIndex,
    /// LinkedIndex must be in -1..1023, the mode in 0..4, and the name follows the design-name
    /// rules. The set name is checked only for length and may be null. The values are checked last
    /// against blockCount.
    /// </summary>
    public static bool TryValidateRecord(Furniture.FurnitureDesignRecord? record, int blockCount, out string? reason)
    {
        reason = null;
        if (record == null)
        {
            reason = "record-null";
            return false;
        }
        if (!FurnitureDesignStore.IsValidIndex(record.Index))
        {
            reason = "index:" + record.Index.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        if (record.LinkedIndex < -1 || record.LinkedIndex > MaxDesignIndex)
        {
            reason = "linked:" + record.LinkedIndex.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        if (record.InteractionMode < 0 ||
            record.InteractionMode > MaxInteractionMode)
        {
            reason = "interaction-mode:" + record.InteractionMode.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        if (!TryValidateName(record.Name, out reason))
            return false;
        if (record.FurnitureSet != null && record.FurnitureSet.Length > MaxNameLength)
        {
            reason = "set-name-too-long:" + record.FurnitureSet.Length.ToString();
            return false;
        }
        return TryValidateValues(record.Resolution, record.Values, blockCount, out reason);
    }

    /// <summary>
    /// Run-length encodes the stripped values into parallel count and value arrays. For example,
    /// [5,5,5,7,7,5] becomes counts [3,2,1] and values [5,7,5]. A null or empty list fails, as does
    /// one longer than 4096. The length is not checked against a cube here, because TryDecodeRuns
    /// does that on the other side.
    /// </summary>
    public static bool TryEncodeRuns(IReadOnlyList<int>? values, out int[] runCounts, out int[] runValues, out string? reason)
    {
        runCounts = Array.Empty<int>();
        runValues = Array.Empty<int>();
        reason = null;
        if (values == null || values.Count == 0)
        {
            reason = "values-empty";
            return false;
        }
        if (values.Count > MaxValues)
        {
            reason = "values-too-many:" + values.Count.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        // The capacity of a quarter of the input plus one is only an initial size, and the lists
        // grow when there are more runs.
        List<int> counts = new List<int>(values.Count / 4 + 1);
        List<int> valuesOut = new List<int>(values.Count / 4 + 1);
        int current = FurnitureDesignHash.StripLight(values[0]);
        int run = 1;
        for (int i = 1; i < values.Count; i++)
        {
            int value = FurnitureDesignHash.StripLight(values[i]);
            if (value == current)
            {
                run++;
                continue;
            }
            counts.Add(run);
            valuesOut.Add(current);
            current = value;
            run = 1;
        }
        // The final run is never closed inside the loop, so it is added here. A single-value list
        // therefore yields counts [1].
        counts.Add(run);
        valuesOut.Add(current);
        runCounts = counts.ToArray();
        runValues = valuesOut.ToArray();
        return true;
    }

    /// <summary>
    /// Expands runs back into exactly resolution cubed values. With resolution 2 (8 values), counts
    /// [3,5] succeed, [3,4] fail with runs-total:7!=8, and [3,6] fail at the second run with
    /// runs-overflow:9&gt;8. Every count must be positive, and the two lists must have equal
    /// length, between 1 and the expected total.
    /// </summary>
    public static bool TryDecodeRuns(
        IReadOnlyList<int>? runCounts,
        IReadOnlyList<int>? runValues,
        int resolution,
        out int[] values,
        out string? reason)
    {
        values = Array.Empty<int>();
        reason = null;
        if (resolution < MinResolution || resolution > MaxResolution)
        {
            reason = "resolution:" + resolution.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        int expected = resolution * resolution * resolution;
        if (runCounts == null || runValues == null || runCounts.Count != runValues.Count)
        {
            reason = "runs-length";
            return false;
        }
        if (runCounts.Count == 0 || runCounts.Count > expected)
        {
            reason = "runs-count:" + runCounts.Count.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        int[] restored = new int[expected];
        int pos = 0;
        for (int run = 0; run < runCounts.Count; run++)
        {
            int count = runCounts[run];
            if (count <= 0)
            {
                reason = "run-count:" + count.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            // Comparing against the remaining space avoids the int overflow that pos + count could
            // hit with a huge count. The reason string adds the two in long for the same reason.
            if (count > expected - pos)
            {
                reason = "runs-overflow:" + ((long)pos + count).ToString() + ">" + expected.ToString();
                return false;
            }
            // Values are stripped again here, so the decoded values match the encoder's output
            // even when the sender did not strip them.
            int value = FurnitureDesignHash.StripLight(runValues[run]);
            for (int i = 0; i < count; i++)
                restored[pos + i] = value;
            pos += count;
        }
        if (pos != expected)
        {
            reason = "runs-total:" + pos.ToString() + "!=" + expected.ToString();
            return false;
        }
        values = restored;
        return true;
    }

    /// <summary>
    /// Throws ArgumentNullException for a null record, and InvalidOperationException when the
    /// values are empty or exceed 4096. Null name and set strings are sent as empty strings, and
    /// the record's ContentHash is copied as it is.
    /// </summary>
    public static Protocol.FurnitureDesignRecord ToProto(Furniture.FurnitureDesignRecord record)
    {
        if (record == null)
            throw new ArgumentNullException(nameof(record));
        if (!TryEncodeRuns(record.Values, out int[] counts, out int[] values, out string? reason))
            throw new InvalidOperationException("cannot encode design values: " + reason);
        Protocol.FurnitureDesignRecord proto = new Protocol.FurnitureDesignRecord
        {
            Index = record.Index,
            Resolution = record.Resolution,
            Name = record.Name ?? string.Empty,
            InteractionMode = (uint)record.InteractionMode,
            LinkedIndex = record.LinkedIndex,
            FurnitureSet = record.FurnitureSet ?? string.Empty,
            ContentHash = record.ContentHash
        };
        proto.RunCounts.AddRange(counts);
        proto.RunValues.AddRange(values);
        return proto;
    }

    /// <summary>
    /// The interaction mode is a uint in the message, so only the upper bound needs checking. The
    /// runs are expanded against the message's own resolution before the record is built.
    /// </summary>
    public static bool TryFromProto(Protocol.FurnitureDesignRecord? message, out Furniture.FurnitureDesignRecord? record, out string? reason)
    {
        record = null;
        reason = null;
        if (message == null)
        {
            reason = "record-null";
            return false;
        }
        if (message.InteractionMode > MaxInteractionMode)
        {
            reason = "interaction-mode:" + message.InteractionMode.ToString();
            return false;
        }
        if (!TryDecodeRuns(message.RunCounts, message.RunValues, message.Resolution, out int[] values, out reason))
            return false;
        Furniture.FurnitureDesignRecord decoded = new Furniture.FurnitureDesignRecord(
            message.Index, message.Resolution, message.Name ?? string.Empty,
            (int)message.InteractionMode, message.LinkedIndex, message.FurnitureSet ?? string.Empty, values);
        // A message hash of zero skips this comparison. Any non-zero hash must equal the hash the
        // rebuilt record reports, shown as 16 hex digits in the reason.
        if (message.ContentHash != 0 && decoded.ContentHash != message.ContentHash)
        {
            reason = "content-hash-mismatch:" + decoded.ContentHash.ToString("x16") + "!=" + message.ContentHash.ToString("x16");
            return false;
        }
        record = decoded;
        return true;
    }

    /// <summary>
    /// Validates with blockCount set to int.MaxValue. Block indices are masked to at most 1023, so
    /// the contents check passes whatever the real block table size is.
    /// </summary>
    public static bool TryEncodeRequest(
        in FurnitureDesignRequestData data,
        out FurnitureDesignRequest? message,
        out string? reason)
    {
        message = null;
        reason = null;
        if (!TryValidateRequest(data, int.MaxValue, out reason))
            return false;
        FurnitureDesignRequest proto = new FurnitureDesignRequest
        {
            Sequence = data.Sequence,
            Op = (FurnitureDesignOp)data.Op,
            StartX = data.StartX,
            StartY = data.StartY,
            StartZ = data.StartZ,
            Face = data.Face,
            Resolution = data.Resolution,
            Name = data.Name ?? string.Empty,
            InteractionMode = (uint)data.InteractionMode,
            BaseDesignIndex = data.BaseDesignIndex,
            PaintColor = data.PaintColor
        };
        // Only op 0 carries run-encoded values and source cells. Other ops send only the header
        // fields, and TryDecodeRequest ignores runs for them.
        if (data.Op == 0)
        {
            if (!TryEncodeRuns(data.Values, out int[] counts, out int[] values, out string? runReason))
            {
                reason = runReason;
                return false;
            }
            proto.RunCounts.AddRange(counts);
            proto.RunValues.AddRange(values);
            int count = data.SourceCount;
            for (int i = 0; i < count; i++)
            {
                proto.SourceX.Add(data.SourceX[i]);
                proto.SourceY.Add(data.SourceY[i]);
                proto.SourceZ.Add(data.SourceZ[i]);
                // Source values are stripped like the design values, so the source list carries
                // the same form of values.
                proto.SourceValues.Add(FurnitureDesignHash.StripLight(data.SourceValues[i]));
            }
        }
        // Reach is assigned only when present, so the receiver's HasReach tells whether it was
        // sent.
        if (data.HasReach)
            proto.Reach = data.Reach;
        message = proto;
        return true;
    }

    public static byte[] EncodeRequestBytes(in FurnitureDesignRequestData data)
    {
        // Throws ArgumentException with the validation reason instead of returning false.
        if (!TryEncodeRequest(data, out FurnitureDesignRequest? message, out string? reason) || message == null)
            throw new ArgumentException("invalid furniture design request: " + reason);
        return message.ToByteArray();
    }

    /// <summary>
    /// Rebuilds request data from a message. It checks the op, expands runs for op 0, requires
    /// equal-length source lists, and then runs the full TryValidateRequest on the result.
    /// Validation has to come after decoding because it needs the expanded values.
    /// </summary>
    public static bool TryDecodeRequest(
        FurnitureDesignRequest? message,
        out FurnitureDesignRequestData data,
        out string? reason)
    {
        data = default;
        reason = null;
        if (message == null)
        {
            reason = "request-null";
            return false;
        }
        int op = (int)message.Op;
        if (!FurnitureDesignOps.IsValid(op))
        {
            reason = "op:" + op.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        int[] values = Array.Empty<int>();
        // Ops other than 0 keep an empty value array.
        if (op == 0 &&
            !TryDecodeRuns(message.RunCounts, message.RunValues, message.Resolution, out values, out reason))
        {
            return false;
        }
        int count = message.SourceX.Count;
        if (message.SourceY.Count != count || message.SourceZ.Count != count ||
            message.SourceValues.Count != count)
        {
            reason = "sources-length";
            return false;
        }
        FurnitureDesignRequestData decoded = new FurnitureDesignRequestData(
            message.Sequence, op,
            message.StartX, message.StartY, message.StartZ, message.Face,
            message.Resolution, message.Name ?? string.Empty, (int)message.InteractionMode, values,
            message.SourceX.ToArray(), message.SourceY.ToArray(), message.SourceZ.ToArray(),
            message.SourceValues.ToArray(), message.BaseDesignIndex, message.PaintColor,
            message.HasReach, message.Reach);
        if (!TryValidateRequest(decoded, int.MaxValue, out reason))
            return false;
        data = decoded;
        return true;
    }

    /// <summary>
    /// Builds the result message without validation; a null reason is sent as an empty string.
    /// </summary>
    public static byte[] EncodeResultBytes(in FurnitureDesignResultData data)
    {
        FurnitureDesignResult message = new FurnitureDesignResult
        {
            Sequence = data.Sequence,
            Accepted = data.Accepted,
            Reason = data.Reason ?? string.Empty,
            DesignIndex = data.DesignIndex,
            ContentHash = data.ContentHash,
            Duplicate = data.Duplicate,
            Revision = data.Revision,
            PickableSpawned = data.PickableSpawned
        };
        return message.ToByteArray();
    }

    /// <summary>
    /// Requires a positive sequence. A rejected result must carry a reason, and an accepted result
    /// must name a valid design index. The design index of a rejected result is passed through
    /// unchecked.
    /// </summary>
    public static bool TryDecodeResult(
        FurnitureDesignResult? message,
        out FurnitureDesignResultData data,
        out string? reason)
    {
        data = default;
        reason = null;
        if (message == null)
        {
            reason = "result-null";
            return false;
        }
        if (message.Sequence <= 0)
        {
            reason = "result-sequence:" + message.Sequence.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        if (!message.Accepted && string.IsNullOrEmpty(message.Reason))
        {
            reason = "result-reason-empty";
            return false;
        }
        if (message.Accepted && !FurnitureDesignStore.IsValidIndex(message.DesignIndex))
        {
            reason = "result-index:" + message.DesignIndex.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        data = new FurnitureDesignResultData(
            message.Sequence,
            message.Accepted,
            message.Reason ?? string.Empty,
            message.DesignIndex,
            message.ContentHash,
            message.Duplicate,
            message.Revision,
            message.PickableSpawned);
        return true;
    }

    /// <summary>
    /// Accepts at most 8 designs. Each design goes through ToProto, so a design with empty or
    /// oversized values throws InvalidOperationException rather than making this method return
    /// false. Removed indices are copied without checks.
    /// </summary>
    public static bool TryEncodeState(
        FurnitureDesignStateData? state,
        out FurnitureDesignState? message,
        out string? reason)
    {
        message = null;
        reason = null;
        if (state == null)
        {
            reason = "state-null";
            return false;
        }
        if (state.Designs.Count > MaxDesignsPerState)
        {
            reason = "state-designs:" + state.Designs.Count.ToString(CultureInfo.InvariantCulture) + ">" + MaxDesignsPerState.ToString();
            return false;
        }
        FurnitureDesignState proto = new FurnitureDesignState
        {
            Revision = state.Revision,
            Full = state.Full,
            Reason = state.Reason ?? string.Empty
        };
        for (int i = 0; i < state.Designs.Count; i++)
            proto.Designs.Add(ToProto(state.Designs[i]));
        for (int i = 0; i < state.Removed.Count; i++)
            proto.RemovedIndices.Add(state.Removed[i]);
        message = proto;
        return true;
    }

    /// <summary>
    /// Fails the whole state on the first design or removed index that does not decode, and the
    /// reason names that entry.
    /// </summary>
    public static bool TryDecodeState(
        FurnitureDesignState? message,
        out FurnitureDesignStateData? state,
        out string? reason)
    {
        state = null;
        reason = null;
        if (message == null)
        {
            reason = "state-null";
            return false;
        }
        if (message.Designs.Count > MaxDesignsPerState)
        {
            reason = "state-designs:" + message.Designs.Count.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        List<Furniture.FurnitureDesignRecord> designs = new List<Furniture.FurnitureDesignRecord>(message.Designs.Count);
        for (int i = 0; i < message.Designs.Count; i++)
        {
            if (!TryFromProto(message.Designs[i], out Furniture.FurnitureDesignRecord? record, out reason) || record == null)
                return false;
            designs.Add(record);
        }
        List<int> removed = new List<int>(message.RemovedIndices.Count);
        for (int i = 0; i < message.RemovedIndices.Count; i++)
        {
            int index = message.RemovedIndices[i];
            if (!FurnitureDesignStore.IsValidIndex(index))
            {
                reason = "removed-index:" + index.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            removed.Add(index);
        }
        state = new FurnitureDesignStateData(
            message.Revision,
            message.Full,
            message.Reason ?? string.Empty,
            designs,
            removed);
        return true;
    }

    /// <summary>
    /// Indices and hashes are parallel lists, limited to 1024 entries (MaxDesignIndex + 1). Sets
    /// that are null or have an empty name are skipped silently, and set names are not validated
    /// here.
    /// </summary>
    public static bool TryEncodeContent(
        FurnitureContentData? content,
        out FurnitureContentState? message,
        out string? reason)
    {
        message = null;
        reason = null;
        if (content == null)
        {
            reason = "content-null";
            return false;
        }
        if (content.Indices.Count != content.Hashes.Count)
        {
            reason = "content-length";
            return false;
        }
        if (content.Indices.Count > MaxDesignIndex + 1)
        {
            reason = "content-designs:" + content.Indices.Count.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        FurnitureContentState proto = new FurnitureContentState
        {
            Revision = content.Revision,
            Full = content.Full,
            Reason = content.Reason ?? string.Empty
        };
        proto.DesignIndices.AddRange(content.Indices);
        proto.DesignHashes.AddRange(content.Hashes);
        for (int i = 0; i < content.Sets.Count; i++)
        {
            Furniture.FurnitureSetRecord? set = content.Sets[i];
            if (set == null || string.IsNullOrEmpty(set.Name))
                continue;
            proto.Sets.Add(new Protocol.FurnitureSetRecord
            {
                Name = set.Name,
                ImportedFrom = set.ImportedFrom ?? string.Empty
            });
        }
        message = proto;
        return true;
    }

    /// <summary>
    /// Mirrors TryEncodeContent and also checks every index with FurnitureDesignStore.IsValidIndex.
    /// As on encode, sets that are null or have empty names are skipped. Any other set name must
    /// pass TryValidateSetName, otherwise the whole content fails. ImportedFrom is passed through
    /// unchecked.
    /// </summary>
    public static bool TryDecodeContent(
        FurnitureContentState? message,
        out FurnitureContentData? content,
        out string? reason)
    {
        content = null;
        reason = null;
        if (message == null)
        {
            reason = "content-null";
            return false;
        }
        if (message.DesignIndices.Count != message.DesignHashes.Count)
        {
            reason = "content-length:" + message.DesignIndices.Count.ToString() +
                     "!=" + message.DesignHashes.Count.ToString();
            return false;
        }
        if (message.DesignIndices.Count > MaxDesignIndex + 1)
        {
            reason = "content-designs:" + message.DesignIndices.Count.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        for (int i = 0; i < message.DesignIndices.Count; i++)
        {
            int index = message.DesignIndices[i];
            if (!FurnitureDesignStore.IsValidIndex(index))
            {
                reason = "content-index:" + index.ToString(CultureInfo.InvariantCulture);
                return false;
            }
        }
        List<Furniture.FurnitureSetRecord> sets = new List<Furniture.FurnitureSetRecord>(message.Sets.Count);
        for (int i = 0; i < message.Sets.Count; i++)
        {
            Protocol.FurnitureSetRecord? set = message.Sets[i];
            if (set == null || string.IsNullOrEmpty(set.Name))
                continue;
            if (!TryValidateSetName(set.Name, out string? nameReason))
            {
                reason = "content-set-name:" + nameReason;
                return false;
            }
            sets.Add(new Furniture.FurnitureSetRecord(set.Name, set.ImportedFrom));
        }
        content = new FurnitureContentData(
            message.Revision,
            message.Full,
            message.Reason ?? string.Empty,
            message.DesignIndices.ToArray(),
            message.DesignHashes.ToArray(),
            sets);
        return true;
    }

    /// <summary>
    /// Throws ArgumentException for a null or oversized state. ToProto can still throw
    /// InvalidOperationException from inside TryEncodeState.
    /// </summary>
    public static byte[] EncodeStateBytes(FurnitureDesignStateData state)
    {
        if (!TryEncodeState(state, out FurnitureDesignState? message, out string? reason) || message == null)
            throw new ArgumentException("invalid furniture design state: " + reason);
        return message.ToByteArray();
    }

    /// <summary>
    /// Throws ArgumentException when TryEncodeContent rejects the content.
    /// </summary>
    public static byte[] EncodeContentBytes(FurnitureContentData content)
    {
        if (!TryEncodeContent(content, out FurnitureContentState? message, out string? reason) || message == null)
            throw new ArgumentException("invalid furniture content state: " + reason);
        return message.ToByteArray();
    }

    /// <summary>
    /// Conservative envelope estimate for one design record, counting runs over the raw
    /// (unstripped) values so the estimate does not fall below the encoded run count.
    /// </summary>
    public static int EstimateRecordBytes(Furniture.FurnitureDesignRecord? record)
    {
        // A null record is given a flat estimate of 64 bytes.
        if (record == null)
            return 64;
        // Counts one run plus one for each change between consecutive GetValue results, and stays
        // at zero runs when the record has no values.
        int worstRuns = 0;
        if (record.ValueCount > 0)
        {
            worstRuns = 1;
            int prev = record.GetValue(0);
            for (int i = 1; i < record.ValueCount; i++)
            {
                int v = record.GetValue(i);
                if (v != prev)
                {
                    worstRuns++;
                    prev = v;
                }
            }
        }
        // Uses a 96-byte base, 2 bytes per character of the name and set, and 12 bytes per run.
        // For example, the name "Table", no set and 3 runs give 96 + 10 + 0 + 36 = 142.
        return 96 + (record.Name == null ? 0 : record.Name.Length * 2) +
               (record.FurnitureSet == null ? 0 : record.FurnitureSet.Length * 2) +
               worstRuns * 12;
    }

}
