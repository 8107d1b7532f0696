/*
 * Immutable record of one weapon fire event, with Describe giving a single-line form for logs.
 */
using Engine;

namespace LanriZo.Net
{
    /// <summary>
    /// 一发弹药的射击事件：发射方、服务端时刻、事件 ID、种类、位置、方向和是否哑火。
    /// </summary>
    public readonly struct WeaponFireEventData
    {
        public WeaponFireEventData(int clientId, long serverTick, uint eventId,
            int kind, Vector3 position, Vector3 direction, bool misfire)
        {
            ClientId = clientId;
            ServerTick = serverTick;
            EventId = eventId;
            Kind = kind;
            Position = position;
            Direction = direction;
            Misfire = misfire;
        }

        public int ClientId { get; }
        public long ServerTick { get; }
        public uint EventId { get; }
        public int Kind { get; }
        public Vector3 Position { get; }
        public Vector3 Direction { get; }
        public bool Misfire { get; }

        public string Describe()
        {
            // Prints the kind through ProjectileFireKinds.Name and the position with two decimals,
            // leaves Direction out, and adds misfire only when Misfire is true.
            return
                "id=" + EventId +
                " tick=" + ServerTick +
                " client=" + ClientId +
                " kind=" + ProjectileFireKinds.Name(Kind) +
                " pos=(" + Position.X.ToString("F2") + "," + Position.Y.ToString("F2") + "," + Position.Z.ToString("F2") + ")" +
                (Misfire ? " misfire" : string.Empty);
        }
    }
}
