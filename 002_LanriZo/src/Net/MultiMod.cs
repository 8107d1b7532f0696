/*
 * Defines the mount state codes and the two mount messages: the rider's mount or dismount request,
 * and the server's state confirmation. The state codes are plain ints from 1 to 5. MountStateData
 * stores its state as such an int and names it through MountStateKind when described.
 */
using Engine;

namespace LanriZo.Net;

/// <summary>骑乘状态:mounting/mounted/dismounting/dismounted/rejected。</summary>
public static class MountStateKind
{
    public const int Mounting = 1;
    public const int Mounted = 2;
    public const int Dismounting = 3;
    public const int Dismounted = 4;
    public const int Rejected = 5;

    /// <summary>
    /// Known codes are the contiguous range 1 to 5; 0, negatives and anything from 6 upward are
    /// unknown.
    /// </summary>
    public static bool IsKnown(int state)
    {
        return state >= Mounting && state <= Rejected;
    }

    public static string Name(int state)
    {
        switch (state)
        {
            case Mounting: return "mounting";
            case Mounted: return "mounted";
            case Dismounting: return "dismounting";
            case Dismounted: return "dismounted";
            case Rejected: return "rejected";
            // Unknown codes still get a readable name, for example 7 becomes "state-7", so
            // Describe prints something for any int.
            default: return "state-" + state;
        }
    }
}

/// <summary>骑乘者的骑乘/下骑请求。</summary>
public readonly struct MountRequestData
{
    public MountRequestData(
        long sequence,
        bool mount,
        int mountKey,
        Vector3 bodyPosition,
        Quaternion bodyRotation,
        Vector2 lookAngles)
    {
        Sequence = sequence;
        Mount = mount;
        MountKey = mountKey;
        BodyPosition = bodyPosition;
        BodyRotation = bodyRotation;
        LookAngles = lookAngles;
    }

    public long Sequence { get; }
    /// <summary>
    /// Mount is true for a mount request and false for a dismount, which is how Describe labels the
    /// request.
    /// </summary>
    public bool Mount { get; }
    public int MountKey { get; }
    public Vector3 BodyPosition { get; }
    public Quaternion BodyRotation { get; }
    public Vector2 LookAngles { get; }

    public string Describe()
    {
        // Only X and Z of the body position are printed, each with one decimal, for example
        // "pos=12.3,-4.0".
        return "seq=" + Sequence + " " + (Mount ? "mount" : "dismount") + " key=" + MountKey
            + " pos=" + BodyPosition.X.ToString("F1") + "," + BodyPosition.Z.ToString("F1");
    }
}

/// <summary>服务端骑乘状态确认帧。</summary>
public readonly struct MountStateData
{
    public MountStateData(
        int riderClientId,
        long sequence,
        long stateSequence,
        int state,
        int mountKey,
        Vector3 mountPosition,
        Quaternion mountRotation)
    {
        RiderClientId = riderClientId;
        Sequence = sequence;
        StateSequence = stateSequence;
        State = state;
        MountKey = mountKey;
        MountPosition = mountPosition;
        MountRotation = mountRotation;
    }

    public int RiderClientId { get; }
    public long Sequence { get; }
    public long StateSequence { get; }
    public int State { get; }
    public int MountKey { get; }

    /// <summary>坐骑体位置。</summary>
    public Vector3 MountPosition { get; }
    public Quaternion MountRotation { get; }

    public string Describe()
    {
        // The state is shown by name through MountStateKind, and the position and rotation are
        // left out.
        return "rider=" + RiderClientId + " seq=" + Sequence + " stateSeq=" + StateSequence
            + " " + MountStateKind.Name(State) + " key=" + MountKey;
    }
}
