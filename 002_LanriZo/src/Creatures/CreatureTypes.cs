/*
 * Carries the data used for creature synchronization: a mutable per-creature state record, a
 * client's interest region given as a centre and radius, and an immutable entry that pairs a sync
 * action with a record. Clone produces a new record with every field copied, so its value fields
 * can change without touching the source. The sync entry holds the record reference it was given,
 * not a copy.
 */
using Engine;
using Engine.Serialization;
using Game;
using GameEntitySystem;

namespace LanriZo.Creatures
{
    /// <summary>生物同步状态记录。</summary>
    public sealed class CreatureStateRecord
    {
        /// <summary>
        /// Opaque reference carried with the record; Clone copies the reference itself, so the
        /// clone and its source share the same object.
        /// </summary>
        public object Token;

        public int Key;

        /// 实体模板名称。
        public string TemplateName = string.Empty;

        public Vector3 Position;

        /// <summary>
        /// Defaults to identity so a freshly created record holds a usable rotation rather than the
        /// all-zero quaternion a struct default would give.
        /// </summary>
        public Quaternion Rotation = Quaternion.Identity;

        public Vector3 Velocity;

        public float Health = 1f;

        public float SpawnProgress;

        public float SpawnDuration;

        public Vector2 LookAngles;

        public bool FeedOrder;

        public bool Grounded;

        public bool IsDigIn;

        public float MaxDigIn;

        public bool IsBend;

        public Vector3 FlyOrder;

        public bool HasFlyOrder;

        public bool Shapeshifting;

        public CreatureActivity Activity = CreatureActivity.None;

        /// Activity 的线路掩码（0..63）。
        public const uint ActivityWireMask = 0x3FU;

        public CreatureStateRecord Clone()
        {
            // Copies every field into a new record; a null TemplateName becomes empty, so the
            // clone's name is never null even when the source's is.
            return new CreatureStateRecord
            {
                Token = Token,
                Key = Key,
                TemplateName = TemplateName ?? string.Empty,
                Position = Position,
                Rotation = Rotation,
                Velocity = Velocity,
                Health = Health,
                SpawnProgress = SpawnProgress,
                SpawnDuration = SpawnDuration,
                LookAngles = LookAngles,
                FeedOrder = FeedOrder,
                Grounded = Grounded,
                IsDigIn = IsDigIn,
                MaxDigIn = MaxDigIn,
                IsBend = IsBend,
                FlyOrder = FlyOrder,
                HasFlyOrder = HasFlyOrder,
                Shapeshifting = Shapeshifting,
                Activity = Activity,
            };
        }
    }

    /// <summary>客户端的生物兴趣范围（中心与半径）。</summary>
    public readonly struct CreatureRegion
    {
        public CreatureRegion(int clientId, Vector3 position, float radius)
        {
            ClientId = clientId;
            Position = position;
            Radius = radius;
        }

        public int ClientId { get; }
        public Vector3 Position { get; }
        public float Radius { get; }
    }

    /// <summary>主机发往客户端的生物同步条目。</summary>
    public readonly struct CreatureSyncEntry
    {
        /// <summary>
        /// Stores the record reference as given, so later changes to that record are visible
        /// through this entry.
        /// </summary>
        public CreatureSyncEntry(CreatureSyncAction action, CreatureStateRecord record)
        {
            Action = action;
            Record = record;
        }

        public CreatureSyncAction Action { get; }
        public CreatureStateRecord Record { get; }
    }
}
