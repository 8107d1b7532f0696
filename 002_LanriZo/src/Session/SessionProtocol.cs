using LanriZo.Protocol;

namespace LanriZo.Session
{
    /// <summary>Why a join attempt ended without a playable world.</summary>
    public enum JoinAbortReason : byte
    {
        /// <summary>
        /// None is the zero default, so a new attempt starts with no abort reason.
        /// </summary>
        None,
        ConnectTimeout, // nothing reachable for the selected character
        ApprovalTimeout,
        ApprovalRejected, // host said no
        TransferTimeout,
        TransferFailed,
        ImportFailed,
        BarrierTimeout,
        /// <summary>
        /// Set when the two peers cannot agree on a protocol, as distinct from a failed transfer or
        /// import.
        /// </summary>
        ProtocolIncompatible,
        UserCancelled,
        HostGone,
    }

    /// <summary>
    /// The stages follow a join from start to finish in declaration order; Failed comes last and is
    /// not a step on that path.
    /// </summary>
    public enum JoinStage : byte
    {
        Idle,
        Discovering,
        Connecting,
        Requesting,
        AwaitingApproval,
        Downloading,
        Importing,
        AwaitingBarrier,
        Ready,
        Failed,
    }

    /// <summary>Where a selected room came from.</summary>
    public enum RoomSource : byte
    {
        Lan,
        Directory,
        Explicit,
        Personal,
    }
}
