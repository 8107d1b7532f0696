/*
 * A read-only snapshot of one peer: its id, kind, name, channel state, liveness flag and
 * statistics, all fixed at construction. No member changes any of them afterward.
 */
namespace LanriZo.Net
{
    /// <summary>
    /// 可观测的对端只读信息。
    /// </summary>
    public readonly struct PeerInfo
    {
        public PeerInfo(int id, ClientKind kind, string name, ChannelState state, bool alive, ChannelStats stats)
        {
            Id = id;
            Kind = kind;
            Name = name;
            State = state;
            Alive = alive;
            Stats = stats;
        }

        public int Id { get; }

        public ClientKind Kind { get; }

        public string Name { get; }

        public ChannelState State { get; }

        public bool Alive { get; }

        public ChannelStats Stats { get; }
    }
}
