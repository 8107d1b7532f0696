/*
 * Translates between in-memory snapshots and the protobuf messages for block use requests and
 * results, container snapshots, furnace snapshots and container edits, in both directions. Each
 * encode method copies fields into a message and its Bytes variant serializes it with ToByteArray.
 * Each byte decoder rejects a null or empty payload, parses inside a try/catch that turns any
 * exception into error text, then hands the message to the matching convert or decode overload,
 * which validates ranges and builds the snapshot. Every container slot list goes through
 * TryCopySlots, which enforces equal lengths, the MaxSlots cap and value/count pairing. The class
 * keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Google.Protobuf;
using LanriZo.Protocol;

namespace LanriZo.Net;

/// <summary>
/// 方块右键交互白名单的纯逻辑层（无 Search 依赖，可测试）。
///
/// 实体方块（箱子/熔炉/工作台/分配器/附魔台/鲸鱼骸骨）右键会打开一个容器编辑器。多人下这个编辑器如果给
/// 不完整的上下文闭包，服务端 <c>IsContainerEditorOpen == false</c> 时 OnClose 直接把物品扔进 Terrain，
/// 策划反馈"开箱掉落"。策划要求"主机能看到更新、其他玩家右键能打开"。
///
/// 设计取舍：
/// <list type="bullet">
///   <item>客户端<b>只是客户端</b>，不在本地 SetCellValueFast，不打开编辑器；</item>
///   <item>客户端把"右键想用这个方块代码"原样上送给宿主，宿主用 SubsystemBlockEntities.GetBlockEntity 校验；</item>
///   <item>宿主是实体真相之源：校验方块存在、contents 吻合、方块 entity 可见后 OpenContainer，关闭由
///         SubsystemBlockEntities.ContainerValueChanged 发出写回（与现有容器编辑白名单同一路径）。</item>
/// </list>
///
/// 故意不做的事：
/// <list type="bullet">
///   <item>不尝试远程还原 TerrainUpdater 编辑器（它需要本地方块实体才能 OpenContainer）；</item>
///   <item>不让客户端直接改 cell（不同方块的 contents/颜色/正面减伤会丢）；</item>
///   <item>不引入 reach/权限/冷却——只做正确性闭环，和等级/权限/公会解耦。</item>
/// </list>
/// </summary>
public static class BlockUseCodec
{
    /// <summary>每条 editable 列表条目上限（玩家/容器各一条），防巨型包。</summary>
    public const int MaxSlots = 4096;

    /// <summary>编码一次右键请求。</summary>
    public static BlockUseRequest EncodeRequest(in BlockUseRequestData request)
    {
        // The int action is cast to the protocol enum without a check here; the receiver validates
        // it with BlockUseActions.IsValid.
        var message = new BlockUseRequest
        {
            Sequence = request.Sequence,
            X = request.X,
            Y = request.Y,
            Z = request.Z,
            Face = request.Face,
            Contents = request.Contents,
            Action = (BlockUseAction)request.Action,
            RayX = request.RayX,
            RayY = request.RayY,
            RayZ = request.RayZ,
            DirectionX = request.DirectionX,
            DirectionY = request.DirectionY,
            DirectionZ = request.DirectionZ
        };
        // Reach is optional: it is written only when the snapshot has one, so the receiver's
        // HasReach stays false instead of reading an unset zero as a real reach.
        if (request.HasReach)
        {
            message.Reach = request.Reach;
        }
        return message;
    }

    /// <summary>编码为字节，交给 ReliableClientSender/Receiver。</summary>
    public static byte[] EncodeRequestBytes(in BlockUseRequestData request)
    {
        return EncodeRequest(in request).ToByteArray();
    }

    /// <summary>校验并转换一个已解析的消息。成功返回 true 并输出快照。</summary>
    public static bool TryDecodeRequest(BlockUseRequest message, out BlockUseRequestData request, out string? error)
    {
        // Outputs get defaults up front so every early false return leaves request at default and
        // error holding the reason.
        request = default;
        error = null;
        if (message == null)
        {
            error = "BlockUseRequest 为空";
            return false;
        }
        // enum 是 open enum（Proto3），线格式里可以存未知值——必须检查。
        int action = (int)message.Action;
        if (!BlockUseActions.IsValid(action))
        {
            error = "action 非法：" + action;
            return false;
        }
        // Only face indices 0 through 5 pass; contents below is checked only for sign, with no
        // upper bound.
        if (message.Face < 0 || message.Face > 5)
        {
            error = "face 越界：" + message.Face;
            return false;
        }
        if (message.Contents < 0)
        {
            error = "contents 非法：" + message.Contents;
            return false;
        }
        // Ray origin and direction must all be finite; a single NaN or infinite component rejects
        // the whole request.
        if (!IsFinite(message.RayX) || !IsFinite(message.RayY) || !IsFinite(message.RayZ)
            || !IsFinite(message.DirectionX) || !IsFinite(message.DirectionY) || !IsFinite(message.DirectionZ))
        {
            error = "射线包含 NaN/Infinity";
            return false;
        }
        // HasReach and Reach are copied as received, keeping the optional-field distinction
        // written by EncodeRequest.
        request = new BlockUseRequestData(
            message.Sequence,
            message.X, message.Y, message.Z,
            message.Face,
            message.Contents,
            action,
            message.RayX, message.RayY, message.RayZ,
            message.DirectionX, message.DirectionY, message.DirectionZ,
            message.HasReach, message.Reach);
        return true;
    }

    /// <summary>从 Reliable 载荷字节解码一次右键请求。</summary>
    public static bool TryDecodeRequest(byte[] payload, out BlockUseRequestData request, out string? error)
    {
        request = default;
        error = null;
        // Checked before parsing because protobuf parses an empty buffer as a message with every
        // field at its default, which would otherwise reach validation looking like a real
        // request.
        if (payload == null || payload.Length == 0)
        {
            error = "载荷为空";
            return false;
        }
        BlockUseRequest message;
        try
        {
            // Any exception from malformed bytes is caught and reported with its type name and
            // message, so this method returns false instead of throwing for bad input.
            message = BlockUseRequest.Parser.ParseFrom(payload);
        }
        catch (Exception exception)
        {
            error = "解析 BlockUseRequest 失败：" + exception.GetType().Name + " " + exception.Message;
            return false;
        }
        // Delegating keeps the byte and message entry points on one set of checks.
        return TryDecodeRequest(message, out request, out error);
    }

    /// <summary>编码一次广播（宿主侧）。</summary>
    public static BlockUseResult EncodeResult(in BlockUseResultData result)
    {
        // A null Reason becomes an empty string because protobuf string properties do not accept
        // null.
        return new BlockUseResult
        {
            Sequence = result.Sequence,
            Accepted = result.Accepted,
            Reason = result.Reason ?? string.Empty,
            Action = (BlockUseAction)result.Action,
            ContainerKind = (ContainerKind)result.ContainerKind,
            X = result.X,
            Y = result.Y,
            Z = result.Z
        };
    }

    /// <summary>编码为字节。</summary>
    public static byte[] EncodeResultBytes(in BlockUseResultData result)
    {
        return EncodeResult(in result).ToByteArray();
    }

    /// <summary>校验并转换一个已解析的 BlockUseResult。</summary>
    public static bool TryConvertResult(BlockUseResult message, out BlockUseResultData result, out string? error)
    {
        result = default;
        error = null;
        if (message == null)
        {
            error = "BlockUseResult 为空";
            return false;
        }
        int action = (int)message.Action;
        int kind = (int)message.ContainerKind;
        if (!BlockUseActions.IsValid(action))
        {
            error = "action 非法：" + action;
            return false;
        }
        // UNKNOWN = 0 保留给纯表现 action；否则必须是已知容器种类。
        if (kind != 0 && !ContainerKinds.IsContainer(kind))
        {
            error = "container_kind 非法：" + kind;
            return false;
        }
        // An accepted result may carry an empty reason, a rejected one may not; since EncodeResult
        // writes a null Reason as empty, a host rejection without a reason fails here on the
        // receiving side.
        if (!message.Accepted && string.IsNullOrEmpty(message.Reason))
        {
            error = "accepted=false 但没有拒绝原因";
            return false;
        }
        // Reason is passed through as received, so an accepted result without a reason comes back
        // as an empty string, not null.
        result = new BlockUseResultData(
            message.Sequence,
            message.Accepted,
            message.Reason,
            action,
            kind,
            message.X, message.Y, message.Z);
        return true;
    }

    /// <summary>从下行载荷字节解码广播。</summary>
    public static bool TryDecodeResult(byte[] payload, out BlockUseResultData result, out string? error)
    {
        result = default;
        error = null;
        if (payload == null || payload.Length == 0)
        {
            error = "载荷为空";
            return false;
        }
        BlockUseResult message;
        try
        {
            message = BlockUseResult.Parser.ParseFrom(payload);
        }
        catch (Exception exception)
        {
            error = "解析 BlockUseResult 失败：" + exception.GetType().Name + " " + exception.Message;
            return false;
        }
        return TryConvertResult(message, out result, out error);
    }

    /// <summary>编码一份容器 value-only 快照（宿主侧）。</summary>
    public static ContainerState EncodeContainerState(ContainerStateData state)
    {
        var message = new ContainerState
        {
            X = state.X,
            Y = state.Y,
            Z = state.Z,
            ContainerKind = (ContainerKind)state.ContainerKind,
            Revision = state.Revision
        };
        // Values and counts go out as two parallel repeated fields; their lengths are not compared
        // here, but TryCopySlots rejects any mismatch on the receiving side.
        message.SlotValues.AddRange(state.Values);
        message.SlotCounts.AddRange(state.Counts);
        return message;
    }

    /// <summary>编码为字节。</summary>
    public static byte[] EncodeContainerStateBytes(ContainerStateData state)
    {
        return EncodeContainerState(state).ToByteArray();
    }

    /// <summary>校验并转换一个已解析的 ContainerState。</summary>
    public static bool TryConvertContainerState(ContainerState message, out ContainerStateData? state, out string? error)
    {
        state = null;
        error = null;
        if (message == null)
        {
            error = "ContainerState 为空";
            return false;
        }
        int kind = (int)message.ContainerKind;
        // Unlike BlockUseResult, kind 0 is not accepted: a container snapshot must name a known
        // container kind.
        if (!ContainerKinds.IsContainer(kind))
        {
            error = "container_kind 非法：" + message.ContainerKind;
            return false;
        }
        // Slot lists are validated and copied into new arrays, so the returned state does not
        // share storage with the message's repeated fields.
        if (!TryCopySlots(message.SlotValues, message.SlotCounts, out int[] values, out int[] counts, out error))
        {
            return false;
        }
        state = new ContainerStateData(message.X, message.Y, message.Z, kind, message.Revision, values, counts);
        return true;
    }

    /// <summary>从下行载荷字节解码容器快照。</summary>
    public static bool TryDecodeContainerState(byte[] payload, out ContainerStateData? state, out string? error)
    {
        state = null;
        error = null;
        if (payload == null || payload.Length == 0)
        {
            error = "载荷为空";
            return false;
        }
        ContainerState message;
        try
        {
            message = ContainerState.Parser.ParseFrom(payload);
        }
        catch (Exception exception)
        {
            error = "解析 ContainerState 失败：" + exception.GetType().Name + " " + exception.Message;
            return false;
        }
        return TryConvertContainerState(message, out state, out error);
    }

    /// <summary>编码一份熔炉状态快照（宿主侧）。</summary>
    public static FurnaceState EncodeFurnaceState(FurnaceStateData state)
    {
        return new FurnaceState
        {
            X = state.X,
            Y = state.Y,
            Z = state.Z,
            Revision = state.Revision,
            HeatLevel = state.HeatLevel,
            SmeltingProgress = state.SmeltingProgress,
            FireTimeRemaining = state.FireTimeRemaining,
            CellValue = state.CellValue
        };
    }

    /// <summary>编码为字节。</summary>
    public static byte[] EncodeFurnaceStateBytes(FurnaceStateData state)
    {
        return EncodeFurnaceState(state).ToByteArray();
    }

    /// <summary>校验并转换一个已解析的 FurnaceState。</summary>
    public static bool TryConvertFurnaceState(FurnaceState message, out FurnaceStateData? state, out string? error)
    {
        state = null;
        error = null;
        if (message == null)
        {
            error = "FurnaceState 为空";
            return false;
        }
        // Only Y is range-checked; X and Z are taken as received.
        if (message.Y < 0 || message.Y > 255)
        {
            error = "y 越界：" + message.Y;
            return false;
        }
        // An unset proto3 integer reads as 0, so requiring revision of at least 1 also rejects
        // messages that never set it.
        if (message.Revision < 1)
        {
            error = "revision 非法：" + message.Revision;
            return false;
        }
        // The low ten bits are the contents and must be 64 or 65, the values the error text treats
        // as a furnace. Example: CellValue 65600 (0x10040) gives contents 64 and, below, data 4,
        // and passes both checks.
        int contents = message.CellValue & 0x3FF;
        if (contents != 64 && contents != 65)
        {
            error = "cell contents 不是熔炉：" + contents;
            return false;
        }
        // Unsigned shift, so the sign bit cannot make data negative; anything above 15 is
        // rejected, and bits 10 to 13 lie outside both the contents and data fields.
        int data = message.CellValue >>> 14;
        if (data < 0 || data > 15)
        {
            error = "cell data 越界：" + data;
            return false;
        }
        // Heat level and remaining fire time must be finite and within 0 to 1e6, smelting progress
        // a fraction in 0 to 1; errors format floats with the invariant culture so the decimal
        // separator does not depend on machine locale.
        if (!IsFinite(message.HeatLevel) || message.HeatLevel < 0f || message.HeatLevel > 1e6f)
        {
            error = "heat_level 非法：" + message.HeatLevel.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        if (!IsFinite(message.SmeltingProgress) || message.SmeltingProgress < 0f || message.SmeltingProgress > 1f)
        {
            error = "smelting_progress 非法：" + message.SmeltingProgress.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        if (!IsFinite(message.FireTimeRemaining) || message.FireTimeRemaining < 0f || message.FireTimeRemaining > 1e6f)
        {
            error = "fire_time_remaining 非法：" + message.FireTimeRemaining.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        state = new FurnaceStateData(
            message.X, message.Y, message.Z, message.Revision,
            message.HeatLevel, message.SmeltingProgress, message.FireTimeRemaining, message.CellValue);
        return true;
    }

    /// <summary>从下行载荷字节解码熔炉快照。</summary>
    public static bool TryDecodeFurnaceState(byte[] payload, out FurnaceStateData? state, out string? error)
    {
        state = null;
        error = null;
        if (payload == null || payload.Length == 0)
        {
            error = "载荷为空";
            return false;
        }
        FurnaceState message;
        try
        {
            message = FurnaceState.Parser.ParseFrom(payload);
        }
        catch (Exception exception)
        {
            error = "解析 FurnaceState 失败：" + exception.GetType().Name + " " + exception.Message;
            return false;
        }
        return TryConvertFurnaceState(message, out state, out error);
    }

    /// <summary>编码一次容器编辑请求。返回的消息自身不应再被修改。</summary>
    public static ContainerEditRequest EncodeContainerEdit(in ContainerEditRequestData request)
    {
        // Each of the four slot lists, container and player, base and desired, is written as
        // parallel value and count fields; lengths are checked only when decoding.
        var message = new ContainerEditRequest
        {
            Sequence = request.Sequence,
            X = request.X,
            Y = request.Y,
            Z = request.Z,
            ContainerKind = (ContainerKind)request.ContainerKind,
            BaseRevision = request.BaseRevision
        };
        message.BaseValues.AddRange(request.BaseValues);
        message.BaseCounts.AddRange(request.BaseCounts);
        message.DesiredValues.AddRange(request.DesiredValues);
        message.DesiredCounts.AddRange(request.DesiredCounts);
        message.PlayerBaseValues.AddRange(request.PlayerBaseValues);
        message.PlayerBaseCounts.AddRange(request.PlayerBaseCounts);
        message.PlayerDesiredValues.AddRange(request.PlayerDesiredValues);
        message.PlayerDesiredCounts.AddRange(request.PlayerDesiredCounts);
        // Same optional reach handling as EncodeRequest.
        if (request.HasReach)
        {
            message.Reach = request.Reach;
        }
        return message;
    }

    /// <summary>编码为字节，交给 ReliableClientSender（走 Reliable 通道，有序可靠）。</summary>
    public static byte[] EncodeContainerEditBytes(in ContainerEditRequestData request)
    {
        return EncodeContainerEdit(in request).ToByteArray();
    }

    /// <summary>校验并转换一个已解析的消息。成功返回 true 并输出快照。</summary>
    public static bool TryConvertContainerEdit(ContainerEditRequest message, out ContainerEditRequestData request, out string? error)
    {
        request = default;
        error = null;
        if (message == null)
        {
            error = "ContainerEditRequest 为空";
            return false;
        }
        int kind = (int)message.ContainerKind;
        if (!ContainerKinds.IsContainer(kind))
        {
            error = "container_kind 非法：" + message.ContainerKind;
            return false;
        }
        // Each TryCopySlots call checks one value/count pair; the || chain stops at the first
        // failure, so error describes only that pair and later pairs are not examined.
        if (!TryCopySlots(message.BaseValues, message.BaseCounts, out int[] baseValues, out int[] baseCounts, out error)
            || !TryCopySlots(message.DesiredValues, message.DesiredCounts, out int[] desiredValues, out int[] desiredCounts, out error)
            || !TryCopySlots(message.PlayerBaseValues, message.PlayerBaseCounts, out int[] playerBaseValues, out int[] playerBaseCounts, out error)
            || !TryCopySlots(message.PlayerDesiredValues, message.PlayerDesiredCounts, out int[] playerDesiredValues, out int[] playerDesiredCounts, out error))
        {
            return false;
        }
        // Example: base with 27 slots and desired with 26 fails with "base=27 desired=26" in the
        // error text.
        if (desiredValues.Length != baseValues.Length || desiredCounts.Length != baseCounts.Length)
        {
            error = "容器 base/desired 槽位数不一致（base=" + baseValues.Length + " desired=" + desiredValues.Length + "）";
            return false;
        }
        if (playerDesiredValues.Length != playerBaseValues.Length
            || playerDesiredCounts.Length != playerBaseCounts.Length)
        {
            error = "玩家背包 base/desired 槽位数不一致";
            return false;
        }
        // The container side needs at least one slot, while the player lists may be empty as long
        // as base and desired match.
        if (baseValues.Length == 0)
        {
            error = "容器槽位为空";
            return false;
        }
        request = new ContainerEditRequestData(
            message.Sequence,
            message.X, message.Y, message.Z,
            kind,
            message.BaseRevision,
            baseValues, baseCounts,
            desiredValues, desiredCounts,
            playerBaseValues, playerBaseCounts,
            playerDesiredValues, playerDesiredCounts,
            message.HasReach, message.Reach);
        return true;
    }

    /// <summary>从 Reliable 载荷字节解码一次容器编辑请求。</summary>
    public static bool TryDecodeContainerEdit(byte[] payload, out ContainerEditRequestData request, out string? error)
    {
        request = default;
        error = null;
        if (payload == null || payload.Length == 0)
        {
            error = "载荷为空";
            return false;
        }
        ContainerEditRequest message;
        try
        {
            message = ContainerEditRequest.Parser.ParseFrom(payload);
        }
        catch (Exception exception)
        {
            error = "解析 ContainerEditRequest 失败：" + exception.GetType().Name + " " + exception.Message;
            return false;
        }
        return TryConvertContainerEdit(message, out request, out error);
    }

    /// <summary>编码权威结果（宿主侧用）。</summary>
    public static ContainerEditResult EncodeContainerEditResult(in ContainerEditResultData result)
    {
        return new ContainerEditResult
        {
            Sequence = result.Sequence,
            Accepted = result.Accepted,
            Reason = result.Reason ?? string.Empty,
            Revision = result.Revision,
            ContainerKind = (ContainerKind)result.ContainerKind
        };
    }

    /// <summary>编码为字节。</summary>
    public static byte[] EncodeContainerEditResultBytes(in ContainerEditResultData result)
    {
        return EncodeContainerEditResult(in result).ToByteArray();
    }

    /// <summary>校验并转换一个已解析的 ContainerEditResult。</summary>
    public static bool TryConvertContainerEditResult(ContainerEditResult message, out ContainerEditResultData result, out string? error)
    {
        result = default;
        error = null;
        if (message == null)
        {
            error = "ContainerEditResult 为空";
            return false;
        }
        int kind = (int)message.ContainerKind;
        // As with ContainerState, kind 0 fails here, unlike BlockUseResult where it is allowed.
        if (!ContainerKinds.IsContainer(kind))
        {
            error = "container_kind 非法：" + kind;
            return false;
        }
        // Same rule as TryConvertResult: a rejection must carry a reason.
        if (!message.Accepted && string.IsNullOrEmpty(message.Reason))
        {
            error = "accepted=false 但没有拒绝原因";
            return false;
        }
        result = new ContainerEditResultData(message.Sequence, message.Accepted, message.Reason, message.Revision, kind);
        return true;
    }

    /// <summary>从 Reliable 载荷字节解码权威结果。</summary>
    public static bool TryDecodeContainerEditResult(byte[] payload, out ContainerEditResultData result, out string? error)
    {
        result = default;
        error = null;
        if (payload == null || payload.Length == 0)
        {
            error = "载荷为空";
            return false;
        }
        ContainerEditResult message;
        try
        {
            message = ContainerEditResult.Parser.ParseFrom(payload);
        }
        catch (Exception exception)
        {
            error = "解析 ContainerEditResult 失败：" + exception.GetType().Name + " " + exception.Message;
            return false;
        }
        return TryConvertContainerEditResult(message, out result, out error);
    }

    /// <summary>
    /// 把协议的两个 int 列表拷成定长数组。陌生服务端理论上可以发不等长的列表，
    /// 宿主侧只按 <see cref="Math.Min"/> 循环也不会越界，但经过这里会被拒掉，
    /// 语义与"槽位协议必须严格"一致。
    /// </summary>
    public static bool TryCopySlots(IList<int> values, IList<int> counts, out int[] outValues, out int[] outCounts, out string? error)
    {
        // On failure both outputs are empty arrays, never null.
        outValues = Array.Empty<int>();
        outCounts = Array.Empty<int>();
        error = null;
        if (values == null || counts == null)
        {
            error = "槽位数组为空";
            return false;
        }
        // Lengths are compared before the cap, so MaxSlots limits each value/count pair to 4096
        // entries.
        if (values.Count != counts.Count)
        {
            error = "value/count 长度不一致（" + values.Count + "/" + counts.Count + "）";
            return false;
        }
        if (values.Count > MaxSlots)
        {
            error = "槽位数超限（" + values.Count + " > " + MaxSlots + "）";
            return false;
        }
        // All slots are validated before anything is copied; per slot the order is negative count,
        // negative value, then pairing. Example: value 5 with count 0, or value 0 with count 3,
        // fails as a mismatch; value 0 with count 0 is an empty slot and passes.
        for (int i = 0; i < values.Count; i++)
        {
            if (counts[i] < 0)
            {
                error = "槽位 " + i + " 数量为负：" + counts[i];
                return false;
            }
            if (values[i] < 0)
            {
                error = "槽位 " + i + " 值为负：" + values[i];
                return false;
            }
            // 线格式一致性：0 数量必须配 0 值（空槽），0 值必须配 0 数量。
            if ((counts[i] == 0) != (values[i] == 0))
            {
                error = "槽位 " + i + " value/count 不一致（value=" + values[i] + " count=" + counts[i] + "）";
                return false;
            }
        }
        // Fresh arrays are filled only after every slot passed, so a failed call never returns
        // partial data.
        outValues = new int[values.Count];
        outCounts = new int[counts.Count];
        for (int i = 0; i < values.Count; i++)
        {
            outValues[i] = values[i];
            outCounts[i] = counts[i];
        }
        return true;
    }

    /// <summary>
    /// 累加一份 value+count 槽位到 <c>internalValue → 总数量</c>。<b>数量用 long</b>的原因：两份清单
    /// 合并为"全局物品变化量"时可能把同一种物品加到数百万，int 累加会溢出，使对不上的编辑被放行。
    /// </summary>
    public static void AccumulateItems(int[] values, int[] counts, Dictionary<int, long> target)
    {
        // Iterates over the shorter array and treats a null array as length zero, so mismatched
        // input is tolerated here rather than rejected.
        int n = Math.Min(values != null ? values.Length : 0, counts != null ? counts.Length : 0);
        for (int i = 0; i < n; i++)
        {
            // Empty slots and non-positive counts add nothing.
            if (counts[i] > 0 && values[i] != 0)
            {
                // A missing key leaves have at 0, so the first occurrence inserts its count.
                // Example: values [7, 7, 0] with counts [3, 2, 0] adds 5 to the total for 7 and
                // skips the third slot.
                target.TryGetValue(values[i], out long have);
                target[values[i]] = have + counts[i];
            }
        }
    }

    private static bool IsFinite(float value)
    {
        // Rejects NaN and both infinities; the range checks alone would miss NaN, since every
        // comparison with NaN is false.
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>给测试断言用：返回非空槽位数与总槽位数。</summary>
    public static string DescribeSlots(int[] values, int[] counts)
    {
        // Same shorter-length rule as AccumulateItems. Example: values [1, 0, 2] with counts [5,
        // 0, 1] gives "3 slots, 2 non-empty".
        int n = Math.Min(values != null ? values.Length : 0, counts != null ? counts.Length : 0);
        int nonEmpty = 0;
        for (int i = 0; i < n; i++)
        {
            if (counts[i] > 0)
            {
                nonEmpty++;
            }
        }
        return n.ToString(CultureInfo.InvariantCulture) + " slots, "
            + nonEmpty.ToString(CultureInfo.InvariantCulture) + " non-empty";
    }
}
