/*
 * Converts batches of creature records to and from the Protobuf CreatureState message. Encode
 * copies each entry's action and record fields into wire records and writes the header version,
 * tick, flags and snapshot id. TryDecode parses the bytes, catching any parser exception, and
 * passes the message to TryConvert. TryConvert checks the version, record count, action, key and
 * numeric fields. The first invalid record fails the whole batch, leaving batch null and a text
 * reason. CreatureBatch exposes the two header flag bits as properties.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Protocol.Creature;

namespace LanriZo.Creatures;

/// <summary>
/// 生物同步协议的 Protobuf 序列化/反序列化与类型化描述。
///
/// <para>生物事件(订阅/重订阅下发)的载荷。它要往返的 <see cref="CreatureSyncAction"/> 与
/// <see cref="CreatureStateRecord"/> 都是**强类型**的(Engine 向量 + 强类型动作):本文件是
/// 它们与 Protobuf 线路类型之间的**唯一**转换点。载荷是 Protobuf
/// <c>CreatureState</c>,字节序遵循 protobuf 规范。</para>
///
/// <para>任何不合法载荷都作为**失败**返回(截断、未知版本、畸形子结构、非有限数值),绝不传播原始
/// 反序列化异常:丢包/损坏只会换来下一拍的全量快照,
/// 解析失败必须可降级而不是炸掉读取循环。</para>
/// </summary>
public static class CreatureSyncCodec
{
	/// <summary>当前生物同步协议版本。</summary>
	public const byte Version = 1;

	/// <summary>
	/// 单批记录数上限:大世界由发送端按它分片成多批发送。
	/// </summary>
	public const int MaxRecordsPerBatch = 64;

	/// <summary>
	/// 打包方标志:这一拍带的是**全量快照**(订阅/重订阅下发)。设置它的拍携带确切快照覆盖
	///(含空快照:表示"保留集合为空")。
	/// </summary>
	public const byte FlagFullSnapshot = 0x01;

	/// <summary>
	/// 打包方标志:这是分片快照**序列的最后一片**。中间片只覆盖自己那部分 key(缺失保留既有复制体)。
	/// </summary>
	public const byte FlagLastBatch = 0x02;

	/// <summary>
	/// 编码一批生物记录。载荷内容由调用方的**分配器**决定(见 [CreatureManager]):
	/// 单世界快照 = 整个兴趣集合,多世界快照 = 该世界发送给该客户端的那一份。
	/// <paramref name="flags"/> 是 [FlagFullSnapshot] / [FlagLastBatch] 的组合。
	/// 即使 <paramref name="entries"/> 为空也产出合法载荷(表示
	///"没有任何生物镜像该客户端")。
	/// </summary>
	public static byte[] Encode(IReadOnlyList<CreatureSyncEntry> entries, int serverTick, byte flags, int snapshotId)
	{
		LanriZo.Protocol.Creature.CreatureState message = new LanriZo.Protocol.Creature.CreatureState
		{
			Version = Version,
			ServerTick = serverTick,
			Flags = flags,
			SnapshotId = snapshotId,
		};

		// A null list encodes like an empty one: a valid message with no records.
		int count = entries == null ? 0 : entries.Count;
		for (int index = 0; index < count; index++)
		{
			CreatureSyncEntry entry = entries[index];
			CreatureStateRecord record = entry.Record;
			LanriZo.Protocol.Creature.CreatureRecord protoRecord = new LanriZo.Protocol.Creature.CreatureRecord
			{
				Action = (LanriZo.Protocol.Creature.CreatureAction)(int)entry.Action,
				Key = record.Key,
				TemplateName = string.IsNullOrWhiteSpace(record.TemplateName) ? string.Empty : record.TemplateName,
				Position = new LanriZo.Protocol.Creature.Vec3 { X = record.Position.X, Y = record.Position.Y, Z = record.Position.Z },
				Rotation = new LanriZo.Protocol.Creature.Quat { X = record.Rotation.X, Y = record.Rotation.Y, Z = record.Rotation.Z, W = record.Rotation.W },
				Velocity = new LanriZo.Protocol.Creature.Vec3 { X = record.Velocity.X, Y = record.Velocity.Y, Z = record.Velocity.Z },
				Health = record.Health,
				SpawnProgress = record.SpawnProgress,
				SpawnDuration = record.SpawnDuration,
				LookAngles = new LanriZo.Protocol.Creature.Vec2 { X = record.LookAngles.X, Y = record.LookAngles.Y },
				Activity = (byte)record.Activity,
				FeedOrder = record.FeedOrder,
				Grounded = record.Grounded,
				IsDigIn = record.IsDigIn,
				MaxDigIn = record.MaxDigIn,
				IsBend = record.IsBend,
				FlyOrder = record.HasFlyOrder
					? new LanriZo.Protocol.Creature.Vec3 { X = record.FlyOrder.X, Y = record.FlyOrder.Y, Z = record.FlyOrder.Z }
					: null,
				HasFlyOrder = record.HasFlyOrder,
				Shapeshifting = record.Shapeshifting,
			};
			message.Records.Add(protoRecord);
		}

		return message.ToByteArray();
	}

	/// <summary>
	/// 尝试把一段载荷解码为生物记录批。任何形状不合法(截断、未知版本、畸形子结构、
	/// 非有限数值)都返回 <c>false</c>(失败 + 可读原因),**绝不传播原始反序列化异常**。
	/// 输入端必须按畸形载荷设计,解析失败 = 可降级(下一拍全量快照会自愈),不能炸掉读取循环。
	/// </summary>
	/// <remarks>
	/// 返回批而不是裸 count:批内记录集合**不天然等于完整权威快照**——[FlagFullSnapshot] 批携带
	/// 确切快照覆盖,非全量批只折叠到保留集合(
	/// 见 <see cref="CreatureManager.ApplyStateBatch"/>)。
	/// </remarks>
	public static bool TryDecode(byte[] payload, out CreatureBatch? batch, out string reason)
	{
		batch = null;
		reason = string.Empty;

		if (payload == null || payload.Length == 0)
		{
			reason = "载荷为空";
			return false;
		}

		LanriZo.Protocol.Creature.CreatureState message;
		try
		{
			// Any exception from parsing becomes a false return with its type and message in the
			// reason.
			message = LanriZo.Protocol.Creature.CreatureState.Parser.ParseFrom(payload);
		}
		catch (Exception error)
		{
			reason = "载荷截断/格式错误：" + error.GetType().Name + " " + error.Message;
			return false;
		}

		return TryConvert(message, out batch, out reason);
	}

	/// <summary>
	/// 把已解析的协议消息转换为生物记录批。
	/// </summary>
	public static bool TryConvert(LanriZo.Protocol.Creature.CreatureState message, out CreatureBatch? batch, out string reason)
	{
		batch = null;
		reason = string.Empty;

		if (message == null)
		{
			reason = "消息为 null";
			return false;
		}

		if (message.Version != Version)
		{
			reason = "载荷版本不支持：" + message.Version + "（本端 " + Version + "）";
			return false;
		}

		int count = message.Records.Count;
		// This decode limit is 1024, separate from the 64-record batch size used when sending.
		if (count > 1024)
		{
			reason = "记录数超限：" + count;
			return false;
		}

		CreatureBatch result = new CreatureBatch
		{
			ServerTick = message.ServerTick,
			Flags = (byte)message.Flags,
			SnapshotId = message.SnapshotId,
		};
		for (int index = 0; index < count; index++)
		{
			LanriZo.Protocol.Creature.CreatureRecord protoRecord = message.Records[index];
			// The cast happens before validation, but the value is only used after all three known
			// actions are checked below.
			CreatureSyncAction action = (CreatureSyncAction)(byte)(int)protoRecord.Action;
			if (protoRecord.Action != LanriZo.Protocol.Creature.CreatureAction.Add
				&& protoRecord.Action != LanriZo.Protocol.Creature.CreatureAction.Update
				&& protoRecord.Action != LanriZo.Protocol.Creature.CreatureAction.Remove)
			{
				reason = "未知动作：" + (int)protoRecord.Action;
				return false;
			}

			CreatureStateRecord record = new CreatureStateRecord
			{
				Key = protoRecord.Key,
			};
			// Remove 不带状态（key + 删除动作足够）
			if (action != CreatureSyncAction.Remove)
			{
				// 网络 key 约定:主机分配的正整数 id
				if (record.Key <= 0)
				{
					reason = "记录 key 非法：" + record.Key + "（网络键必须是主机分配的正整数 id）";
					return false;
				}
				record.TemplateName = protoRecord.TemplateName ?? string.Empty;
				// Position, rotation and velocity are required. Look angles and fly order may be
				// absent and default to zero.
				if (protoRecord.Position == null || protoRecord.Rotation == null || protoRecord.Velocity == null)
				{
					reason = "记录 key=" + record.Key + " 缺少 position/rotation/velocity";
					return false;
				}
				record.Position = new Vector3(protoRecord.Position.X, protoRecord.Position.Y, protoRecord.Position.Z);
				record.Rotation = new Quaternion(protoRecord.Rotation.X, protoRecord.Rotation.Y, protoRecord.Rotation.Z, protoRecord.Rotation.W);
				record.Velocity = new Vector3(protoRecord.Velocity.X, protoRecord.Velocity.Y, protoRecord.Velocity.Z);
				record.Health = protoRecord.Health;
				// Spawn progress is floored at 0 and spawn duration is clamped to 0 to 60. A
				// non-finite value becomes 0 instead of failing the batch.
				record.SpawnProgress = float.IsFinite(protoRecord.SpawnProgress) ? MathUtils.Max(0f, protoRecord.SpawnProgress) : 0f;
				record.SpawnDuration = float.IsFinite(protoRecord.SpawnDuration) ? MathUtils.Clamp(protoRecord.SpawnDuration, 0f, 60f) : 0f;
				record.LookAngles = protoRecord.LookAngles == null
					? Vector2.Zero
					: new Vector2(protoRecord.LookAngles.X, protoRecord.LookAngles.Y);
				if (!float.IsFinite(record.LookAngles.X) || !float.IsFinite(record.LookAngles.Y))
				{
					reason = "记录 key=" + record.Key + " 的 look_angles 含非有限数值";
					return false;
				}
				// Only the low 6 bits of activity are kept. For example, 0x45 becomes 0x05.
				record.Activity = (CreatureActivity)(byte)(protoRecord.Activity & 0x3f);
				record.FeedOrder = protoRecord.FeedOrder;
				record.Grounded = protoRecord.Grounded;
				record.IsDigIn = protoRecord.IsDigIn;
				// Dig depth is clamped to 0 to 10, and a non-finite value becomes 0.
				record.MaxDigIn = float.IsFinite(protoRecord.MaxDigIn) ? MathUtils.Clamp(protoRecord.MaxDigIn, 0f, 10f) : 0f;
				record.IsBend = protoRecord.IsBend;
				record.HasFlyOrder = protoRecord.HasFlyOrder;
				record.FlyOrder = protoRecord.FlyOrder == null
					? Vector3.Zero
					: new Vector3(protoRecord.FlyOrder.X, protoRecord.FlyOrder.Y, protoRecord.FlyOrder.Z);
				record.Shapeshifting = protoRecord.Shapeshifting;
				// Non-finite position, rotation, velocity, fly order or health fails the batch
				// instead of being clamped.
				if (!IsFinite(record.Position) || !IsFinite(record.Rotation) || !IsFinite(record.Velocity)
					|| !IsFinite(record.FlyOrder) || !float.IsFinite(record.Health))
				{
					reason = "记录 key=" + record.Key + " 含非有限数值";
					return false;
				}
			}
			else if (record.Key <= 0)
			{
				reason = "删除记录 key 非法：" + record.Key + "（网络键必须是主机分配的正整数 id）";
				return false;
			}

			result.Entries.Add(new CreatureSyncEntry(action, record));
		}

		batch = result;
		return true;
	}

	private static bool IsFinite(Vector3 value)
	{
		return float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
	}

	private static bool IsFinite(Quaternion value)
	{
		return float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z) && float.IsFinite(value.W);
	}

	/// <summary>解码后的一个生物记录批（头字段 + 条目列表）。</summary>
	public sealed class CreatureBatch
	{
		public int ServerTick;
		public byte Flags;
		/// <summary>快照块 id。</summary>
		public int SnapshotId;

		/// <summary>
		/// Both bits can be set together. For example, flags 0x03 mark a full snapshot that is also
		/// the last piece.
		/// </summary>
		public bool IsFullSnapshot => (Flags & FlagFullSnapshot) != 0;
		public bool IsLastBatch => (Flags & FlagLastBatch) != 0;

		public readonly List<CreatureSyncEntry> Entries = new List<CreatureSyncEntry>();
	}
}
