/*
 * Join admission contracts: the intent a joining client states, and a decider that answers through
 * a callback instead of a return value.
 */
using System;

namespace LanriZo.Terrain
{
    public enum JoinIntent : uint
    {
        Unspecified = 0,
        FreshJoin = 1,
        Rejoin = 2,
    }

    /// <summary>Decides whether a joining client is admitted.</summary>
    public interface IJoinApprovalDecider
    {
        bool AutoApprove { get; }

        void RequestDecision(int clientId, string name, string identity, Action<bool, string> decided);
    }
}
