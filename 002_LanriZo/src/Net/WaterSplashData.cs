/*
 * Immutable value types that carry one water splash and one splash event between the codec, the
 * relay planner and the presentation policy.
 */
using Engine;

namespace LanriZo.Net
{
    /// <summary>
    /// 一圈水波的数据：落点、大小和是否带声音。
    /// </summary>
    public readonly struct WaterSplashData
    {
        public WaterSplashData(Vector3 position, bool large, bool sound)
        {
            Position = position;
            Large = large;
            Sound = sound;
        }

        public Vector3 Position { get; }
        public bool Large { get; }
        public bool Sound { get; }

        public string Describe()
        {
            // Coordinates print with two decimals, followed by large or small and then sound or
            // silent.
            return "splash@(" + Position.X.ToString("F2") + "," + Position.Y.ToString("F2") + "," + Position.Z.ToString("F2") + ")" +
                (Large ? " large" : " small") +
                (Sound ? " sound" : " silent");
        }
    }

    /// <summary>
    /// 一次水波事件：服务端时刻、事件 ID 和其中全部水波。
    /// </summary>
    public readonly struct WaterSplashEventData
    {
        public WaterSplashEventData(long serverTickMs, uint eventId, WaterSplashData[] splashes)
        {
            ServerTickMs = serverTickMs;
            EventId = eventId;
            // Only this constructor swaps null for an empty array. A
            // default(WaterSplashEventData), which the decoders output on failure, still has
            // Splashes null.
            Splashes = splashes ?? System.Array.Empty<WaterSplashData>();
        }

        public long ServerTickMs { get; }
        public uint EventId { get; }
        public WaterSplashData[] Splashes { get; }

        public string Describe()
        {
            return "id=" + EventId + " tick=" + ServerTickMs + " splashes=" + Splashes.Length;
        }
    }
}
