/*
 * Defines the plain data exchanged for block use and container edits: integer codes for container
 * kinds and use actions, a key made of position plus kind, request and result records, and
 * snapshots of container slots and of furnace state. Request records get their sequence later
 * through WithSequence, which rebuilds the value with every other field unchanged. The snapshot
 * SameValues checks compare contents and gameplay values but never revision. Constructors that
 * take arrays or a reason string replace null with an empty value, so readers of these records
 * need no null checks.
 */
using System;

namespace LanriZo.Net
{
    /// <summary>
    /// 容器互动的协议常量与小型数据模型。
    /// 只使用原始类型和框架数组；不引用 Survivalcraft 世界/渲染类型，便于专用服务端和单元测试复用。
    /// </summary>
    public static class ContainerKinds
    {
        /// <summary>
        /// None (0) is a named code but not a container: IsContainer, and therefore
        /// ContainerKey.IsValid, reject it.
        /// </summary>
        public const int None = 0;
        public const int CraftingTable = 1;
        public const int Chest = 2;
        public const int Furnace = 3;
        public const int Dispenser = 4;

        public static bool IsContainer(int kind) =>
            kind == CraftingTable || kind == Chest || kind == Furnace || kind == Dispenser;

        /// <summary>
        /// Known kinds and None get fixed names; any other code prints as unknown(n), so logs stay
        /// readable for bad input.
        /// </summary>
        public static string Name(int kind)
        {
            switch (kind)
            {
                case CraftingTable: return "crafting-table";
                case Chest: return "chest";
                case Furnace: return "furnace";
                case Dispenser: return "dispenser";
                case None: return "none";
                default: return "unknown(" + kind + ")";
            }
        }
    }

    /// <summary>方块使用动作的协议编号。</summary>
    public static class BlockUseActions
    {
        public const int Interact = 0;
        public const int Close = 1;
        /// <summary>在（可选）指向的方块上使用手中物品。</summary>
        public const int HandItemUse = 2;

        /// <summary>
        /// Only 0, 1 and 2 are valid. Name below maps every code other than 2 and 1 to interact,
        /// invalid codes included, so a logged name alone does not show whether the code was valid.
        /// </summary>
        public static bool IsValid(int action) => action == Interact || action == Close || action == HandItemUse;

        /// <summary>动作的可读名称（用于日志与描述）。</summary>
        public static string Name(int action) => action switch
        {
            HandItemUse => "hand-item-use",
            Close => "close",
            _ => "interact",
        };
    }

    /// <summary>
    /// 一次容器保存所针对的世界容器身份。
    ///
    /// 身份由坐标与容器种类组成；方块数据不属于身份，
    /// 因为同一世界位置必须保持唯一的修订线。
    /// </summary>
    public readonly struct ContainerKey : IEquatable<ContainerKey>
    {
        public ContainerKey(int x, int y, int z, int kind)
        {
            X = x;
            Y = y;
            Z = z;
            Kind = kind;
        }

        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public int Kind { get; }

        public bool IsValid => ContainerKinds.IsContainer(Kind);

        /// <summary>
        /// All four fields take part, so the same position with a different kind is a different
        /// key.
        /// </summary>
        public bool Equals(ContainerKey other) =>
            X == other.X && Y == other.Y && Z == other.Z && Kind == other.Kind;

        public override bool Equals(object obj) => obj is ContainerKey other && Equals(other);

        /// <summary>
        /// Uses a multiply-by-397 then xor mix, with overflow wrapping under unchecked, and xors in
        /// Kind*31 last. For (1,2,3,Chest): 1*397^2=399, 399*397^3=158400, 158400^62=158462.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = X;
                hash = (hash * 397) ^ Y;
                hash = (hash * 397) ^ Z;
                return hash ^ (Kind * 31);
            }
        }

        /// <summary>
        /// Produces x,y,z:name, e.g. 1,2,3:chest.
        /// </summary>
        public string Describe() => X + "," + Y + "," + Z + ":" + ContainerKinds.Name(Kind);
    }

    /// <summary>
    /// 方块使用请求所需的数据。
    ///
    /// Sequence 在通过传输端点发送前由编解码器或传输封装填入。
    /// 击中信息仍会被保留，以便服务端检查客户端计算时所处的局部世界状态。
    /// </summary>
    public readonly struct BlockUseRequestData
    {
        /// <summary>
        /// Reach defaults to absent, so callers that have no reach value can leave out both
        /// trailing arguments.
        /// </summary>
        public BlockUseRequestData(long sequence, int x, int y, int z, int face,
            int contents, int action, float rayX, float rayY, float rayZ,
            float directionX, float directionY, float directionZ,
            bool hasReach = false, float reach = 0f)
        {
            Sequence = sequence;
            X = x;
            Y = y;
            Z = z;
            Face = face;
            Contents = contents;
            Action = action;
            RayX = rayX;
            RayY = rayY;
            RayZ = rayZ;
            DirectionX = directionX;
            DirectionY = directionY;
            DirectionZ = directionZ;
            HasReach = hasReach;
            Reach = reach;
        }

        public long Sequence { get; }
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public int Face { get; }
        public int Contents { get; }
        public int Action { get; }
        public float RayX { get; }
        public float RayY { get; }
        public float RayZ { get; }
        public float DirectionX { get; }
        public float DirectionY { get; }
        public float DirectionZ { get; }
        /// <summary>客户端报告的触及距离；未知时（旧封装/旧客户端）HasReach 为 false。</summary>
        public bool HasReach { get; }
        public float Reach { get; }

        /// <summary>
        /// Returns a copy with only Sequence replaced; the original readonly struct is unchanged.
        /// </summary>
        public BlockUseRequestData WithSequence(long sequence) => new BlockUseRequestData(sequence, X, Y, Z,
            Face, Contents, Action, RayX, RayY, RayZ, DirectionX, DirectionY, DirectionZ, HasReach, Reach);

        public string Describe() => BlockUseActions.Name(Action) + " @" + X + "," + Y + "," + Z +
            " face=" + Face + " contents=" + Contents + " seq=" + Sequence;
    }

    /// <summary>
    /// 带着已验证上下文返回的方块使用结果。
    /// 动作/类型/坐标让客户端处理器无须再维护并行的待办记录即可关联回执。
    /// </summary>
    public readonly struct BlockUseResultData
    {
        public BlockUseResultData(long sequence, bool accepted, string reason,
            int action, int containerKind, int x, int y, int z)
        {
            Sequence = sequence;
            Accepted = accepted;
            // A null reason becomes empty, so logs and comparisons need no null check.
            Reason = reason ?? string.Empty;
            Action = action;
            ContainerKind = containerKind;
            X = x;
            Y = y;
            Z = z;
        }

        public long Sequence { get; }
        public bool Accepted { get; }
        public string Reason { get; }
        public int Action { get; }
        public int ContainerKind { get; }
        public int X { get; }
        public int Y { get; }
        public int Z { get; }

        /// <summary>
        /// True only for an accepted Interact on a known container kind. Close and HandItemUse
        /// results never open one, even when ContainerKind is set.
        /// </summary>
        public bool OpensContainer => Accepted && Action == BlockUseActions.Interact
            && ContainerKinds.IsContainer(ContainerKind);
    }

    /// <summary>
    /// 已验证的容器槽位状态/重播。
    ///
    /// Values 与 Counts 使用与 ArrayContainer 相同的整数形态
    /// （方块值；剩余数量）。
    /// </summary>
    public sealed class ContainerStateData
    {
        public const int MaxSlots = 4096;

        public ContainerStateData(int x, int y, int z, int containerKind, int revision,
            int[] values, int[] counts)
        {
            X = x;
            Y = y;
            Z = z;
            ContainerKind = containerKind;
            Revision = revision;
            // Null arrays become empty, so SlotsCount is then 0 and the comparison and Describe
            // helpers never dereference null.
            Values = values ?? System.Array.Empty<int>();
            Counts = counts ?? System.Array.Empty<int>();
        }

        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public int ContainerKind { get; }
        public int Revision { get; }
        public int[] Values { get; }
        public int[] Counts { get; }

        public ContainerKey Key => new ContainerKey(X, Y, Z, ContainerKind);
        /// <summary>
        /// Arrays of different length are tolerated: the slot count is the shorter length, so 27
        /// values and 20 counts give 20.
        /// </summary>
        public int SlotsCount => Math.Min(Values.Length, Counts.Length);

        /// <summary>客户端可据此跳过针对同一有效库存的重复 GUI 同步。</summary>
        public bool SameValues(in ContainerStateData other)
        {
            // Compares only the slot arrays. Position, kind and revision are ignored, so the same
            // inventory under a newer revision still counts as the same.
            return other != null && SameArrays(Values, other.Values) && SameArrays(Counts, other.Counts);
        }

        /// <summary>
        /// Passing null never matches, because the stored arrays are never null.
        /// </summary>
        public bool SameValues(int[] values, int[] counts) =>
            SameArrays(Values, values) && SameArrays(Counts, counts);

        public static bool SameArrays(int[] a, int[] b)
        {
            // Two nulls are equal through the reference check. One null, or different lengths,
            // return false before any element is read.
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        public int NonEmptySlots
        {
            get
            {
                // Counts every positive entry in Counts, regardless of how long Values is.
                int count = 0;
                for (int i = 0; i < Counts.Length; i++)
                {
                    if (Counts[i] > 0) count++;
                }
                return count;
            }
        }

        public string Describe()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(Key.Describe()).Append(" rev=").Append(Revision)
                .Append(" slots=").Append(SlotsCount);
            int shown = 0;
            // Lists at most six non-empty slots, in index order and within SlotsCount, to keep log
            // lines short.
            for (int i = 0; i < SlotsCount && shown < 6; i++)
            {
                if (Counts[i] <= 0) continue;
                builder.Append(" [").Append(i).Append("]=").Append(Values[i])
                    .Append("x").Append(Counts[i]);
                shown++;
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Server-authoritative furnace UI state. Position and contents are semantic world identity;
    /// heat, fuel and progress are gameplay state and are intentionally excluded from identity.
    ///
    /// CellValue uses Survivalcraft's object-code representation: low 10 bits are the block
    /// contents and the bits from 14 upward are the furnace's block data. For the vanilla furnace block,
    /// contents 64 means unlit while 65 means lit.
    /// </summary>
    public sealed class FurnaceStateData
    {
        public const int UnlitContents = 64;
        public const int LitContents = 65;
        public const int MaxCellData = 15;
        public const float MaxHeatLevel = 1000000f;
        public const float MaxFireTimeRemaining = 1000000f;

        public FurnaceStateData(int x, int y, int z, int revision,
            float heatLevel, float smeltingProgress, float fireTimeRemaining, int cellValue)
        {
            X = x;
            Y = y;
            Z = z;
            Revision = revision;
            HeatLevel = heatLevel;
            SmeltingProgress = smeltingProgress;
            FireTimeRemaining = fireTimeRemaining;
            CellValue = cellValue;
        }

        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public int Revision { get; }
        public float HeatLevel { get; }
        public float SmeltingProgress { get; }
        public float FireTimeRemaining { get; }
        public int CellValue { get; }

        public int Contents => CellValue & 1023;
        /// <summary>
        /// Takes bits 14 and up with an unsigned shift. For example, 65 | 3&lt;&lt;14 = 49217 gives
        /// Contents 65 (lit) and Data 3.
        /// </summary>
        public int Data => CellValue >>> 14;
        public bool Lit => Contents == LitContents;
        public ContainerKey Key => new ContainerKey(X, Y, Z, ContainerKinds.Furnace);

        /// <summary>
        /// Compares position and all gameplay values but not Revision. The float fields use ==, so
        /// a NaN in either snapshot makes them compare unequal.
        /// </summary>
        public bool SameValues(FurnaceStateData other) => other != null
            && X == other.X && Y == other.Y && Z == other.Z
            && HeatLevel == other.HeatLevel
            && SmeltingProgress == other.SmeltingProgress
            && FireTimeRemaining == other.FireTimeRemaining
            && CellValue == other.CellValue;

        /// <summary>
        /// The same value comparison without position or revision.
        /// </summary>
        public bool SameValues(float heatLevel, float smeltingProgress,
            float fireTimeRemaining, int cellValue) =>
            HeatLevel == heatLevel && SmeltingProgress == smeltingProgress
            && FireTimeRemaining == fireTimeRemaining && CellValue == cellValue;

        /// <summary>
        /// Numbers use the invariant culture and at most three decimals, so 1.23456 prints as 1.235
        /// on any locale.
        /// </summary>
        public string Describe() => Key.Describe() + " rev=" + Revision +
            " heat=" + HeatLevel.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
            " progress=" + SmeltingProgress.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
            " fire=" + FireTimeRemaining.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
            " cell=" + CellValue + " (" + (Lit ? "lit" : "unlit") + ",data=" + Data + ")";
    }

    /// <summary>客户端提交的容器整体写入（按钮操作与 GUI 关闭后也可能改变容器库存）。</summary>
    public readonly struct ContainerEditRequestData
    {
        public ContainerEditRequestData(long sequence, int x, int y, int z, int containerKind, int baseRevision,
            int[] baseValues, int[] baseCounts, int[] desiredValues, int[] desiredCounts,
            int[] playerBaseValues, int[] playerBaseCounts, int[] playerDesiredValues, int[] playerDesiredCounts,
            bool hasReach = false, float reach = 0f)
        {
            Sequence = sequence;
            X = x;
            Y = y;
            Z = z;
            ContainerKind = containerKind;
            BaseRevision = baseRevision;
            // Every array argument may be null and is stored as an empty array instead.
            BaseValues = baseValues ?? System.Array.Empty<int>();
            BaseCounts = baseCounts ?? System.Array.Empty<int>();
            DesiredValues = desiredValues ?? System.Array.Empty<int>();
            DesiredCounts = desiredCounts ?? System.Array.Empty<int>();
            PlayerBaseValues = playerBaseValues ?? System.Array.Empty<int>();
            PlayerBaseCounts = playerBaseCounts ?? System.Array.Empty<int>();
            PlayerDesiredValues = playerDesiredValues ?? System.Array.Empty<int>();
            PlayerDesiredCounts = playerDesiredCounts ?? System.Array.Empty<int>();
            HasReach = hasReach;
            Reach = reach;
        }

        public long Sequence { get; }
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public int ContainerKind { get; }
        public int BaseRevision { get; }
        public int[] BaseValues { get; }
        public int[] BaseCounts { get; }
        public int[] DesiredValues { get; }
        public int[] DesiredCounts { get; }
        public int[] PlayerBaseValues { get; }
        public int[] PlayerBaseCounts { get; }
        public int[] PlayerDesiredValues { get; }
        public int[] PlayerDesiredCounts { get; }
        /// <summary>
        /// 客户端报告的触及距离；未知（旧封装）时 HasReach 为 false。
        /// </summary>
        public bool HasReach { get; }
        public float Reach { get; }
        public ContainerKey Key => new ContainerKey(X, Y, Z, ContainerKind);

        /// <summary>
        /// The same array instances are passed through, so the copy and the original share their
        /// slot arrays.
        /// </summary>
        public ContainerEditRequestData WithSequence(long sequence) => new ContainerEditRequestData(sequence, X, Y, Z,
            ContainerKind, BaseRevision, BaseValues, BaseCounts, DesiredValues, DesiredCounts,
            PlayerBaseValues, PlayerBaseCounts, PlayerDesiredValues, PlayerDesiredCounts, HasReach, Reach);

        /// <summary>
        /// Only the key, base revision and sequence appear; slot arrays are left out of the log
        /// text.
        /// </summary>
        public string Describe() => Key.Describe() + " baseRev=" + BaseRevision + " seq=" + Sequence;
    }

    /// <summary>容器编辑裁决（已接受/拒绝 + 新修订号/错误原因）。</summary>
    public readonly struct ContainerEditResultData
    {
        public ContainerEditResultData(long sequence, bool accepted, string reason, int revision, int containerKind)
        {
            Sequence = sequence;
            Accepted = accepted;
            // A null reason becomes empty, as in BlockUseResultData.
            Reason = reason ?? string.Empty;
            Revision = revision;
            ContainerKind = containerKind;
        }

        public long Sequence { get; }
        public bool Accepted { get; }
        public string Reason { get; }
        public int Revision { get; }
        public int ContainerKind { get; }
    }
}
