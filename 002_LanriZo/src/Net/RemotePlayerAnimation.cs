/*
 * Turns the local player's per-tick signals into network snapshots, and turns received snapshots
 * back into per-peer render inputs. PlayerActionDetector compares each in-world sample with the
 * one before it and emits at most one numbered PlayerActionSnapshot per call. Its static
 * BuildMotion packs continuous state into a PlayerMotionSnapshot. On the receiving side,
 * RemoteAnimationAdapter keeps one Entry per client id, filled by ApplyAction, ApplyMotion and
 * ApplyHeldItem. Advance moves swing phases forward each frame, and TryGetPresentation combines an
 * entry with AimPresentation into a RemoteAvatarPresentation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Engine;

namespace LanriZo.Net;

/// <summary>
/// Pure policy: detect one-shot actions from level counters and build aim/motion render state.
/// </summary>
public sealed class PlayerActionDetector
{
    /// <summary>
    /// A poke counts as restarted only when the phase falls by more than this. From 0.8 to 0.1, 0.1
    /// + 0.05 &lt; 0.8 holds, so it restarts. From 0.12 to 0.1, 0.15 &lt; 0.12 fails, so small
    /// jitter is ignored.
    /// </summary>
    public const float PokeRestartThreshold = 0.05f;
    /// <summary>
    /// Minimum server ticks between repeated Dig actions while digging continues on one cell. If
    /// the last one was stamped at tick 100, tick 103 gives 3 and is not due, while tick 104 is.
    /// </summary>
    public const int DigPresentationIntervalTicks = 4;

    /// <summary>
    /// Signals from the previous in-world call. They are only meaningful while m_hasPrevious is
    /// true.
    /// </summary>
    private LocalPlayerSignals m_previous;
    private bool m_hasPrevious;
    /// <summary>
    /// Last issued action number. It wraps from int.MaxValue back to 1, so it is never 0 or
    /// negative once an action exists.
    /// </summary>
    private int m_sequence;
    /// <summary>
    /// int.MinValue marks that no Dig has been stamped yet, so the first digging sample is due at
    /// once.
    /// </summary>
    private int m_lastDigPresentationTick = int.MinValue;

    /// <summary>Successful action packs built locally, for diagnostics.</summary>
    public long ActionsDetected { get; private set; }

    /// <summary>Most recently issued sequence; 0 before the first action.</summary>
    public int Sequence => m_sequence;

    public bool HasPrevious => m_hasPrevious;

    /// <summary>
    /// Returns the detector to its unseeded state. The next in-world sample only becomes the
    /// baseline. ActionsDetected is left as is.
    /// </summary>
    public void Reset()
    {
        m_previous = default;
        m_hasPrevious = false;
        m_sequence = 0;
        m_lastDigPresentationTick = int.MinValue;
    }

    /// <summary>
    /// Returns true with a filled snapshot only when an action is found between the previous and
    /// current samples. It returns false on the first sample, outside the world, or when nothing
    /// changed.
    /// </summary>
    public bool TryDetect(in LocalPlayerSignals current, int serverTick, out PlayerActionSnapshot action)
    {
        action = default;
        if (!current.InWorld)
        {
            // Leaving the world drops the baseline, so after re-entry the first sample is compared
            // with nothing. Counter changes made while away are therefore never reported.
            m_hasPrevious = false;
            return false;
        }

        LocalPlayerSignals previous = m_previous;
        bool havePrevious = m_hasPrevious;
        // The baseline is replaced before the early return below. This way the first in-world
        // sample seeds the comparison instead of being lost.
        m_previous = current;
        m_hasPrevious = true;

        if (!havePrevious)
        {
            return false;
        }

        // A poke starts when the phase becomes positive from zero or below, or when it falls back
        // by more than PokeRestartThreshold while still positive.
        bool restartedPoke = current.PokingPhase > 0f
                             && (previous.PokingPhase <= 0f
                                 || (current.PokingPhase + PokeRestartThreshold < previous.PokingPhase));
        bool digBegan = current.Digging && !previous.Digging;
        // A change of cell or face while digging continues counts as a new dig target and forces a
        // Dig action right away.
        bool digCellChanged = current.Digging && previous.Digging
                              && (current.DigX != previous.DigX || current.DigY != previous.DigY ||
                                  current.DigZ != previous.DigZ || current.DigFace != previous.DigFace);
        bool beganAim = current.Aiming && !previous.Aiming;
        bool endedAim = !current.Aiming && previous.Aiming;
        bool digPresentationDue = current.Digging
                                  && (m_lastDigPresentationTick == int.MinValue
                                      || unchecked(serverTick - m_lastDigPresentationTick) >=
                                      DigPresentationIntervalTicks);
        // A jump is seen either from the jump counter rising or from JumpOrder crossing 0.5
        // upward.
        bool jumped = current.Jumps > previous.Jumps
                      || (current.JumpOrder > 0.5f && previous.JumpOrder <= 0.5f);

        // The branches below set a priority: Dig, then Hit, Eat, Place, Use, poke restart, aim
        // end, aim start, and finally Jump. Only the first match is reported, so a jump in the
        // same tick as a hit is not sent.
        PlayerActionKind kind = PlayerActionKind.Unspecified;
        bool digFrame = false;
        if (current.Digging && (digBegan || digCellChanged || restartedPoke || digPresentationDue))
        {
            kind = PlayerActionKind.Dig;
            digFrame = true;
            // Only an emitted Dig resets the interval clock. Digging samples in between do not.
            m_lastDigPresentationTick = serverTick;
        }
        else if (current.MeleeAttacks > previous.MeleeAttacks)
        {
            kind = PlayerActionKind.Hit;
        }
        else if (current.FoodItemsEaten > previous.FoodItemsEaten)
        {
            kind = PlayerActionKind.Eat;
        }
        else if (current.BlocksPlaced > previous.BlocksPlaced)
        {
            kind = PlayerActionKind.Place;
        }
        else if (current.BlocksInteracted > previous.BlocksInteracted)
        {
            kind = PlayerActionKind.Use;
        }
        else if (restartedPoke)
        {
            kind = PlayerActionKind.Use;
        }
        else if (endedAim)
        {
            // Ending an aim while holding something with no aim kind is sent as a cancel. Any
            // other held aim kind is sent as a release.
            kind = current.HeldAimKind == HeldItemAimKind.None
                ? PlayerActionKind.AimCancel
                : PlayerActionKind.AimRelease;
        }
        else if (beganAim)
        {
            kind = PlayerActionKind.AimStart;
        }
        else if (jumped)
        {
            kind = PlayerActionKind.Jump;
        }

        if (kind == PlayerActionKind.Unspecified)
        {
            return false;
        }

        // Wrapping to 1 rather than 0 keeps sequences positive. ApplyAction rejects anything at or
        // below zero.
        m_sequence = m_sequence == int.MaxValue ? 1 : m_sequence + 1;
        ActionsDetected++;
        // The snapshot carries the current poking phase as its swing phase, and the dig fields
        // even when the kind is not Dig.
        action = new PlayerActionSnapshot(
            m_sequence,
            serverTick,
            kind,
            current.PokingPhase,
            digFrame,
            current.ActiveSlotIndex,
            current.HeldItemValue,
            current.HeldItemCount,
            current.Aiming,
            current.AimOrigin,
            current.AimDirection,
            current.Digging,
            current.DigX,
            current.DigY,
            current.DigZ,
            current.DigFace,
            current.DigProgress);
        return true;
    }

    /// <summary>
    /// Builds motion flags and continuous inputs from one sample. Unlike TryDetect, it keeps no
    /// state.
    /// </summary>
    public static PlayerMotionSnapshot BuildMotion(in LocalPlayerSignals signals, int serverTick)
    {
        PlayerMotionFlags flags = PlayerMotionFlags.None;
        float walkLengthSquared = signals.WalkOrder.LengthSquared();
        // Walking needs a walk order longer than 0.1 (squared 0.01) while on the ground. For
        // example, WalkOrder (0.5, 0) gives 0.25, which is walking.
        bool movingOnGround = signals.HasWalkOrder && walkLengthSquared > 0.01f && signals.Grounded;
        if (movingOnGround)
        {
            flags |= PlayerMotionFlags.Walking;
        }

        // Running needs nearly full stick length (squared above 0.99) and not crouching. The (0.5,
        // 0) example walks but does not run.
        if (movingOnGround && !signals.Crouching && walkLengthSquared > 0.99f)
        {
            flags |= PlayerMotionFlags.Running;
        }

        if (signals.JumpOrder > 0.5f)
        {
            flags |= PlayerMotionFlags.Jumping;
        }

        if (signals.Swimming)
        {
            flags |= PlayerMotionFlags.Swimming;
        }

        if (signals.Flying)
        {
            flags |= PlayerMotionFlags.Flying;
        }

        if (signals.Crouching)
        {
            flags |= PlayerMotionFlags.Crouching;
        }

        if (signals.Grounded)
        {
            flags |= PlayerMotionFlags.Grounded;
        }

        if (signals.OnFire)
        {
            flags |= PlayerMotionFlags.OnFire;
        }

        if (signals.Hurt)
        {
            flags |= PlayerMotionFlags.Hurt;
        }

        if (signals.Aiming)
        {
            flags |= PlayerMotionFlags.Aiming;
        }

        if (signals.Attacking)
        {
            flags |= PlayerMotionFlags.Attacking;
        }

        if (signals.Digging)
        {
            flags |= PlayerMotionFlags.Digging;
        }

        if (signals.PokingPhase > 0f)
        {
            flags |= PlayerMotionFlags.Using;
        }

        // Eating is only flagged while a poke is in progress, so an eating signal alone sets
        // nothing.
        if (signals.Eating && signals.PokingPhase > 0f)
        {
            flags |= PlayerMotionFlags.Eating;
        }

        if (signals.RowLeft)
        {
            flags |= PlayerMotionFlags.RowLeft;
        }

        if (signals.RowRight)
        {
            flags |= PlayerMotionFlags.RowRight;
        }

        if (signals.Riding)
        {
            flags |= PlayerMotionFlags.Riding;
        }

        if (signals.Riding)
        {
            // While riding, the ride inputs are repacked into the walk, jump and turn slots:
            // forward goes in WalkOrder.Y, jump becomes 1 or 0, and turn goes in TurnOrder.X.
            // TryGetRidingInput reads them back from the same slots.
            return new PlayerMotionSnapshot(
                serverTick,
                flags,
                true,
                new Vector2(0f, signals.RideForward),
                signals.RideJump ? 1f : 0f,
                new Vector2(signals.RideTurn, 0f),
                signals.Immersion,
                signals.ActiveSlotIndex);
        }

        // When not riding, the raw walk, jump and turn orders are sent unchanged.
        return new PlayerMotionSnapshot(
            serverTick,
            flags,
            signals.HasWalkOrder,
            signals.WalkOrder,
            signals.JumpOrder,
            signals.TurnOrder,
            signals.Immersion,
            signals.ActiveSlotIndex);
    }
}

/// <summary>
/// Derived model renderer inputs for one remote body.
/// </summary>
public readonly struct RemoteAvatarPresentation
{
    /// <summary>
    /// Each argument is stored unchanged. TryGetPresentation fills them from one peer entry and
    /// passes -1 as the slot index when no held item is known.
    /// </summary>
    public RemoteAvatarPresentation(
        float pokingPhase,
        bool attackOrder,
        bool aiming,
        float aimHandAngle,
        Vector3 inHandItemOffset,
        Vector3 inHandItemRotation,
        bool rowLeft,
        bool rowRight,
        bool crouching,
        bool flying,
        bool hurtFlash,
        bool onFire,
        int activeSlotIndex,
        bool hasDig,
        int digX,
        int digY,
        int digZ,
        int digFace,
        float digProgress)
    {
        PokingPhase = pokingPhase;
        AttackOrder = attackOrder;
        Aiming = aiming;
        AimHandAngle = aimHandAngle;
        InHandItemOffset = inHandItemOffset;
        InHandItemRotation = inHandItemRotation;
        RowLeft = rowLeft;
        RowRight = rowRight;
        Crouching = crouching;
        Flying = flying;
        HurtFlash = hurtFlash;
        OnFire = onFire;
        ActiveSlotIndex = activeSlotIndex;
        HasDig = hasDig;
        DigX = digX;
        DigY = digY;
        DigZ = digZ;
        DigFace = digFace;
        DigProgress = digProgress;
    }

    public float PokingPhase { get; }

    public bool AttackOrder { get; }

    public bool Aiming { get; }

    public float AimHandAngle { get; }

    public Vector3 InHandItemOffset { get; }

    public Vector3 InHandItemRotation { get; }

    public bool RowLeft { get; }

    public bool RowRight { get; }

    public bool Crouching { get; }

    public bool Flying { get; }

    public bool HurtFlash { get; }

    public bool OnFire { get; }

    public int ActiveSlotIndex { get; }

    public bool HasDig { get; }

    public int DigX { get; }

    public int DigY { get; }

    public int DigZ { get; }

    public int DigFace { get; }

    public float DigProgress { get; }
}

/// <summary>
/// Pure policy: HeldItemAimKind to hand angle, in-hand offset, in-hand rotation.
/// </summary>
public static class AimPresentation
{
    /// <summary>
    /// Gives the hand angle and in-hand item offset and rotation for an aim kind. All three outputs
    /// are zero unless aiming with a kind other than None.
    /// </summary>
    public static void Compute(
        bool aiming,
        HeldItemAimKind kind,
        out float aimHandAngle,
        out Vector3 inHandItemOffset,
        out Vector3 inHandItemRotation)
    {
        aimHandAngle = 0f;
        inHandItemOffset = Vector3.Zero;
        inHandItemRotation = Vector3.Zero;
        if (!aiming || kind == HeldItemAimKind.None)
        {
            return;
        }

        switch (kind)
        {
            case HeldItemAimKind.Bow:
                aimHandAngle = 1.2f;
                inHandItemOffset = Vector3.Zero;
                inHandItemRotation = new Vector3(0f, -0.2f, 0f);
                break;
            case HeldItemAimKind.Crossbow:
                aimHandAngle = 1.3f;
                inHandItemOffset = new Vector3(-0.08f, -0.1f, 0.07f);
                inHandItemRotation = new Vector3(-1.55f, 0f, 0f);
                break;
            case HeldItemAimKind.Musket:
                aimHandAngle = 1.4f;
                inHandItemOffset = new Vector3(-0.08f, -0.08f, 0.07f);
                inHandItemRotation = new Vector3(-1.7f, 0f, 0f);
                break;
            case HeldItemAimKind.Spear:
                aimHandAngle = 3.2f;
                inHandItemOffset = new Vector3(0f, -0.25f, 0f);
                inHandItemRotation = new Vector3(3.14159f, 0f, 0f);
                break;
            // Aimable sets only the hand angle. The offset and rotation keep their zero defaults,
            // and kinds not listed also stay all zero.
            case HeldItemAimKind.Aimable:
                aimHandAngle = 3.2f;
                break;
        }
    }
}

/// <summary>
/// Per-remote-peer animation and presentation-state bookkeeping.
/// </summary>
public sealed class RemoteAnimationAdapter
{
    /// <summary>
    /// One entry per client id. Entries are created on first accepted input and live until Remove
    /// or Clear.
    /// </summary>
    private readonly Dictionary<int, Entry> m_entries = new Dictionary<int, Entry>();

    /// <summary>
    /// The clock feeds only the hurt-flash check in TryGetPresentation. It must share a time base
    /// with the nowSeconds values passed to ApplyMotion. Without a clock it always reads 0.
    /// </summary>
    public RemoteAnimationAdapter(Func<double> clock = null)
    {
        m_clock = clock ?? (() => 0d);
    }

    /// <summary>
    /// At this rate, one swing from near zero passes 1 after about 0.25 seconds of Advance.
    /// </summary>
    public const float SwingPhasePerSecond = 4f;
    /// <summary>
    /// How long HurtFlash stays true after the hurt flag turns on.
    /// </summary>
    public const float HurtFlashSeconds = 0.5f;

    /// <summary>Peers with any animation state.</summary>
    public int Count => m_entries.Count;

    public IEnumerable<int> ClientIds => m_entries.Keys;

    /// <summary>Actions accepted with a strictly increasing per-peer sequence.</summary>
    public long ActionsApplied { get; private set; }

    /// <summary>Actions dropped for a missing kind or a sequence that is invalid or not newer.</summary>
    public long ActionsRejected { get; private set; }

    /// <summary>Motion snapshots accepted for finite flags and vectors.</summary>
    public long MotionApplied { get; private set; }

    /// <summary>Held item state packets accepted.</summary>
    public long HeldItemsApplied { get; private set; }

    public void Clear()
    {
        m_entries.Clear();
    }

    public bool Remove(int clientId)
    {
        return m_entries.Remove(clientId);
    }

    /// <summary>
    /// Lazily adds an empty entry, so every Apply method can write into per-peer state without
    /// checking first.
    /// </summary>
    private Entry GetOrCreate(int clientId)
    {
        if (!m_entries.TryGetValue(clientId, out Entry entry))
        {
            entry = new Entry { ClientId = clientId };
            m_entries[clientId] = entry;
        }

        return entry;
    }

    /// <summary>
    /// Accepts an action only if it has a kind and a positive sequence above the last applied one.
    /// Rejections set a reason and count in ActionsRejected.
    /// </summary>
    public bool ApplyAction(int clientId, in PlayerActionSnapshot action, double nowSeconds, out string reason)
    {
        reason = null;
        if (!action.HasAction)
        {
            reason = "动作种类未指定";
            ActionsRejected++;
            return false;
        }

        // This check runs before GetOrCreate, so an invalid sequence does not create a peer entry.
        if (action.Sequence <= 0)
        {
            reason = "动作序号非法：" + action.Sequence.ToString();
            ActionsRejected++;
            return false;
        }

        Entry entry = GetOrCreate(clientId);
        // Equal or older sequences are dropped. Out-of-order and repeated action packets therefore
        // never replay an animation.
        if (action.Sequence <= entry.LastActionSequence)
        {
            reason = "动作序号不新（收到 " + action.Sequence + "，已应用 " + entry.LastActionSequence + "）";
            ActionsRejected++;
            return false;
        }

        // The last action's kind and phase are recorded for every accepted kind, including those
        // the switch below ignores, and TryGetLastAction reports them.
        entry.LastActionSequence = action.Sequence;
        entry.LastActionKind = action.Kind;
        entry.LastActionPhase = action.SwingPhase;
        entry.LastUpdateSeconds = nowSeconds;

        switch (action.Kind)
        {
            case PlayerActionKind.Dig:
                entry.HasDig = action.HasCell;
                entry.DigX = action.CellX;
                entry.DigY = action.CellY;
                entry.DigZ = action.CellZ;
                entry.DigFace = action.CellFace;
                entry.DigProgress = MathUtils.Clamp(action.DigProgress, 0f, 1f);
                // A zero or negative phase is replaced by 0.0001 so that SwingPhase is positive.
                // Advance then starts animating the swing instead of zeroing it.
                entry.SwingPhase = action.SwingPhase > 0f ? MathUtils.Clamp(action.SwingPhase, 0f, 1f) : 0.0001f;
                break;
            case PlayerActionKind.Place:
            // These kinds start a swing the same way as Dig but leave the dig cell untouched. Aim
            // and Jump kinds change no swing state.
            case PlayerActionKind.Use:
            case PlayerActionKind.Eat:
            case PlayerActionKind.Hit:
                entry.SwingPhase = action.SwingPhase > 0f ? MathUtils.Clamp(action.SwingPhase, 0f, 1f) : 0.0001f;
                break;
        }

        entry.ActionsApplied++;
        ActionsApplied++;
        return true;
    }

    /// <summary>
    /// Stores the latest motion snapshot whole, with no ordering check. Non-finite snapshots are
    /// refused before any entry is created, and they are not counted in any counter.
    /// </summary>
    public bool ApplyMotion(int clientId, in PlayerMotionSnapshot motion, double nowSeconds, out string reason)
    {
        reason = null;
        if (!motion.IsFinite)
        {
            reason = "动画状态含 NaN/Inf";
            return false;
        }

        Entry entry = GetOrCreate(clientId);
        // The previous hurt state is read before Motion is overwritten, so the flash below
        // triggers only on a rising edge.
        bool hadHurt = entry.HasMotion && entry.Motion.Has(PlayerMotionFlags.Hurt);
        bool nowHurt = motion.Has(PlayerMotionFlags.Hurt);
        entry.Motion = motion;
        entry.HasMotion = true;
        entry.LastUpdateSeconds = nowSeconds;
        // Dig highlight state is cleared as soon as motion stops reporting digging. A later Dig
        // action sets it again.
        if (!motion.Has(PlayerMotionFlags.Digging))
        {
            entry.HasDig = false;
        }

        // While the hurt flag stays on, HurtUntil is not extended. The flash lasts
        // HurtFlashSeconds from the first hurt sample.
        if (nowHurt && !hadHurt)
        {
            entry.HurtUntil = nowSeconds + HurtFlashSeconds;
        }

        MotionApplied++;
        return true;
    }

    /// <summary>
    /// Replaces the peer's held item unconditionally. It always succeeds and leaves the reason
    /// null.
    /// </summary>
    public bool ApplyHeldItem(int clientId, in PlayerHeldItemSnapshot item, out string reason)
    {
        reason = null;
        Entry entry = GetOrCreate(clientId);
        entry.HeldItem = item;
        entry.HasHeldItem = true;
        HeldItemsApplied++;
        return true;
    }

    /// <summary>
    /// Call once per frame to move swing animations forward.
    /// </summary>
    public void Advance(float deltaTime, double nowSeconds)
    {
        if (m_entries.Count == 0)
        {
            return;
        }

        // The step is capped at 0.1 s, so after a long stall the phase advances at most 0.4 per
        // call. A negative delta is treated as zero.
        float dt = MathUtils.Clamp(deltaTime, 0f, 0.1f);
        foreach (KeyValuePair<int, Entry> kv in m_entries)
        {
            Entry entry = kv.Value;
            // Digging motion keeps the swing looping even without new actions. Otherwise a swing
            // runs only while its phase is positive.
            bool continuousSwing = entry.HasMotion && entry.Motion.Has(PlayerMotionFlags.Digging);
            if (continuousSwing || entry.SwingPhase > 0f)
            {
                entry.SwingPhase += SwingPhasePerSecond * dt;
                if (entry.SwingPhase > 1f)
                {
                    // A looping dig swing wraps past 1 via Remainder. A one-shot swing ends at 0.
                    // For example, 0.0001 advanced by 0.4 three times reaches 1.2001 and resets to
                    // 0 when not digging.
                    entry.SwingPhase = continuousSwing ? MathUtils.Remainder(entry.SwingPhase, 1f) : 0f;
                }
            }
            else
            {
                entry.SwingPhase = 0f;
            }

            entry.LastUpdateSeconds = nowSeconds;
        }
    }

    public bool HasState(int clientId)
    {
        return m_entries.ContainsKey(clientId);
    }

    /// <summary>
    /// Returns false for an unknown peer or one whose only state came from motion or held-item
    /// packets, since LastActionSequence is still 0.
    /// </summary>
    public bool TryGetLastAction(int clientId, out PlayerActionKind kind, out float phase)
    {
        kind = PlayerActionKind.Unspecified;
        phase = 0f;
        if (!m_entries.TryGetValue(clientId, out Entry entry) || entry.LastActionSequence <= 0)
        {
            return false;
        }

        kind = entry.LastActionKind;
        phase = entry.LastActionPhase;
        return true;
    }

    /// <summary>
    /// Succeeds only when the latest motion has the Riding flag. It then unpacks the slots that
    /// BuildMotion filled for riding, treating a jump above 0.5 as pressed.
    /// </summary>
    public bool TryGetRidingInput(int clientId, out float turn, out float forward, out bool jump)
    {
        turn = 0f;
        forward = 0f;
        jump = false;
        if (!m_entries.TryGetValue(clientId, out Entry entry) || !entry.HasMotion)
        {
            return false;
        }

        PlayerMotionSnapshot motion = entry.Motion;
        if (!motion.Has(PlayerMotionFlags.Riding))
        {
            return false;
        }

        turn = motion.TurnOrder.X;
        forward = motion.WalkOrder.Y;
        jump = motion.JumpOrder > 0.5f;
        return true;
    }

    public bool TryGetMotion(int clientId, out PlayerMotionSnapshot motion)
    {
        motion = default;
        if (!m_entries.TryGetValue(clientId, out Entry entry) || !entry.HasMotion)
        {
            return false;
        }

        motion = entry.Motion;
        return true;
    }

    /// <summary>
    /// Builds render inputs from the entry's latest state. Flags from motion read as false when no
    /// motion has arrived, and the hurt flash is timed against the injected clock.
    /// </summary>
    public bool TryGetPresentation(int clientId, out RemoteAvatarPresentation presentation)
    {
        presentation = default;
        if (!m_entries.TryGetValue(clientId, out Entry entry))
        {
            return false;
        }

        // A peer known only through a held-item packet yields no presentation until motion arrives
        // or a swing is running.
        if (!entry.HasMotion && entry.SwingPhase <= 0f)
        {
            return false;
        }

        bool aiming = entry.HasMotion && entry.Motion.Has(PlayerMotionFlags.Aiming);
        // Without a held item, the aim kind is None, so the aim pose stays zeroed even if the
        // motion says aiming.
        HeldItemAimKind aimKind = entry.HasHeldItem ? entry.HeldItem.AimKind : HeldItemAimKind.None;
        AimPresentation.Compute(aiming, aimKind, out float angle, out Vector3 offset, out Vector3 rot);

        presentation = new RemoteAvatarPresentation(
            entry.SwingPhase,
            entry.HasMotion && entry.Motion.Has(PlayerMotionFlags.Attacking),
            aiming,
            angle,
            offset,
            rot,
            entry.HasMotion && entry.Motion.Has(PlayerMotionFlags.RowLeft),
            entry.HasMotion && entry.Motion.Has(PlayerMotionFlags.RowRight),
            entry.HasMotion && entry.Motion.Has(PlayerMotionFlags.Crouching),
            entry.HasMotion && entry.Motion.Has(PlayerMotionFlags.Flying),
            TimeNow() < entry.HurtUntil,
            entry.HasMotion && entry.Motion.Has(PlayerMotionFlags.OnFire),
            entry.HasHeldItem ? entry.HeldItem.ActiveSlotIndex : -1,
            entry.HasDig,
            entry.DigX,
            entry.DigY,
            entry.DigZ,
            entry.DigFace,
            entry.DigProgress);
        return true;
    }


    private readonly Func<double> m_clock;

    private double TimeNow()
    {
        return m_clock();
    }

    /// <summary>
    /// One-line diagnostic summary. The counters are formatted culture-independently.
    /// </summary>
    public string Describe()
    {
        return "remote-anim entries=" + m_entries.Count +
               " actions=" + ActionsApplied.ToString(CultureInfo.InvariantCulture) +
               " actionsDropped=" + ActionsRejected.ToString(CultureInfo.InvariantCulture) +
               " motion=" + MotionApplied.ToString(CultureInfo.InvariantCulture) +
               " heldItems=" + HeldItemsApplied.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Mutable per-peer state, reached only through m_entries and written by the Apply methods and
    /// Advance.
    /// </summary>
    private sealed class Entry
    {
        public int ClientId;
        /// <summary>
        /// 0 means no action accepted yet. Valid sequences start at 1.
        /// </summary>
        public int LastActionSequence;
        public PlayerActionKind LastActionKind;
        public float LastActionPhase;
        public long ActionsApplied;

        public bool HasMotion;
        public PlayerMotionSnapshot Motion;

        public bool HasHeldItem;
        public PlayerHeldItemSnapshot HeldItem;

        /// <summary>
        /// 0 means idle. Positive values are the swing progress that Advance moves toward 1.
        /// </summary>
        public float SwingPhase;

        public bool HasDig;
        public int DigX;
        public int DigY;
        public int DigZ;
        public int DigFace;
        public float DigProgress;
        /// <summary>
        /// Absolute clock time until which HurtFlash is shown. 0 until the first hurt edge.
        /// </summary>
        public double HurtUntil;
        public double LastUpdateSeconds;
    }
}
