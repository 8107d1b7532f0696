/*
 * Keeps running totals of the client's piston and moving-set handling and prints them as one
 * key=value line through Describe. Callers report events through the Note methods. No member
 * resets a counter, so every total only grows.
 */
namespace LanriZo.Engine;

/// <summary>
/// 客户端活塞/移动组外壳的计数（SuSubsystemTerrain.PistonState）：
/// 被拦下的 base 写格、未能恢复的写格、解绑的 base 订阅、清掉的孤儿移动组。
/// </summary>
public sealed class PistonReplicaState
{
    public long ClientShellBaseWriteAttempts { get; private set; }
    /// <summary>
    /// This is the piston share of ClientShellBaseWriteAttempts. It grows by the same count only
    /// when isPiston is true, so it never exceeds that total.
    /// </summary>
    public long ClientBasePistonWriteAttempts { get; private set; }
    public long ClientShellBaseWriteNotReverted { get; private set; }
    public long BaseSubscriptionsDetached { get; private set; }
    public long DetachFailures { get; private set; }
    public long StraySetsRemoved { get; private set; }

    public void NoteClientShellBaseWriteAttempts(int count)
    {
        // This overload treats every attempt as a piston write. For example, a call with 3 adds 3
        // to both totals.
        NoteClientShellBaseWriteAttempts(count, true);
    }

    public void NoteClientShellBaseWriteAttempts(int count, bool isPiston)
    {
        // A zero or negative count is ignored, so neither total can shrink.
        if (count <= 0) return;
        ClientShellBaseWriteAttempts += count;
        if (isPiston) ClientBasePistonWriteAttempts += count;
    }

    public void NoteClientShellBaseWriteNotReverted()
    {
        ClientShellBaseWriteNotReverted++;
    }

    public void NoteBaseSubscriptionsDetached(int count)
    {
        if (count > 0) BaseSubscriptionsDetached += count;
    }

    public void NoteDetachFailure()
    {
        DetachFailures++;
    }

    public void NoteStraySetsRemoved(int count)
    {
        if (count > 0) StraySetsRemoved += count;
    }

    public string Describe()
    {
        return "clientShellBaseWriteAttempts=" + ClientShellBaseWriteAttempts
            + " clientBasePistonWriteAttempts=" + ClientBasePistonWriteAttempts
            + " clientShellBaseWriteNotReverted=" + ClientShellBaseWriteNotReverted
            + " baseSubscriptionsDetached=" + BaseSubscriptionsDetached
            + " detachFailures=" + DetachFailures
            + " straySetsRemoved=" + StraySetsRemoved;
    }
}
