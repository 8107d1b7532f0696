/*
 * Takes over local players' melee clicks and settles melee attacks on the host, so that hit or
 * miss and damage come from the host. On a client, TryAcceptHit captures a click that lands on a
 * body and builds a MeleeAttackRequestData with a sequence and a combat-stream index. It may also
 * predict the hit or miss and draw the swing or Miss marker locally. The host runs
 * TryExecuteAuthoritative to resolve attacker and target, adjudicate the request, roll from the
 * attacker slot's stream and run the engine attack. ApplyResult then reconciles the result with
 * the prediction and the client's stream position, and plays sounds and markers from the result's
 * effect flags. Pump keeps input bindings, project state and prediction timeouts current; it
 * throws once field binding has failed.
 */
using System.Globalization;
using Engine;
using Game;
using GameEntitySystem;
using SuAPI;
using LanriZo.Creatures;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;

namespace LanriZo.Engine;

/// <summary>
/// Host-authoritative melee engine.
///
/// Client flow:
/// <list type="number">
/// <item>The attack Hit of a local player is captured from ComponentInput → no local damage roll.</item>
/// <item>A MeleeAttackRequest is sent to the host with an allocated sequence.</item>
/// <item>Host validates reach, aim cone, line of sight, cooldown and tool level.</item>
/// <item>Host settles hit/Miss from the attacker slot's shared combat stream and applies the
///   real ComponentMiner.AttackBody.</item>
/// <item>Host replies with a result → client plays swoosh, impact sound and damage / Miss markers.</item>
/// </list>
/// </summary>
public sealed class MeleeReplicaEngine : IMeleeWorldPort, IHitInputSink
{
    /// <summary>Attack cooldown (0.66 s).</summary>
    private const double EngineHitCooldownSeconds = 0.66;

    /// <summary>Engine melee ray length.</summary>
    public const float EngineMeleeRayLengthMeters = 15f;

    /// <summary>
    /// Problem() drops a warning when the same key was logged less than this many milliseconds ago,
    /// so a failure that repeats every frame warns at most once per 5 s.
    /// </summary>
    private const int ProblemLogMs = 5000;

    /// <summary>
    /// The spawner lists local players for attaching input, maps avatar entities to player keys,
    /// resolves attackers on the host and records replicated impulses.
    /// </summary>
    private readonly NetworkAvatarSpawner m_spawner;
    private readonly MultiplayerComponentExtensions m_components;
    private readonly CreatureSpawnModule m_creatures;
    private readonly CreatureWorldAdapter m_creatureWorld;
    /// <summary>
    /// Binds private engine fields by name (m_playerInput, m_lastHitTime, m_isDigBlocked) and reads
    /// ComponentBody.m_totalImpulse around the host's attack.
    /// </summary>
    private readonly IModParentField m_parentField;
    private readonly IModuleDiagnostics? m_diagnostics;
    private readonly ITransportPort? m_transport;
    private readonly string m_owner;
    /// <summary>
    /// Fixed host cap, validated in the constructor. The client guard uses m_cachedServerMaxReach
    /// instead, which host results can overwrite.
    /// </summary>
    private readonly float m_serverMaxReach;

    /// <summary>
    /// These three refs stay null until the first successful RefreshInputBinding. TryAcceptHit
    /// declines every click while m_inputRef is null.
    /// </summary>
    private ModFieldRef<ComponentInput, PlayerInput>? m_inputRef;
    private ModFieldRef<ComponentMiner, double>? m_lastHitTimeRef;
    private ModFieldRef<ComponentPlayer, bool>? m_isDigBlockedRef;
    /// <summary>
    /// Once set, the flag stays set: every later RefreshInputBinding throws before it tries to
    /// attach anything.
    /// </summary>
    private bool m_inputBindingFailed;
    private Project? m_project;
    private bool m_clientReplica;
    /// <summary>
    /// Seeded from the constructor and on each project reset, then replaced by ApplyResult whenever
    /// a result carries a positive ServerMaxReach.
    /// </summary>
    private float m_cachedServerMaxReach;
    /// <summary>
    /// Same lifecycle as the cached server cap, taken from the result's HostEngineReach. It is the
    /// ray-length term of the client's local reach check.
    /// </summary>
    private float m_cachedEngineReach;
    private bool m_active;
    /// <summary>
    /// Supplies request sequences. A null allocator makes TryAcceptHit decline, and a returned
    /// value of zero or below aborts the capture before the Hit is cleared.
    /// </summary>
    private Func<long>? m_sequenceAllocator;
    /// <summary>
    /// Game time of the last click the client took over. The client's cooldown compares against
    /// this instead of the miner's m_lastHitTime, and it is set only after a request is actually
    /// built and the Hit cleared.
    /// </summary>
    private double m_lastClientAttackTime;
    /// <summary>
    /// Ticks run at 60 per second of game time, floored. ApplyResult replaces the value with the
    /// host's ServerTick.
    /// </summary>
    private long m_authoritativeTick;
    /// <summary>
    /// Copied into each outgoing request. It is refreshed from game time in RefreshInputBinding.
    /// </summary>
    private long m_clientTick;

    /// <summary>Stable handles for the player shells whose ComponentInput we attached to, so we can
    /// detach deterministically.</summary>
    private readonly List<SuComponentInputExtension> m_attachedInputs = new();
    /// <summary>
    /// Refilled by TryCollectLocalPlayers on each attach. Its index becomes the player's slot, and
    /// only the first 4 entries get one.
    /// </summary>
    private readonly List<PlayerData> m_localPlayers = new(4);
    /// <summary>ComponentPlayer → player slot, rebuilt with the local players on each (re)bind.</summary>
    private readonly Dictionary<ComponentPlayer, int> m_localSlots =
        new(ReferenceEqualityComparer.Instance);

    // counters
    private long m_captured;
    private long m_capturedHost;
    private long m_cooldownBlocked;
    private long m_clearInputFailures;
    private long m_raycastFailures;
    /// <summary>The click found no body under the engine raycast, so it was treated as a dig press
    /// and left to the native path untouched.</summary>
    private long m_digPressNotAttack;
    /// <summary>Melee attacks that were not sent because the click was a dig press.</summary>
    private long m_attackFromDigSuppressed;
    /// <summary>Swoosh presentations skipped for a dig press.</summary>
    private long m_swooshSuppressedDig;
    /// <summary>Captured attacks whose target resolved to air (unmapped body or out of local reach).</summary>
    private long m_airSwingOnlyWhenIntended;
    private long m_targetUnmapped;
    private long m_localTargeted;
    private long m_localAir;
    private long m_localOutOfReach;
    /// <summary>
    /// The prediction counters below split each predicted attack by outcome: confirmed, rolled
    /// back, timed out, not sent or overflowed. Describe() reports them.
    /// </summary>
    private long m_predicted;
    private long m_predictionDisabled;
    private long m_predictionOverflow;
    private long m_predictionConfirmed;
    private long m_predictionMarkersConfirmed;
    private long m_rollback;
    private long m_rollbackMarkerMissing;
    private long m_predictionTimedOut;
    private long m_predictionNotSent;
    /// <summary>
    /// These count what ApplyResult and the local paths actually showed the player: markers,
    /// rejections by kind and observed attacks of other clients.
    /// </summary>
    private long m_missPresented;
    private long m_observedPresented;
    private long m_rejectionPresented;
    private long m_outOfReachPresented;
    private long m_cooldownPresented;
    private long m_targetMissingPresented;
    private long m_applyFailures;
    private long m_impactSounds;
    private long m_damagePopups;
    private long m_missMarkers;
    private long m_swooshes;
    /// <summary>
    /// Host-side tallies from TryExecuteAuthoritative: accepted settlements, hit or miss split,
    /// rejections, air swings, and hits on invulnerable targets or hits that did no damage.
    /// </summary>
    private long m_hostExecuted;
    private long m_hostHit;
    private long m_hostMiss;
    private long m_hostRejected;
    private long m_hostAirSwing;
    private long m_hostInvulnerable;
    private long m_hostNoDamage;
    private long m_engineHitFailures;
    private long m_hostEngineRefused;

    /// <summary>
    /// Pending predictions keyed by request sequence. Begin can refuse when the table is full, and
    /// entries are resolved by ApplyResult or NoteRequestNotSent, or collected as expired.
    /// </summary>
    private readonly MeleePredictionTracker m_predictions = new();
    /// <summary>
    /// PredictWithStream adds each predicted sequence with a null value, so RemovePredictionMarker
    /// often just drops the key. Only a non-null particle system is also removed from
    /// SubsystemParticles.
    /// </summary>
    private readonly Dictionary<long, ParticleSystemBase?> m_predictionMarkers = new();
    /// <summary>
    /// Reused output list for CollectExpired, so the timeout sweep allocates no new list on each
    /// Pump.
    /// </summary>
    private readonly List<long> m_expiredScratch = new(16);
    /// <summary>
    /// Host record of settled attacks with their rolls, capacity 256. Its Stored and Dropped counts
    /// are mirrored into telemetry.
    /// </summary>
    private readonly CombatAttackLog m_attackLog = new(null, 256);
    private readonly CombatLagCompensationBuffer m_lagCompensation = new(null, 32);
    /// <summary>
    /// Client map from request sequence to the stream index rented for it, read back when the
    /// result arrives or when the request is not sent. m_sentAttackOrder keeps insertion order so
    /// the map can be trimmed to 256 entries.
    /// </summary>
    private readonly Dictionary<long, long> m_sentAttackIndexes = new();
    private readonly Queue<long> m_sentAttackOrder = new();
    private readonly Dictionary<string, long> m_lastProblemMs = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys for LogOnce. ResetForProject does not clear this set, so each message appears once for
    /// the life of the engine.
    /// </summary>
    private readonly HashSet<string> m_loggedOnce = new(StringComparer.Ordinal);
    private bool m_predictionEnabled = true;
    /// <summary>
    /// Used only to vary the pitch of swoosh and impact sounds.
    /// </summary>
    private readonly global::Engine.Random m_audioRandom = new();

    public MeleeReplicaEngine(
        NetworkAvatarSpawner spawner,
        CreatureSpawnModule creatures,
        CreatureWorldAdapter creatureWorld,
        IModParentField parentField,
        IModuleDiagnostics? diagnostics,
        ITransportPort? transport,
        float serverMaxReach,
        string owner,
        MultiplayerComponentExtensions components)
    {
        // Five collaborators are required and throw on null. Diagnostics and transport may be
        // null: logging then does nothing, and the local client id reads as -1.
        m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
        m_components = components ?? throw new ArgumentNullException(nameof(components));
        m_creatures = creatures ?? throw new ArgumentNullException(nameof(creatures));
        m_creatureWorld = creatureWorld ?? throw new ArgumentNullException(nameof(creatureWorld));
        m_parentField = parentField ?? throw new ArgumentNullException(nameof(parentField));
        m_diagnostics = diagnostics;
        m_transport = transport;
        // A null or empty owner falls back to "melee-sync" as the diagnostics source.
        m_owner = string.IsNullOrEmpty(owner) ? "melee-sync" : owner;
        // The cap must be finite and within 5..64 m. NaN and infinities fail IsFinite, so for
        // example 4, 65 and NaN all throw, while 5 and 64 are accepted.
        if (!float.IsFinite(serverMaxReach)
            || serverMaxReach < 5f
            || serverMaxReach > 64f)
        {
            throw new ArgumentOutOfRangeException(nameof(serverMaxReach), serverMaxReach,
                "近战距离上限必须在 "
                + 5f.ToString()
                + ".." + 64f.ToString() + " m 之间");
        }

        m_serverMaxReach = serverMaxReach;
        m_cachedServerMaxReach = serverMaxReach;
        // The engine reach is the smaller of the local reach and the 15 m ray. For example, a
        // local reach of 5 gives 5; a local reach of 20 would give 15.
        m_cachedEngineReach = Math.Min(
            EngineReach.LocalReach(),
            EngineMeleeRayLengthMeters);
    }

    /// <summary>True when the engine runs on a client replica (<see cref="SuSubsystemTerrain"/>).</summary>
    public bool IsClientReplica => m_clientReplica;

    /// <summary>
    /// When false, captured attack input is not taken over: no Hit clear, no network request.
    /// </summary>
    public bool Active
    {
        get => m_active;
        set => m_active = value;
    }

    public bool PredictionEnabled
    {
        get => m_predictionEnabled;
        set => m_predictionEnabled = value;
    }

    /// <summary>Server configured range cap (5..64 m).</summary>
    public float ServerMaxReach => m_serverMaxReach;

    /// <summary>
    /// Recomputed on every read instead of cached, so the host reports whatever the current local
    /// reach gives, still capped at the 15 m ray.
    /// </summary>
    public float HostEngineReach => Math.Min(EngineReach.LocalReach(), EngineMeleeRayLengthMeters);
    public long AuthoritativeTick => m_authoritativeTick;
    public Func<long>? SequenceAllocator
    {
        get => m_sequenceAllocator;
        set => m_sequenceAllocator = value;
    }

    public CombatRngClientState? CombatRngClient { get; set; }
    public CombatRngHostState? CombatRngHost { get; set; }
    public CombatRngTelemetry? CombatTelemetry { get; set; }

    public event Action<MeleeLocalAttack>? LocalAttackCaptured;

    /// <summary>
    /// Follows GameManager.Project: RefreshInputBinding handles project changes and attach or
    /// detach, and prediction timeouts run only while a project is loaded. Exceptions from a failed
    /// binding propagate to the caller.
    /// </summary>
    public void Pump()
    {
        var project = GameManager.Project;
        RefreshInputBinding(project);
        if (project is not null)
        {
            ExpirePredictions();
        }
    }

    internal void RefreshInputBinding(Project? project)
    {
        // A different project instance, including a switch to or from null, clears every per-world
        // table before the new reference is stored. This prevents predictions, stream indexes or
        // shells from one world leaking into the next.
        if (!ReferenceEquals(project, m_project))
        {
            ResetForProject(project);
            m_project = project;
        }

        // With no project there is nothing to intercept, so every shell gets its sink removed.
        if (project is null)
        {
            DetachInputs();
            return;
        }

        // The engine is in client mode only when the terrain subsystem is the SuSubsystemTerrain
        // type and reports ClientReplica. Any other terrain runs the host paths.
        m_clientReplica = project.FindSubsystem<SubsystemTerrain>(false) is SuSubsystemTerrain terrain
                          && terrain.ClientReplica;

        var time = project.FindSubsystem<SubsystemTime>(false);
        if (time is not null)
        {
            // Example: GameTime 12.34 s gives floor(740.4) = tick 740. The client tick is reset to
            // the same value every refresh.
            m_authoritativeTick = (long)Math.Floor(time.GameTime * 60d);
            m_clientTick = m_authoritativeTick;
        }

        // A binding that failed once is never retried. The throw stops callers from running the
        // network input attach on a broken binding.
        if (m_inputBindingFailed)
        {
            throw new InvalidOperationException(
                "近战输入字段绑定已失败，不能运行联机输入附加。");
        }

        if (m_inputRef is null)
        {
            try
            {
                // All three fields are bound together. If any of them throws, the failure flag is
                // set and nothing is attached, so the engine never runs with a partial binding.
                m_inputRef = m_parentField.BindFieldRef<ComponentInput, PlayerInput>("m_playerInput");
                m_lastHitTimeRef = m_parentField.BindFieldRef<ComponentMiner, double>("m_lastHitTime");
                m_isDigBlockedRef = m_parentField.BindFieldRef<ComponentPlayer, bool>("m_isDigBlocked");
            }
            catch (Exception e)
            {
                m_inputBindingFailed = true;
                Problem("input-bind",
                    "无法绑定 ComponentInput.m_playerInput / ComponentMiner.m_lastHitTime（"
                    + e.GetType().Name + " " + e.Message + "）→ 拒绝运行联机输入附加");
                throw new InvalidOperationException(
                    "近战输入字段绑定失败。", e);
            }
        }

        // Attach runs on every refresh, so local players that appear, leave or change shells are
        // picked up without a separate event.
        AttachInputs(project);
    }

    /// <summary>
    /// Interception of a local player's attack Hit. Returns false (takes nothing, raw PlayerInput
    /// untouched) whenever the native engine path must run unchanged — inactive, no sequence
    /// allocator, no project, no Hit, not one of our local players, or no body under the click.
    /// Otherwise the click is taken over and raised as a <see cref="MeleeLocalAttack"/>.
    /// </summary>
    public bool TryAcceptHit(ComponentInput input, ComponentPlayer player)
    {
        // Each early false leaves PlayerInput untouched, so the engine's own attack branch runs as
        // if no sink were attached.
        if (!m_active || input is null || player is null)
        {
            return false;
        }

        var allocateSequence = m_sequenceAllocator;
        if (allocateSequence is null)
        {
            return false;
        }

        var project = m_project;
        if (project is null || m_inputRef is null)
        {
            return false;
        }

        var hitRay = input.PlayerInput.Hit;
        if (!hitRay.HasValue)
        {
            return false;
        }

        // Only players registered in m_localSlots by AttachInputs are taken over. A shell that
        // still points at this sink for another player is declined and logged once.
        if (!m_localSlots.TryGetValue(player, out int localSlot))
        {
            LogOnce("not-local",
                "近战输入拦截收到非本机角色（" + SafeName(player)
                + "）的攻击输入 → 不接管（走原生）");
            return false;
        }

        var miner = player.ComponentMiner;
        var body = player.ComponentBody;
        if (miner is null || body is null || player.ComponentCreatureModel is null)
        {
            return false;
        }

        var time = project.FindSubsystem<SubsystemTime>(false);
        if (time is null)
        {
            return false;
        }

        // The eye comes from the creature model, not from the ray origin. The ray's direction is
        // used when it is usable; otherwise the body's forward vector is used. When both are near
        // zero (squared length below 1e-6), the click is declined.
        var eye = player.ComponentCreatureModel.EyePosition;
        var direction = hitRay.Value.Direction;
        if (direction.LengthSquared() < 1e-6f)
        {
            direction = body.Matrix.Forward;
        }

        if (direction.LengthSquared() < 1e-6f)
        {
            return false;
        }

        direction = Vector3.Normalize(direction);

        BodyRaycastResult? bodyHit;
        try
        {
            // The miner's own digging-mode raycast gives the same body or no-body answer the
            // native attack would use. That answer decides between melee attack and dig press.
            bodyHit = miner.Raycast<BodyRaycastResult>(hitRay.Value, RaycastMode.Digging, true, true, true);
        }
        catch (Exception e)
        {
            // Still one of our shells and no Hit should reach the native branch,
            // but this one frame must not claim a target either.
            m_raycastFailures++;
            Problem("raycast", "近战目标射线查询失败（" + e.GetType().Name + " " + e.Message
                               + "）→ 本帧不接管攻击（不发请求、不占战斗流、不播 Poke/Swoosh）；"
                               + "清空 Hit 只为避免原生分支再射线一次并重复抛异常，Dig 未动");
            // Clearing the Hit stops the native branch from raycasting again in the same frame.
            // Returning true reports the click as taken even though no request is built.
            ConsumeHit(input);
            return true;
        }

        // A left click is a melee attack only when the miner's raycast finds a body; otherwise it is
        // a dig press and the native path handles it with the Hit left intact.
        if (!LanriZo.Modules.MeleeHitGate.ShouldCapture(bodyHit.HasValue))
        {
            m_digPressNotAttack++;
            m_attackFromDigSuppressed++;
            m_swooshSuppressedDig++;
            // A dig press increments all three dig counters together and leaves Hit and Dig
            // intact. The log is throttled separately to one line per 10 s.
            LogDigPressNotAttack(input, localSlot);
            return false;
        }

        bool cooldownReady;
        // Client cooldown is measured from this engine's last capture; the host reads the miner's
        // m_lastHitTime, which TryExecuteAuthoritative writes. Example: last attack at 10.0 s and
        // now 10.5 s gives 0.5, not above 0.66, so the click is blocked. At 10.7 s it passes.
        if (m_clientReplica)
        {
            cooldownReady = time.GameTime - m_lastClientAttackTime > EngineHitCooldownSeconds;
        }
        else
        {
            var lastHit = m_lastHitTimeRef is null ? 0d : m_lastHitTimeRef(miner);
            cooldownReady = time.GameTime - lastHit > EngineHitCooldownSeconds;
        }

        if (!cooldownReady)
        {
            m_cooldownBlocked++;
            // A click during cooldown is still consumed, so the native branch cannot land an
            // off-cooldown hit of its own. No request or stream index is used.
            ConsumeHit(input);
            return true;
        }

        var target = MeleeTargetRef.Air;
        // hitPoint comes from the body the ray struck, even when the target later falls back to
        // air. Swing, sound and Miss marker are placed there.
        var hitPoint = bodyHit!.Value.HitPoint();
        // The target is a body, so the click must not also dig the block behind it.
        try
        {
            if (m_isDigBlockedRef is not null)
            {
                // The ref writes the private field directly. A failed write is only logged once,
                // and the attack goes on.
                m_isDigBlockedRef(player) = true;
            }
        }
        catch (Exception)
        {
            LogOnce("dig-block", "无法写入 ComponentPlayer.m_isDigBlocked → 攻击时可能顺带挖掘（只记录一次）");
        }

        // A body that cannot be mapped to a network identity becomes an air swing. The request
        // still goes out, but it names no target.
        if (!TryResolveTargetRef(bodyHit.Value.ComponentBody, out target, out string? targetFailure))
        {
            m_targetUnmapped++;
            Problem("target-unmapped", "攻击射线命中的身体无法映射成网络目标（"
                                       + targetFailure + "）→ 按打空处理（不猜目标、不本地扣血）");
            target = MeleeTargetRef.Air;
        }

        var localTooFar = false;
        if (m_clientReplica && !target.IsAir)
        {
            // Distance runs from the eye to the struck body's bounding box and is compared against
            // the allowed distance from MeleeReachRule. Too far means the swing is sent as air and
            // drawn locally as a Miss.
            float measured = MeleeGeometry.EyeToTargetCenter(
                eye,
                bodyHit.Value.ComponentBody.BoundingBox.Min,
                bodyHit.Value.ComponentBody.BoundingBox.Max);
            // The client guard uses the caps cached from host results plus the engine's own ray length.
            var localDecision = MeleeReachRule.Evaluate(
                true,
                EngineReach.LocalReach(),
                EngineReach.IsCreative(project),
                m_cachedServerMaxReach,
                m_cachedEngineReach);
            if (!localDecision.Valid || measured > localDecision.AllowedDistanceMeters)
            {
                m_localOutOfReach++;
                localTooFar = true;
                target = MeleeTargetRef.Air;
            }
        }

        if (target.IsAir)
        {
            m_airSwingOnlyWhenIntended++;
        }

        long slotAttackIndex = 0;
        var rngRentedAtCapture = false;
        CombatSlotRolls rngRowAtCapture = default;
        string? rngStateFailure = null;
        // On a client the stream index is rented when the click is captured. If renting fails,
        // telemetry records that no prediction was possible. The request still goes out with
        // slotAttackIndex left at 0, and the failure is logged only for a targeted, in-reach
        // swing.
        if (m_clientReplica)
        {
            if (CombatRngClient is not null)
            {
                rngRentedAtCapture = CombatRngClient.TryBeginAttack(
                    localSlot, out slotAttackIndex, out rngRowAtCapture, out rngStateFailure);
            }
            else
            {
                rngStateFailure = "no-rng-state";
            }

            if (!rngRentedAtCapture)
            {
                if (CombatTelemetry is not null)
                {
                    CombatTelemetry.PredictionUnavailable++;
                }

                // When the prediction stream is unknown we skip the visual guess and still send the request.
                if (!localTooFar && !target.IsAir)
                {
                    Problem("prediction-unavailable",
                        "客户端没有战斗随机流（" + (rngStateFailure ?? "unknown")
                        + "）→ 本次不预测命中 / Miss，仍上行请求；等 COMBAT_RNG_SYNC 或结果回传的流位置纠正");
                }
            }
        }
        else
        {
            // The host's own players use client id 0. NextIndex reads the slot's next position to
            // put in the request; settlement in TryExecuteAuthoritative performs the actual roll.
            var key = new CombatRngKey(0, localSlot);
            slotAttackIndex = CombatRngHost?.NextIndex(key) ?? 0;
            if (CombatRngHost is null)
            {
                Problem("host-rng-missing", "主机没有战斗随机流状态 → 主机本机攻击无法结算（端口未装配，不伪造 index）");
            }
        }

        // The sequence is allocated after the stream rental. A non-positive value returns false
        // without the Rewind at 490, so the rented index stays with this capture.
        var sequence = allocateSequence();
        if (sequence <= 0)
        {
            return false;
        }

        var request = new MeleeAttackRequestData(
            sequence,
            m_clientTick,
            localSlot,
            target,
            eye,
            direction,
            true,
            EngineReach.LocalReach(),
            slotAttackIndex);

        // The request exists only once the Hit is cleared. If the clear fails, nothing is sent and
        // the client's rented index is handed back so its position matches the host's.
        if (!ConsumeHit(input))
        {
            // No request left this shell — hand the attack stream position back so the host's
            // authoritative stream and this client stay on the same index.
            if (m_clientReplica)
            {
                CombatRngClient?.Rewind(localSlot, slotAttackIndex);
            }

            return false;
        }

        if (m_clientReplica)
        {
            // The rented index is stored by sequence so ApplyResult or NoteRequestNotSent can
            // match or rewind exactly this attack later.
            RememberSentAttackIndex(sequence, slotAttackIndex);
        }

        // Draw the local hit/Miss through the shared stochastic stream, and skip the prediction
        // entirely when the stream is not usable.
        bool predicted = false;
        if (m_clientReplica)
        {
            // The client chooses among three presentations: too far gives swing plus an immediate
            // Miss marker; a mapped target may get a stream prediction; air gives the swing only.
            // None of them changes health locally.
            if (localTooFar)
            {
                m_localAir++;
                PresentSwing(miner, player, hitPoint, direction);
                PresentMiss(hitPoint, direction, body.Velocity);
            }
            else if (!target.IsAir)
            {
                m_localTargeted++;
                if (rngRentedAtCapture)
                {
                    // The probability is computed here from the held block and the target's
                    // current speed, for use with the roll rented at capture.
                    var probability = LocalHitProbability(miner, bodyHit.Value.ComponentBody);
                    predicted = PredictWithStream(
                        sequence, target, player, miner, hitPoint, direction,
                        slotAttackIndex, rngRowAtCapture, probability);
                }
                else
                {
                    // Stream unknown: no fabricated numbers. Swing presentation stays; the host's
                    // authoritative result decides, and nothing is rolled here.
                    PresentSwing(miner, player, hitPoint, direction);
                }
            }
            else
            {
                m_localAir++;
                PresentSwing(miner, player, hitPoint, direction);
            }

            // Recorded only on the client and only after the request and presentation are done, so
            // declined or consumed-without-request clicks do not restart the client cooldown.
            m_lastClientAttackTime = time.GameTime;
        }
        else
        {
            m_capturedHost++;
        }

        m_captured++;
        // Raised for client and host captures alike; the predicted and localTooFar flags let a
        // subscriber see how the click was shown locally.
        LocalAttackCaptured?.Invoke(new MeleeLocalAttack(request, predicted, localTooFar));
        return true;
    }

    /// <summary>
    /// Clear the native Hit so the native attack branch does not run a second time. A failed clear
    /// skips our request as well, otherwise the native same-frame attack would still roll locally and double up.
    /// </summary>
    private bool ConsumeHit(ComponentInput input)
    {
        try
        {
            // The write goes through the bound field ref, so it changes the PlayerInput stored
            // inside the component and not a copy returned by a property.
            m_inputRef!(input).Hit = null;
            return true;
        }
        catch (Exception e)
        {
            m_clearInputFailures++;
            Problem("clear-hit", "清空 PlayerInput.Hit 失败（" + e.GetType().Name + " " + e.Message
                                                  + "）→ 本次**不发请求、不做预测**（避免本地多打一次）");
            return false;
        }
    }

    private void AttachInputs(Project project)
    {
        // If listing fails, every sink is detached for this frame, so no shell can claim clicks
        // while local players are unknown.
        if (!m_spawner.TryCollectLocalPlayers(project, m_localPlayers, out var tooMany, out var failure))
        {
            DetachInputs();
            LogOnce("locals", "近战输入拦截：本机角色枚举失败（"
                              + (failure ?? "端口没有给原因") + "）→ 本帧不接管攻击输入");
            return;
        }

        if (tooMany)
        {
            Problem("locals-too-many", "本机角色超过 " + 4.ToString()
                                                       + " 个（引擎上限）→ 只接管前 "
                                                       + 4.ToString()
                                                       + " 个槽位（" + (failure ?? string.Empty) + "）");
        }

        m_localSlots.Clear();
        // Slots follow list order and stop at 4, so the fifth and later players are left to the
        // native path. Null entries or players without ComponentPlayer keep their index unused
        // instead of shifting the players after them.
        for (int i = 0; i < m_localPlayers.Count && i < 4; i++)
        {
            var player = m_localPlayers[i]?.ComponentPlayer;
            if (player is not null)
            {
                m_localSlots[player] = i;
            }
        }

        var shells = new List<SuComponentInputExtension>(m_localPlayers.Count);
        foreach (var pair in m_localSlots)
        {
            var input = pair.Key.Entity?.FindComponent<ComponentInput>();
            // Only shells found by TryGetInput are attached. The sink is assigned only when it
            // differs, and the shell is kept for later detach.
            if (m_components.TryGetInput(input, out var extension))
            {
                if (!ReferenceEquals(extension.HitSink, this))
                {
                    extension.HitSink = this;
                }

                shells.Add(extension);
            }
        }

        // Detach whatever we attached before but is no longer a current local shell — never leave
        // a stale sink that could later claim input for a player it no longer belongs to.
        for (int i = m_attachedInputs.Count - 1; i >= 0; i--)
        {
            var old = m_attachedInputs[i];
            if (old is not null && ReferenceEquals(old.HitSink, this) && !shells.Contains(old))
            {
                old.HitSink = null;
            }
        }

        m_attachedInputs.Clear();
        m_attachedInputs.AddRange(shells);
        if (m_attachedInputs.Count == 0)
        {
            LogOnce("no-shell", "近战输入拦截：本机玩家没有可用的 ComponentInput 附加 controller"
                                 + "（原类型被替换或附加已停用） → 本端攻击走原生路径"
                                 + "（客户端会本地 roll 命中，需检查原类型替换/附加注册状态）");
        }
    }

    /// <summary>
    /// Only sinks that still reference this engine are cleared, then both the shell list and the
    /// slot map are emptied, so TryAcceptHit declines all players until the next attach.
    /// </summary>
    private void DetachInputs()
    {
        for (int i = 0; i < m_attachedInputs.Count; i++)
        {
            var extension = m_attachedInputs[i];
            if (extension is not null && ReferenceEquals(extension.HitSink, this))
            {
                extension.HitSink = null;
            }
        }

        m_attachedInputs.Clear();
        m_localSlots.Clear();
    }

    private void ResetForProject(Project? project)
    {
        // The reset drops presentation (markers), prediction and stream bookkeeping, the host log
        // and lag buffers, and the client stream state. Cached reaches go back to constructor
        // values, and replica mode is re-read for the new project.
        DetachInputs();
        RemoveAllPredictionMarkers();
        m_predictions.Reset();
        m_sentAttackIndexes.Clear();
        m_sentAttackOrder.Clear();
        m_attackLog.Clear();
        m_lagCompensation.Clear();
        CombatRngClient?.Reset();
        if (CombatTelemetry is not null)
        {
            // Only the log, lag and stream-index telemetry gauges are zeroed here. Prediction and
            // rollback telemetry counters carry over across projects.
            CombatTelemetry.AttackLogStored = 0;
            CombatTelemetry.AttackLogDropped = 0;
            CombatTelemetry.LagCompSample = 0;
            CombatTelemetry.LagCompBufferFull = 0;
            CombatTelemetry.LagCompNotReady = 0;
            CombatTelemetry.CombatRngIndex = 0;
        }

        m_lastClientAttackTime = 0d;
        m_cachedServerMaxReach = m_serverMaxReach;
        m_cachedEngineReach = Math.Min(EngineReach.LocalReach(), EngineMeleeRayLengthMeters);
        m_clientReplica = project?.FindSubsystem<SubsystemTerrain>(false) is SuSubsystemTerrain terrain
                          && terrain.ClientReplica;
        m_localPlayers.Clear();
    }

    /// <summary>
    /// Resolution order is creatures, then spawner-tracked avatars, then local players. On success
    /// the out reference holds the identity; on failure it holds Air and a reason string.
    /// </summary>
    private bool TryResolveTargetRef(ComponentBody body, out MeleeTargetRef target, out string? reason)
    {
        target = MeleeTargetRef.Air;
        reason = null;
        if (body is null)
        {
            reason = "射线没有命中身体";
            return false;
        }

        var entity = body.Entity;
        if (entity is null)
        {
            reason = "命中的身体没有实体";
            return false;
        }

        // Creatures first: the client resolves its replica entities, the host its own creatures.
        if (m_clientReplica)
        {
            // A client looks for creatures among its replica entities, and the host among its own
            // spawned creatures. The lookups are kept separate because the two sides hold
            // different entity objects for the same creature.
            if (m_creatureWorld.TryGetReplicaKey(entity, out var creatureKey, out _))
            {
                target = MeleeTargetRef.Creature(creatureKey);
                return true;
            }
        }
        else if (m_creatures.TryGetHostCreatureKey(entity, out var hostKey))
        {
            target = MeleeTargetRef.Creature(hostKey);
            return true;
        }

        // Remote/local avatar shells.
        if (m_spawner.TryGetPlayerKey(entity, out var key, out _))
        {
            target = MeleeTargetRef.Avatar(key.ClientId, key.Slot);
            return true;
        }

        // The entity may be a local player that is not tracked by the spawner.
        var player = entity.FindComponent<ComponentPlayer>();
        // The hit body may be one of this machine's own players. On the host it is addressed as
        // client 0; on a client it is addressed by the transport's LocalClientId, which must be
        // assigned (0 or more) before the body counts as a target.
        if (player is not null && m_localSlots.TryGetValue(player, out var localSlot))
        {
            var local = m_clientReplica
                ? m_transport?.LocalClientId ?? -1
                : 0;
            if (local >= 0)
            {
                target = MeleeTargetRef.Avatar(local, localSlot);
                return true;
            }

            reason = "本机传输编号还没分配（LocalClientId=" + local.ToString() + "）";
            return false;
        }

        reason = "实体既不是生物复制体 / 生物，也不是联机角色或本机角色";
        return false;
    }

    /// <summary>
    /// Plays the swing and records a hit/Miss prediction drawn from the shared stochastic stream
    /// with the same probability rule the host settles with; the host's result confirms or rolls it back.
    /// </summary>
    private bool PredictWithStream(
        long sequence, in MeleeTargetRef target, ComponentPlayer player, ComponentMiner miner,
        Vector3 hitPoint, Vector3 direction,
        long attackIndex, in CombatSlotRolls rolls, float probability)
    {
        // The swing is played before any check, so disabled prediction or a full table still shows
        // the attack.
        PresentSwing(miner, player, hitPoint, direction);
        if (!m_predictionEnabled)
        {
            m_predictionDisabled++;
            return false;
        }

        // The prediction uses the U roll rented at capture and the same CombatHitProbability.Hit
        // rule as the host. With identical index and probability, both sides reach the same
        // answer.
        var predictedHit = CombatHitProbability.Hit(rolls.U, probability);
        long nowMs = (long)(NowSeconds() * 1000d);
        // The timestamp is game time in ms, from NowSeconds, so prediction expiry follows game
        // time rather than wall-clock time.
        if (!m_predictions.Begin(sequence, target, nowMs, predictedHit, attackIndex, rolls.U, probability))
        {
            m_predictionOverflow++;
            Problem("prediction-overflow", "预测表已满（" + 16.ToString()
                                                + "）→ 本次不展示红色命中标记（结果仍按主机回执处理）");
            return false;
        }

        m_predicted++;
        // The sequence is registered with no particle system, so later removal only drops the key.
        // The telemetry below splits predictions into hit and miss.
        m_predictionMarkers[sequence] = null;
        if (predictedHit)
        {
            if (CombatTelemetry is not null)
            {
                CombatTelemetry.PredictedHit++;
            }
        }
        else
        {
            if (CombatTelemetry is not null)
            {
                CombatTelemetry.PredictedMiss++;
            }
        }

        return true;
    }

    /// <summary>
    /// Client-side mirror of the hit probability: the held block's
    /// <see cref="Block.GetMeleeHitProbability"/> when something is held, combined with the
    /// target's speed through <see cref="CombatHitProbability.Compute"/>.
    /// </summary>
    private static float LocalHitProbability(ComponentMiner? miner, ComponentBody? targetBody)
    {
        // A held value of 0 counts as an empty hand: used is false and the block probability stays
        // 0. An id outside the block table or a null block entry also leaves it at 0.
        // CombatHitProbability.Compute then combines this with the target's speed.
        var held = miner?.ActiveBlockValue ?? 0;
        bool used = held != 0;
        float blockProbability = 0f;
        if (used)
        {
            int id = Game.Terrain.ExtractContents(held);
            if (id >= 0 && id < BlocksManager.Blocks.Length)
            {
                var block = BlocksManager.Blocks[id];
                if (block is not null)
                {
                    blockProbability = block.GetMeleeHitProbability(held);
                }
            }
        }

        var speed = targetBody?.Velocity.Length() ?? 0f;
        return CombatHitProbability.Compute(used, blockProbability, speed);
    }

    private void PresentSwing(ComponentMiner? miner, ComponentPlayer player, Vector3 hitPoint, Vector3 direction)
    {
        try
        {
            // The Poke animation is best effort; an exception there is swallowed so that the sound
            // still plays.
            miner?.Poke(true);
        }
        catch (Exception)
        {
        }

        var project = m_project;
        var audio = project?.FindSubsystem<SubsystemAudio>(false);
        if (audio is null)
        {
            return;
        }

        var position = hitPoint;
        var eye = player?.ComponentCreatureModel?.EyePosition ?? position;
        // If the hit point is more than 30 m from the eye (squared distance above 900), the sound
        // is placed at the eye instead. With no creature model, both values fall back to the hit
        // point.
        if ((position - eye).LengthSquared() > 30f * 30f)
        {
            position = player?.ComponentCreatureModel?.EyePosition ?? position;
        }

        try
        {
            // Pitch varies randomly in ±0.2, and the sound is played at the chosen position with 3
            // as its range argument.
            audio.PlaySound("Audio/Swoosh", 1f, m_audioRandom.Float(-0.2f, 0.2f), position, 3f, false);
            m_swooshes++;
        }
        catch (Exception e)
        {
            Problem("swoosh", "挥击声播放失败（" + e.GetType().Name + " " + e.Message + "）");
        }
    }

    private void PresentMiss(Vector3 hitPoint, Vector3 direction, Vector3 attackerVelocity)
    {
        AddHitMarker(hitPoint, direction, attackerVelocity, Color.White, "Miss");
        m_missMarkers++;
        m_missPresented++;
    }

    private ParticleSystemBase? AddHitMarker(
        Vector3 hitPoint, Vector3 direction, Vector3 attackerVelocity, Color color, string text)
    {
        var particles = m_project?.FindSubsystem<SubsystemParticles>(false);
        if (particles is null)
        {
            return null;
        }

        // The marker starts 0.75 m along the look direction past the hit point and is given
        // direction plus attacker velocity as its motion, so a running attacker's marker is
        // carried along.
        var particle = new HitValueParticleSystem(
            hitPoint + 0.75f * direction,
            direction + attackerVelocity,
            color,
            text);
        particles.AddParticleSystem(particle);
        // Returns null when there is no particles subsystem, so callers treat a marker as
        // optional.
        return particle;
    }

    private void RemovePredictionMarker(long sequence, bool countMissing)
    {
        if (!m_predictionMarkers.TryGetValue(sequence, out var marker))
        {
            return;
        }

        // The key is removed before any particle work, so a failed removal still clears the entry
        // and cannot be retried.
        m_predictionMarkers.Remove(sequence);
        if (marker is null)
        {
            return;
        }

        var particles = m_project?.FindSubsystem<SubsystemParticles>(false);
        try
        {
            // The marker is removed only if it belongs to the current project's particles
            // subsystem. One from an earlier project is left as it is.
            if (particles is not null && ReferenceEquals(marker.SubsystemParticles, particles))
            {
                particles.RemoveParticleSystem(marker);
            }
        }
        catch (Exception e)
        {
            // Failures are counted and logged only for rollbacks from host results. Timeouts,
            // resets and requests that were not sent pass false and stay silent.
            if (countMissing)
            {
                m_rollbackMarkerMissing++;
                Problem("rollback-marker", "回滚预测标记失败（" + e.GetType().Name + " " + e.Message + "）");
            }
        }
    }

    private void RemoveAllPredictionMarkers()
    {
        // The keys are copied first because RemovePredictionMarker removes from the dictionary
        // being walked. The final Clear drops anything left.
        var sequences = new List<long>(m_predictionMarkers.Keys);
        for (int i = 0; i < sequences.Count; i++)
        {
            RemovePredictionMarker(sequences[i], countMissing: false);
        }

        m_predictionMarkers.Clear();
    }

    private void ExpirePredictions()
    {
        // The cheap PendingCount check skips clock reads on frames with nothing outstanding.
        if (m_predictions.PendingCount == 0)
        {
            return;
        }

        long nowMs = (long)(NowSeconds() * 1000d);
        // Expired sequences are written into the reused scratch list, and the loop walks that
        // list, rolling back each marker and logging.
        int count = m_predictions.CollectExpired(nowMs, m_expiredScratch);
        if (count == 0)
        {
            return;
        }

        for (int i = 0; i < m_expiredScratch.Count; i++)
        {
            long sequence = m_expiredScratch[i];
            m_predictionTimedOut++;
            RemovePredictionMarker(sequence, countMissing: false);
            Problem("prediction-timeout", "预测 seq=" + sequence.ToString() + " 在 "
                                              + 3000L.ToString()
                                              + " ms 内没有等到主机结果 → 已回滚（meleePredictionTimeout 计数）");
        }
    }

    public bool TryExecuteAuthoritative(
        int sourceClientId,
        in MeleeAttackRequestData request,
        out MeleeAttackResultData result,
        out string? reason)
    {
        result = default;
        reason = null;

        // Runs on the host for its own players (client 0) and for remote requests. A false return
        // means the attack could not be settled at all; a true return always comes with a result,
        // which may be a rejection.
        var project = GameManager.Project;
        if (project is null)
        {
            reason = "no-project";
            return false;
        }

        var time = project.FindSubsystem<SubsystemTime>(false);
        if (time is null)
        {
            reason = "no-time-subsystem";
            return false;
        }

        long serverTick = (long)Math.Floor(time.GameTime * 60d);
        float maxReach = m_serverMaxReach;
        float engineReach = HostEngineReach;
        bool creative = EngineReach.IsCreative(project);

        ComponentPlayer? attacker = null;
        string? attackerIdentity = null;
        // Failure to resolve the attacker is not returned here. It goes into the adjudication
        // inputs as attackerKnown, so the verdict reports it as a reason.
        bool attackerKnown = TryResolvePlayer(project, sourceClientId, request.AttackerSlot,
            out attacker, out attackerIdentity);
        var attackerMiner = attacker?.ComponentMiner;
        var attackerBody = attacker?.ComponentBody;
        var attackerHealth = attacker?.ComponentHealth;
        bool attackerAlive = attackerHealth is not null && attackerHealth.Health > 0f;

        // Resolve the target according to the reference discriminator.
        ComponentBody? targetBody = null;
        ComponentPlayer? targetPlayer = null;
        ComponentHealth? targetHealth = null;
        bool targetResolved = true;
        string? targetIdentity = null;
        var targetRoute = request.Target;
        // Air requests skip target lookup. targetResolved stays true and health stays null, so an
        // air swing counts as an existing, living target for adjudication.
        if (!targetRoute.IsAir)
        {
            targetRoute = request.Target;
            targetResolved = TryResolveTarget(project, in targetRoute,
                out targetBody, out targetPlayer, out targetIdentity);
            targetHealth = targetBody?.Entity?.FindComponent<ComponentHealth>();
        }

        // A target with no ComponentHealth is treated as alive. A target whose body is the
        // attacker's own is flagged as self.
        bool targetAlive = targetHealth is null || targetHealth.Health > 0f;
        bool targetIsAttacker = targetBody is not null && ReferenceEquals(targetBody, attackerBody);
        bool targetInvulnerable = targetHealth is not null && targetHealth.IsInvulnerable;

        // Geometry: the miner's raycast for line of sight and the same closest-point center
        // distance the client uses for its own reach guard.
        float distance = 0f;
        bool coneOk = false;
        bool losOk = false;
        bool hasBlocker = false;
        // Default hit point for air swings and failed raycasts: 2 m along the requested look
        // direction from the requested eye.
        Vector3 hitPoint = request.EyePosition + request.LookDirection * 2f;
        if (!targetRoute.IsAir && targetBody is not null && attackerBody is not null
            && attacker?.ComponentCreatureModel is not null)
        {
            // Geometry uses the host's own eye position for the attacker, not the eye sent in the
            // request; only the look direction comes from the client.
            var eye = attacker.ComponentCreatureModel.EyePosition;
            var box = targetBody.BoundingBox;
            float measured = MeleeGeometry.EyeToTargetCenter(eye, box.Min, box.Max);
            distance = measured;
            coneOk = MeleeGeometry.InCone(eye, request.LookDirection, box.Center());
            if (attackerMiner is not null)
            {
                try
                {
                    var raycast = attackerMiner.Raycast<BodyRaycastResult>(
                        new Ray3(eye, request.LookDirection), RaycastMode.Digging, true, true, true);
                    if (raycast.HasValue)
                    {
                        var bodyHit = raycast.Value;
                        hitPoint = bodyHit.HitPoint();
                        // Line of sight holds only when the first body on the ray is the requested
                        // target. Any other body is counted as a blocker, and a ray that hits no
                        // body leaves both false.
                        bool wasTarget = ReferenceEquals(raycast.Value.ComponentBody, targetBody);
                        losOk = wasTarget;
                        hasBlocker = !wasTarget;
                    }
                }
                catch (Exception e)
                {
                    m_raycastFailures++;
                    Problem("host-raycast", "主机近战射线查询失败（" + e.GetType().Name + " " + e.Message
                                            + "）→ 按被遮挡处理");
                }
            }
        }

        // Cooldown counts as ready when the attacker has no miner. Otherwise it is the same 0.66 s
        // rule as the client, measured from m_lastHitTime, which this method writes after a
        // settlement.
        bool cooldownReady = true;
        if (attackerMiner is not null)
        {
            var lastHit = m_lastHitTimeRef is null ? 0d : m_lastHitTimeRef(attackerMiner);
            cooldownReady = time.GameTime - lastHit > EngineHitCooldownSeconds;
        }

        bool toolOk = IsToolLevelSufficient(project, attacker, attackerMiner);

        // A target that is not a player always passes. A player target passes only when world
        // settings enable friendly fire, or when the game info subsystem is missing.
        bool friendlyFireOff = targetPlayer is null
            || (project.FindSubsystem<SubsystemGameInfo>(false)?.WorldSettings.IsFriendlyFireEnabled ?? true);
        var inputs = new MeleeAdjudicationInputs(
            attackerKnown: attackerKnown,
            attackerAlive: attackerAlive,
            targetExists: targetResolved,
            targetAlive: targetAlive,
            targetIsSelf: targetIsAttacker,
            targetInvulnerable: targetInvulnerable,
            cooldownReady: cooldownReady,
            toolLevelSufficient: toolOk,
            friendlyFireAllowed: friendlyFireOff,
            aimInCone: coneOk,
            aimRayHitsTarget: losOk,
            aimRayHitsOtherBody: hasBlocker,
            measuredMeters: distance,
            serverMaxMeters: maxReach,
            engineReachMeters: engineReach,
            hostCreative: creative);

        // MeleeAdjudicator.Evaluate combines the request with all gathered facts into an accept or
        // reject verdict that carries a reason, measured distance and reach decision.
        var verdict = MeleeAdjudicator.Evaluate(request, inputs);

        // The rolls come from the attacker slot's own stream; a missing stream is never faked.
        var combatKey = new CombatRngKey(sourceClientId, request.AttackerSlot);
        // Ensure supplies the attacker slot's stream. Without a stream host port nothing is
        // settled or rejected, and the caller gets false with "rng-unavailable".
        var combatStream = CombatRngHost?.Ensure(combatKey);
        if (combatStream is null)
        {
            reason = "rng-unavailable";
            Problem("host-rng-missing", "主机没有战斗随机流状态（端口未装配）→ 拒绝结算 "
                                        + request.Describe()
                                        + "（不伪造 index / 不调引擎 roll）");
            return false;
        }

        // Rejection: report the next stream index; it is never consumed.
        if (!verdict.Accepted)
        {
            m_hostRejected++;
            PresentHostSwingIfNeeded(sourceClientId, attacker, attackerMiner, hitPoint,
                request.LookDirection, verdict.Reason);
            Problem("host-reject:" + MeleeReasons.Key(verdict.Reason),
                "主机拒绝近战 seq=" + request.Sequence.ToString()
                                    + " source=" + sourceClientId.ToString()
                                    + " target=" + request.Target.Describe()
                                    + "：" + verdict.Reason + "（实测 " + Fmt(verdict.MeasuredMeters)
                                    + " m / " + verdict.Reach.Describe()
                                    + (attackerIdentity is null ? string.Empty : " · 攻击者：" + attackerIdentity)
                                    + (targetIdentity is null ? string.Empty : " · 目标：" + targetIdentity) + "）");
            result = MeleeResults.Rejected(
                request,
                sourceClientId,
                request.AttackerSlot,
                verdict.Reason,
                serverTick,
                verdict.MeasuredMeters,
                verdict.Reach.AllowedDistanceMeters,
                maxReach,
                engineReach,
                targetBody?.BoundingBox.Center() ?? hitPoint,
                request.LookDirection,
                targetHealth?.Health ?? -1f,
                request.AttackIndex,
                combatStream.NextIndex);
            return true;
        }

        // An accepted air swing still consumes one roll, so client and host advance the slot's
        // stream by one for every accepted attack, whether it hits or not.
        if (targetRoute.IsAir)
        {
            m_hostAirSwing++;
            var airRolls = combatStream.Consume();
            if (CombatTelemetry is not null)
            {
                CombatTelemetry.CombatRngIndex = combatStream.NextIndex;
            }

            StoreAttackLog(request, sourceClientId, "air", airRolls, 0f, false, 0f, "air-swing");
            PresentHostSwingIfNeeded(sourceClientId, attacker, attackerMiner, hitPoint, request.LookDirection,
                "air-swing");
            result = MeleeResults.Executed(
                request,
                sourceClientId,
                request.AttackerSlot,
                serverTick,
                false,
                0f,
                targetHealth?.Health ?? -1f,
                0f,
                false,
                hitPoint,
                request.LookDirection,
                0f,
                verdict.Reach.AllowedDistanceMeters,
                maxReach,
                engineReach,
                airRolls.AttackIndex,
                combatStream.NextIndex,
                airRolls.U,
                airRolls.F,
                airRolls.A,
                airRolls.Reserved,
                0f,
                true);
            return true;
        }

        // Without the m_lastHitTime ref, cooldown could not be recorded, so accepted targeted
        // attacks are refused outright.
        if (m_lastHitTimeRef is null)
        {
            reason = "hit-time-unavailable";
            Problem("hit-time", "无法绑定 ComponentMiner.m_lastHitTime → 拒绝结算 " + request.Describe()
                                + "（否则冷却无从生效，不猜）");
            return false;
        }

        m_hostExecuted++;
        float before = targetHealth?.Health ?? -1f;
        // Past this point the verdict was accepted for a real target. The attacker and its miner
        // are used without null checks on that basis.
        var stats = attacker!.PlayerStats;
        // These values apply when the hand is empty or the held id has no block. Otherwise both
        // come from the held block's melee power and hit probability.
        float power = 1f;
        float hitProbability = 0.66f;
        var activeValue = attackerMiner!.ActiveBlockValue;
        if (activeValue != 0)
        {
            int id = Game.Terrain.ExtractContents(activeValue);
            if (id >= 0 && id < BlocksManager.Blocks.Length)
            {
                var block = BlocksManager.Blocks[id];
                if (block is not null)
                {
                    power = block.GetMeleePower(activeValue);
                    hitProbability = block.GetMeleeHitProbability(activeValue);
                }
            }
        }

        // Non-finite block values are refused rather than clamped.
        if (!float.IsFinite(hitProbability) || !float.IsFinite(power))
        {
            reason = "probability-nonfinite";
            Problem("host-probability", "近战命中概率 / 攻击力不是有限值（tool=" + activeValue.ToString()
                                        + " p=" + Fmt(hitProbability) + " power=" + Fmt(power)
                                        + "）→ 拒绝结算（不 clamps 冒充）");
            return false;
        }

        // Attackers without ComponentLevel get a strength factor of 1.
        float levelFactor = attacker.ComponentLevel is null ? 1f : attacker.ComponentLevel.StrengthFactor;

        // Shared stochastic stream + target-speed-aware settlement for host/client parity.
        CombatSettlementResult settlement;
        float targetSpeed = targetBody!.Velocity.Length();
        try
        {
            // Settle consumes from the slot's stream. It combines block probability, target speed,
            // block power, miner attack power and level factor into the hit decision and final
            // power.
            settlement = CombatSettlement.Settle(
                combatStream, hitProbability, targetSpeed, power,
                attackerMiner.AttackPower, levelFactor);
        }
        catch (Exception e)
        {
            m_engineHitFailures++;
            Problem("settle", "共享战斗流结算失败（" + e.GetType().Name + " " + e.Message
                              + "）→ 回执明确拒绝（绝不假装命中）");
            result = MeleeResults.Rejected(
                request, sourceClientId, request.AttackerSlot, "rng-settle", serverTick,
                distance, verdict.Reach.AllowedDistanceMeters, maxReach, engineReach,
                hitPoint, request.LookDirection, targetHealth?.Health ?? -1f,
                request.AttackIndex, combatStream.NextIndex);
            return true;
        }

        var rolls = settlement.Rolls;
        long attackIndex = rolls.AttackIndex;
        bool hit = settlement.Hit;

        try
        {
            PlaySwooshAt(targetBody.Position, request.LookDirection);

            // The cooldown stamp is written right after the swoosh and before the attack, so the
            // next request is measured from this settlement.
            m_lastHitTimeRef(attackerMiner) = time.GameTime;

            if (hit)
            {
                // The impulse applied by the engine attack is recorded so it can be replicated.
                Vector3 impulseBefore = Vector3.Zero;
                // The pending impulse is read before and after AttackBody, and the difference is
                // the impulse this attack added. Example: (0,0,0) before and (1.5,0.5,0) after
                // records (1.5,0.5,0). If either read fails, nothing is recorded.
                bool hasImpulseBefore = TryReadPendingImpulse(targetBody, out impulseBefore);
                ComponentMiner.AttackBody(
                    targetBody,
                    attackerMiner.ComponentCreature,
                    hitPoint,
                    request.LookDirection,
                    settlement.Power,
                    true);
                Vector3 impulseAfter;
                if (hasImpulseBefore && TryReadPendingImpulse(targetBody, out impulseAfter))
                {
                    Vector3 appliedImpulse = impulseAfter - impulseBefore;
                    m_spawner.RecordAuthoritativeImpulse(targetBody, appliedImpulse);
                }

                // The tool loses one durability point only on a hit.
                attackerMiner.DamageActiveTool(1);
            }
            else
            {
                AddHitMarker(hitPoint + 0.75f * request.LookDirection,
                    request.LookDirection + attackerBody!.Velocity, attackerBody.Velocity, Color.White, "Miss");
                m_missMarkers++;
                m_missPresented++;
            }

            if (stats is not null)
            {
                stats.MeleeAttacks++;
                if (hit)
                {
                    stats.MeleeHits++;
                }
            }

            attackerMiner.Poke(false);
        }
        catch (Exception e)
        {
            m_engineHitFailures++;
            // The stream goes back to the index of this roll, so the failed attack uses no stream
            // position and the rejection reports that same NextIndex.
            combatStream.SetIndex(attackIndex); // a failed settle consumes no stream position
            Problem("engine-attack", "近战引擎路径抛异常（" + e.GetType().Name + " " + e.Message
                                     + "）→ 回退战斗流 index 并明确拒绝");
            result = MeleeResults.Rejected(
                request, sourceClientId, request.AttackerSlot, "engine-error", serverTick,
                distance, verdict.Reach.AllowedDistanceMeters, maxReach, engineReach,
                hitPoint, request.LookDirection, targetHealth?.Health ?? -1f,
                request.AttackIndex, combatStream.NextIndex);
            return true;
        }

        if (CombatTelemetry is not null)
        {
            CombatTelemetry.CombatRngIndex = combatStream.NextIndex;
        }

        float after = targetHealth?.Health ?? -1f;
        // Example: health 20 before and 14 after gives damage 6. If either value is -1 (no
        // ComponentHealth), damage is 0, and a heal during the attack is clamped to 0 by Math.Max.
        float damage = before >= 0f && after >= 0f ? Math.Max(0f, before - after) : 0f;
        // The reported damage value is the health lost multiplied by the target's
        // AttackResilience; it is 0 without health.
        float mappedResilience = targetHealth is not null ? damage * targetHealth.AttackResilience : 0f;
        if (hit)
        {
            m_hostHit++;
        }
        else
        {
            m_hostMiss++;
        }

        if (targetInvulnerable)
        {
            m_hostInvulnerable++;
        }

        if (hit && damage <= 0f)
        {
            m_hostNoDamage++;
        }

        // Record the target's position for lag compensation.
        RecordLagCompensation(serverTick, in targetRoute, targetBody);
        StoreAttackLog(request, sourceClientId, request.Target.Describe(),
            rolls, settlement.Probability, hit, mappedResilience, hit ? "" : "miss");

        result = MeleeResults.Executed(
            request,
            sourceClientId,
            request.AttackerSlot,
            serverTick,
            hit,
            mappedResilience,
            after,
            damage,
            targetInvulnerable,
            hitPoint,
            request.LookDirection,
            distance,
            verdict.Reach.AllowedDistanceMeters,
            maxReach,
            engineReach,
            attackIndex,
            combatStream.NextIndex,
            rolls.U,
            rolls.F,
            rolls.A,
            rolls.Reserved,
            settlement.Probability,
            true);
        return true;
    }

    private bool TryReadPendingImpulse(ComponentBody body, out Vector3 impulse)
    {
        impulse = Vector3.Zero;
        try
        {
            // Reads the private m_totalImpulse declared on ComponentBody through the parent-field
            // helper. A non-finite component makes the read count as failed, so no impulse is
            // recorded.
            impulse = m_parentField.GetParentField<Vector3>(body, "m_totalImpulse", typeof(ComponentBody));
            return float.IsFinite(impulse.X) && float.IsFinite(impulse.Y) && float.IsFinite(impulse.Z);
        }
        catch (Exception e)
        {
            Problem("host-impulse-read", "读取攻击目标的 ComponentBody.m_totalImpulse 失败（"
                                         + e.GetType().Name + ": " + e.Message
                                         + "）→ 不会伪造客户端冲量");
            return false;
        }
    }

    private void PresentHostSwingIfNeeded(
        int sourceClientId,
        ComponentPlayer? attacker,
        ComponentMiner? miner,
        Vector3 hitPoint,
        Vector3 direction,
        string reason)
    {
        // Only the host's own players (client 0) with attacker and miner get a swing here. Remote
        // attackers see their swing through their own client and ApplyResult.
        if (sourceClientId != 0 || attacker is null || miner is null)
        {
            return;
        }

        // These reasons mean the swing did not take place (cooldown, unknown or dead attacker,
        // engine failure), so no swing is drawn.
        if (reason == "cooldown" || reason == "attacker-unknown" || reason == "attacker-dead"
            || reason == "engine-error" || reason == "engine-refused")
        {
            return;
        }

        PresentSwing(miner, attacker, hitPoint, direction);
    }

    private void StoreAttackLog(in MeleeAttackRequestData request, int sourceClientId, string target,
        in CombatSlotRolls rolls, float probability, bool hit, float damage, string reason)
    {
        var entry = new CombatAttackLogEntry(
            request.Sequence,
            rolls.AttackIndex,
            rolls.U,
            rolls.F,
            rolls.A,
            rolls.Reserved,
            target + (sourceClientId > 0 ? "@" + sourceClientId.ToString()
                                            + ":" + request.AttackerSlot.ToString()
                                       : "@host:" + request.AttackerSlot.ToString()),
            probability,
            hit,
            damage,
            reason);
        m_attackLog.Store(entry);
        if (CombatTelemetry is not null)
        {
            CombatTelemetry.AttackLogStored = m_attackLog.Stored;
            CombatTelemetry.AttackLogDropped = m_attackLog.Dropped;
        }
    }

    private void RecordLagCompensation(long serverTick, in MeleeTargetRef target,
        ComponentBody? targetBody)
    {
        if (targetBody is null)
        {
            return;
        }

        // Creatures use their network id, avatars a negative id per (client, slot).
        int id;
        if (target.IsCreature)
        {
            id = target.Id;
        }
        else if (target.IsAvatar)
        {
            // Avatars get negative ids from client id and slot, with 4 slots per client. Example:
            // client 0, slot 0 gives -1; client 2, slot 1 gives -(1+8+1) = -10. Air targets are
            // not recorded.
            id = -(1 + target.ClientId * 4 + target.Slot);
        }
        else
        {
            return;
        }

        m_lagCompensation.Record(
            id,
            serverTick,
            targetBody.Position,
            targetBody.Velocity);
        if (CombatTelemetry is not null)
        {
            CombatTelemetry.LagCompSample = m_lagCompensation.Sample;
            CombatTelemetry.LagCompBufferFull = m_lagCompensation.BufferFull;
            CombatTelemetry.LagCompNotReady = m_lagCompensation.NotReady;
        }
    }

    private void RememberSentAttackIndex(long sequence, long attackIndex)
    {
        // A repeated sequence keeps its first index, so a re-sent request cannot replace the index
        // that was rented for it.
        if (m_sentAttackIndexes.ContainsKey(sequence))
        {
            return;
        }

        m_sentAttackIndexes[sequence] = attackIndex;
        m_sentAttackOrder.Enqueue(sequence);
        // The oldest sequences are evicted first. The 257th sent attack drops the entry of the
        // first one, whose late result then finds no rented index.
        while (m_sentAttackOrder.Count > 256)
        {
            m_sentAttackIndexes.Remove(m_sentAttackOrder.Dequeue());
        }
    }

    private bool TryTakeSentAttackIndex(long sequence, out long attackIndex)
    {
        // The index is removed when taken, so a sequence can give back its rented index only once,
        // through either ApplyResult or NoteRequestNotSent.
        if (m_sentAttackIndexes.TryGetValue(sequence, out attackIndex))
        {
            m_sentAttackIndexes.Remove(sequence);
            return true;
        }

        attackIndex = -1;
        return false;
    }

    private bool TryResolvePlayer(
        Project project,
        int sourceClientId,
        int slot,
        out ComponentPlayer? player,
        out string? reason)
    {
        player = null;
        reason = null;
        // Slots outside 0..3 are refused before any lookup, matching the four slots AttachInputs
        // assigns.
        if (slot < 0 || slot > 3)
        {
            reason = "槽位 " + slot.ToString() + " 非法（0.."
                            + 3.ToString() + "）";
            return false;
        }

        PlayerData? data;
        // Client id 0 resolves to the host's own local player in that slot. Any other id goes
        // through a PlayerKey lookup of spawned avatars.
        if (sourceClientId == 0)
        {
            // Host-originated attack: resolve the host's own local player.
            if (!m_spawner.TryGetLocalPlayer(project, slot, out data, out reason))
            {
                return false;
            }
        }
        else
        {
            if (!PlayerKey.TryCreate(sourceClientId, slot, out var key, out reason))
            {
                return false;
            }

            if (!m_spawner.TryGet(key, out data) || data is null)
            {
                reason = "主机没有玩家键 " + key.ToString() + " 的联机角色（还没建好 / 已离开）";
                return false;
            }
        }

        player = data.ComponentPlayer;
        if (player is null)
        {
            reason = "玩家键 (clientId=" + sourceClientId.ToString() + ", slot="
                                 + slot.ToString() + ") 的角色没有 ComponentPlayer";
            return false;
        }

        // A player counts as resolved only with both body and miner, because the attack path uses
        // both.
        if (player.ComponentBody is null || player.ComponentMiner is null)
        {
            reason = "玩家键 (clientId=" + sourceClientId.ToString() + ", slot="
                                 + slot.ToString() + ") 的角色没有 ComponentBody / ComponentMiner";
            return false;
        }

        return true;
    }

    private bool TryResolveTarget(
        Project project,
        in MeleeTargetRef target,
        out ComponentBody? body,
        out ComponentPlayer? player,
        out string? reason)
    {
        body = null;
        player = null;
        reason = null;

        // Creature hit by its network entity id (shared with CreatureSpawnModule).
        if (target.IsCreature)
        {
            if (!m_creatures.TryGetHostCreatureToken(target.Id, out var token, out reason))
            {
                return false;
            }

            // A token that is not an Entity, or one removed from the project, counts as a missing
            // target; the request is then rejected and not retargeted.
            var entity = token as Entity;
            if (entity is null || !entity.IsAddedToProject)
            {
                reason = "生物网络键 " + target.Id.ToString() + " 的主机实体已不在世界里";
                return false;
            }

            body = entity.FindComponent<ComponentBody>();
            if (body is null)
            {
                reason = "生物网络键 " + target.Id.ToString() + " 的主机实体没有 ComponentBody";
                return false;
            }

            // A creature entity can also carry ComponentPlayer; the player then feeds the
            // friendly-fire check.
            player = entity.FindComponent<ComponentPlayer>();
            return true;
        }

        // Player hit by (clientId, slot) identity.
        if (target.IsAvatar)
        {
            if (!TryResolvePlayer(project, target.ClientId, target.Slot, out player, out reason))
            {
                return false;
            }

            body = player!.ComponentBody;
            return body is not null;
        }

        reason = "空气挥击没有目标实体";
        return false;
    }

    private static bool IsToolLevelSufficient(Project project, ComponentPlayer? player, ComponentMiner? miner)
    {
        var gameInfo = project?.FindSubsystem<SubsystemGameInfo>(false);
        if (gameInfo is null || player is null || miner is null)
        {
            // Missing game info, player or miner passes the check, as do creative mode and worlds
            // with adventure-survival mechanics disabled.
            return true;
        }

        if (gameInfo.WorldSettings.GameMode == GameMode.Creative
            || !gameInfo.WorldSettings.AreAdventureSurvivalMechanicsEnabled)
        {
            return true;
        }

        int id = Game.Terrain.ExtractContents(miner.ActiveBlockValue);
        if (id < 0 || id >= BlocksManager.Blocks.Length)
        {
            return true;
        }

        Block block = BlocksManager.Blocks[id];
        // An unknown block id or a null block entry passes. Otherwise the player's level must
        // reach the block's PlayerLevelRequired.
        return block is null || player.PlayerData.Level >= block.PlayerLevelRequired;
    }

    public bool ApplyResult(in MeleeAttackResultData result, out string? reason)
    {
        reason = null;
        // Results arriving with no project are counted as apply failures and change no caches,
        // predictions or stream positions.
        if (m_project is null)
        {
            reason = "no-project";
            m_applyFailures++;
            return false;
        }

        // Zero or negative caps in a result leave the cached values as they are, so a result
        // without reach data does not loosen or tighten the client guard.
        if (result.ServerMaxReach > 0f)
        {
            m_cachedServerMaxReach = result.ServerMaxReach;
        }

        if (result.HostEngineReach > 0f)
        {
            m_cachedEngineReach = result.HostEngineReach;
        }

        m_authoritativeTick = result.ServerTick;

        // Correlate the result with the local prediction and the stream index rented for this sequence.
        int localId = m_transport?.LocalClientId ?? -1;
        // A result counts as the client's own only when the transport id is known and equals the
        // attacker's client id. Only own results touch predictions and the stream.
        bool own = localId >= 0 && result.AttackerClientId == localId;
        long rentedIndex = -1;
        bool haveRentedIndex = own && TryTakeSentAttackIndex(result.Sequence, out rentedIndex);
        MeleePredictionRecord prediction = default;
        bool havePrediction = own && m_predictions.TryGet(result.Sequence, out prediction);
        bool predictedRedMarkerShown = false;
        bool matchKnown = true;
        if (havePrediction)
        {
            // Without a rented index the indexes cannot be compared, and the prediction is judged
            // on hit or miss alone. Example: client predicted index 7 and the host rolled 8, so
            // the result is a mismatch whatever its hit value.
            matchKnown = !haveRentedIndex || result.AttackIndex == prediction.AttackIndex;
            // A hit/Miss disagreement means the shared stream diverged and is surfaced as a rollback.
            bool resultHit = result.Accepted && result.Hit;
            bool predictionMismatch = !matchKnown
                                       || (matchKnown && resultHit != prediction.PredictedHit);

            // Every rejection rolls back the prediction, whether it predicted hit or miss. The
            // host never settled that attack, so whatever was drawn for it is withdrawn.
            if (!result.Accepted)
            {
                m_predictions.Resolve(result.Sequence, false, false);
                m_rollback++;
                if (prediction.PredictedHit && CombatTelemetry is not null)
                {
                    CombatTelemetry.PredictedHitRollback++;
                }

                RemovePredictionMarker(result.Sequence, countMissing: true);
                Problem("rollback",
                    "主机判定 seq=" + result.Sequence.ToString() + " 拒绝(" + result.Reason
                                   + ") → 回滚预测表现（删除预测标记、不播命中音）");
            }
            else if (predictionMismatch)
            {
                m_predictions.Resolve(result.Sequence, result.Accepted, result.Hit);
                m_rollback++;
                if (prediction.PredictedHit && CombatTelemetry is not null)
                {
                    CombatTelemetry.PredictedHitRollback++;
                }

                // Only an index-matched disagreement counts as a stream mismatch and resync. An
                // index gap is still rolled back but is not counted here.
                if (matchKnown && CombatTelemetry is not null)
                {
                    CombatTelemetry.CombatRngMismatch++;
                    CombatTelemetry.CombatRngResync++;
                }

                RemovePredictionMarker(result.Sequence, countMissing: true);
                Problem("rng-prediction-mismatch",
                    "预测对账失败 seq=" + result.Sequence.ToString() + "：客户端 idx="
                                    + prediction.AttackIndex.ToString() + " u=" + Fmt(prediction.PredictedU)
                                    + " p=" + Fmt(prediction.PredictedProbability) + " 预测"
                                    + (prediction.PredictedHit ? "命中" : "Miss") + "；主机 idx="
                                    + result.AttackIndex.ToString() + " "
                                    + (result.Hit ? "命中" : "Miss") + " → 回滚预测表现并按主机流位置重同步");
            }
            else
            {
                m_predictions.Resolve(result.Sequence, result.Accepted, result.Hit);
                m_predictionConfirmed++;
                if (prediction.PredictedHit)
                {
                    if (CombatTelemetry is not null)
                    {
                        CombatTelemetry.PredictedHitConfirmed++;
                    }

                    RemovePredictionMarker(result.Sequence, countMissing: false);
                    m_predictionMarkersConfirmed++;
                }
                else
                {
                    if (CombatTelemetry is not null)
                    {
                        CombatTelemetry.PredictedMissConfirmed++;
                    }

                    // A confirmed miss prediction only drops its marker entry; the host's Miss
                    // flag below still draws the marker.
                    m_predictionMarkers.Remove(result.Sequence);
                    predictedRedMarkerShown = false;
                }
            }
        }

        // Reconcile the local client's stream position with the host's rolled attack index.
        if (own && CombatRngClient is not null && result.StreamIndex >= 0)
        {
            // Reconcile gets the index rented at capture or, when that was lost, the host's attack
            // index. It is also passed the host's next stream index and whether the host accepted
            // the attack.
            long rented = haveRentedIndex ? rentedIndex : result.AttackIndex;
            var recon = CombatRngClient.Reconcile(
                result.AttackerSlot, rented, result.AttackIndex, result.StreamIndex, result.Accepted);
            if (recon == CombatRngReconcile.NoStream && !matchKnown && CombatTelemetry is not null)
            {
                CombatTelemetry.CombatRngMismatch++;
            }
        }

        uint flags = result.EffectFlags;

        // Bit 8 plays a swoosh only for other clients' attacks, since the local player already
        // heard its own at capture. Bit 1 plays the impact sound, bit 2 shows the damage number,
        // and bit 4 shows a Miss marker.
        if (!own && (flags & 8u) != 0)
        {
            PlaySwooshAt(result.Position, result.Direction);
        }

        if ((flags & 1u) != 0)
        {
            PlayImpactSound(result.Position);
        }

        if ((flags & 2u) != 0)
        {
            AddHitMarker(result.Position, result.Direction, Vector3.Zero, Color.White,
                (-result.Damage).ToString("0", CultureInfo.InvariantCulture));
            m_damagePopups++;
        }

        if ((flags & 4u) != 0 && !predictedRedMarkerShown)
        {
            AddHitMarker(result.Position, result.Direction, Vector3.Zero, Color.White, "Miss");
            m_missMarkers++;
            m_missPresented++;
        }

        if (!own)
        {
            m_observedPresented++;
        }

        // Rejections are only counted and logged by kind; cooldown and target-missing are counted
        // without a warning. Nothing is undone for them beyond the prediction rollback above.
        if (result.IsRejection)
        {
            m_rejectionPresented++;
            var rejectionKey = MeleeReasons.Key(result.Reason);
            switch (rejectionKey)
            {
                case "out-of-reach":
                    m_outOfReachPresented++;
                    Problem("result-out-of-reach", "主机拒绝 out-of-reach（实测 "
                                                   + Fmt(result.MeasuredDistance) + " m / 允许 "
                                                   + Fmt(result.AllowedDistance) + " m）→ 客户端按未命中展示（不回血、不加伤害）");
                    break;
                case "cooldown":
                    m_cooldownPresented++;
                    break;
                case "target-missing":
                    m_targetMissingPresented++;
                    break;
                default:
                    Problem("result-reject:" + rejectionKey, "主机拒绝近战 seq=" + result.Sequence.ToString()
                                          + "：" + result.Reason + " → 客户端按未命中展示");
                    break;
            }
        }
        return true;
    }

    /// <summary>
    /// A request was not sent: roll back its prediction and hand back the stream position
    /// rented for this exact sequence.
    /// </summary>
    public void NoteRequestNotSent(in MeleeAttackRequestData request, string? reason)
    {
        // Counted for every call, even when no prediction exists, for example when prediction was
        // disabled or the table was full.
        m_predictionNotSent++;
        if (m_predictions.TryGet(request.Sequence, out var predictionRecord))
        {
            m_predictions.Resolve(request.Sequence, false, false);
            m_rollback++;
            if (predictionRecord.PredictedHit && CombatTelemetry is not null)
            {
                CombatTelemetry.PredictedHitRollback++;
            }

            RemovePredictionMarker(request.Sequence, countMissing: false);
        }

        // The capture spent one shared stream position on a request that never left this client:
        // hand the position back so the next capture reuses it and the host's stream does not skip.
        if (TryTakeSentAttackIndex(request.Sequence, out _))
        {
            CombatRngClient?.Rewind(request.AttackerSlot, request.AttackIndex);
        }

        Problem("prediction-not-sent:" + (reason ?? "unknown"),
            "攻击请求 seq=" + request.Sequence.ToString() + " 没有发出（" + (reason ?? "unknown")
                                                          + "）→ 预测已回滚、战斗流 index 已撤销（客户端绝不本地扣血）");
    }

    private void PlaySwooshAt(Vector3 position, Vector3 direction)
    {
        var audio = m_project?.FindSubsystem<SubsystemAudio>(false);
        if (audio is null)
        {
            return;
        }

        try
        {
            // Same sound and pitch spread as PresentSwing, played at the result position with no
            // distance fallback and no Poke.
            audio.PlaySound("Audio/Swoosh", 1f, m_audioRandom.Float(-0.2f, 0.2f), position, 3f, false);
            m_swooshes++;
        }
        catch (Exception e)
        {
            Problem("swoosh-result", "观测端挥击声播放失败（" + e.GetType().Name + " " + e.Message + "）");
        }
    }

    private void PlayImpactSound(Vector3 position)
    {
        var audio = m_project?.FindSubsystem<SubsystemAudio>(false);
        if (audio is null)
        {
            return;
        }

        try
        {
            // A random body impact sound is picked, with pitch spread ±0.3 and a range argument of
            // 4.
            audio.PlayRandomSound("Audio/Impacts/Body", 1f, m_audioRandom.Float(-0.3f, 0.3f), position, 4f, false);
            m_impactSounds++;
        }
        catch (Exception e)
        {
            Problem("impact-sound", "命中音播放失败（" + e.GetType().Name + " " + e.Message + "）");
        }
    }

    public string Describe()
    {
        // One line of diagnostics: the counters, then the cached and configured reach values,
        // followed by the descriptions of the prediction table, telemetry (when set), attack log
        // and lag buffer.
        return "meleeCaptured=" + m_captured.ToString()
               + " meleeCapturedHost=" + m_capturedHost.ToString()
               + " meleeCooldownBlocked=" + m_cooldownBlocked.ToString()
               + " meleeClearInputFailed=" + m_clearInputFailures.ToString()
               + " meleeRaycastFailed=" + m_raycastFailures.ToString()
               + " digPressNotAttack=" + m_digPressNotAttack.ToString()
               + " attackFromDigSuppressed=" + m_attackFromDigSuppressed.ToString()
               + " swooshSuppressedDig=" + m_swooshSuppressedDig.ToString()
               + " airSwingOnlyWhenIntended=" + m_airSwingOnlyWhenIntended.ToString()
               + " meleeTargetUnmapped=" + m_targetUnmapped.ToString()
               + " meleeLocalTargeted=" + m_localTargeted.ToString()
               + " meleeLocalAir=" + m_localAir.ToString()
               + " meleeOutOfReachLocal=" + m_localOutOfReach.ToString()
               + " meleePredicted=" + m_predicted.ToString()
               + " meleePredictionDisabled=" + m_predictionDisabled.ToString()
               + " meleePredictionOverflow=" + m_predictionOverflow.ToString()
               + " meleePredictionConfirmed=" + m_predictionConfirmed.ToString()
               + " meleePredictionMarkersConfirmed=" + m_predictionMarkersConfirmed.ToString()
               + " meleeRollback=" + m_rollback.ToString()
               + " meleeRollbackMarkerFailed=" + m_rollbackMarkerMissing.ToString()
               + " meleePredictionTimeout=" + m_predictionTimedOut.ToString()
               + " meleePredictionNotSent=" + m_predictionNotSent.ToString()
               + " meleeMissPredicted=" + m_missPresented.ToString()
               + " meleeObservedPresented=" + m_observedPresented.ToString()
               + " meleeRejectionPresented=" + m_rejectionPresented.ToString()
               + " meleeOutOfReach=" + m_outOfReachPresented.ToString()
               + " meleeCooldown=" + m_cooldownPresented.ToString()
               + " meleeTargetMissing=" + m_targetMissingPresented.ToString()
               + " meleeApplyFailed=" + m_applyFailures.ToString()
               + " meleeSwoosh=" + m_swooshes.ToString()
               + " meleeImpactSound=" + m_impactSounds.ToString()
               + " meleeDamagePopup=" + m_damagePopups.ToString()
               + " meleeMissMarker=" + m_missMarkers.ToString()
               + " meleeHostExecuted=" + m_hostExecuted.ToString()
               + " meleeHostHit=" + m_hostHit.ToString()
               + " meleeHostMiss=" + m_hostMiss.ToString()
               + " meleeHostRejected=" + m_hostRejected.ToString()
               + " meleeHostAirSwing=" + m_hostAirSwing.ToString()
               + " meleeHostInvulnerable=" + m_hostInvulnerable.ToString()
               + " meleeHostNoDamage=" + m_hostNoDamage.ToString()
               + " meleeHostEngineRefused=" + m_hostEngineRefused.ToString()
               + " meleeHostEngineHitFailed=" + m_engineHitFailures.ToString()
               + " meleeServerMax=" + Fmt(m_serverMaxReach) + "m"
               + " meleeEngineReach=" + Fmt(HostEngineReach) + "m"
               + " meleeClientCachedReach=" + Fmt(m_cachedEngineReach) + "m"
               + " · " + m_predictions.Describe()
               + (CombatTelemetry is not null ? " · " + CombatTelemetry.Describe() : "")
               + " · " + m_attackLog.Describe()
               + " · lagCompTargets=" + m_lagCompensation.TargetCount.ToString();
    }

    /// <summary>
    /// Game time of the current project, or 0 with no project or time subsystem. Prediction start
    /// and expiry both use this clock.
    /// </summary>
    private double NowSeconds() => m_project?.FindSubsystem<SubsystemTime>(false)?.GameTime ?? 0d;

    private void Problem(string key, string message)
    {
        // Unlike predictions, throttling uses wall-clock milliseconds, so warnings are still
        // spaced when game time is paused.
        long now = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;
        if (m_lastProblemMs.TryGetValue(key, out long last) && now - last < ProblemLogMs)
        {
            return;
        }

        m_lastProblemMs[key] = now;
        m_diagnostics?.Warn(m_owner, message);
    }

    private void LogOnce(string key, string message)
    {
        if (!m_loggedOnce.Add(key))
        {
            return;
        }

        m_diagnostics?.Info(m_owner, message);
    }

    private static string Fmt(float value)
    {
        // Both NaN and infinities print as "NaN". Finite values keep at most two decimals: 3.14159
        // gives "3.14" and 5 gives "5".
        if (!float.IsFinite(value))
        {
            return "NaN";
        }

        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static string SafeName(ComponentPlayer player)
    {
        try
        {
            // Reading the name is guarded because this runs while building a log message for a
            // player that is not local; any failure prints "?".
            return player?.PlayerData?.Name ?? "?";
        }
        catch (Exception)
        {
            return "?";
        }
    }

    /// <summary>
    /// Wall-clock ms of the last dig-press log line. It starts at 0, so the first dig press always
    /// logs.
    /// </summary>
    private long m_lastDigPressLogMs;
    private const int DigPressLogMs = 10000;

    /// <summary>
    /// Explains why a left press did not become an attack: the engine raycast found no body, so the
    /// press is left to the native path untouched (no Hit clear, no request, no stream use, no
    /// Poke/Swoosh). Logged at most once per 10 s.
    /// </summary>
    private void LogDigPressNotAttack(ComponentInput input, int slot)
    {
        // One shared throttle for all slots: a dig press less than 10 000 ms after the last logged
        // one is still counted but not logged.
        long now = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;
        if (now - m_lastDigPressLogMs < DigPressLogMs)
        {
            return;
        }

        m_lastDigPressLogMs = now;
        bool digHeld = false;
        try
        {
            // Reports whether a Dig input is present in the same frame. A failure to read it just
            // leaves false.
            digHeld = input?.PlayerInput.Dig is not null;
        }
        catch (Exception)
        {
        }

        m_diagnostics?.Info(m_owner,
            "左键按下没有引擎等价的身体目标 → 判为挖掘按下而不是攻击（slot=" + slot.ToString()
            + " digHeld=" + digHeld.ToString()
            + "）：不接管 Hit、不发攻击请求、不消耗共享战斗流、不播 Poke/Swoosh；"
            + "Hit 原样留给原生分支，Dig 照常执行（digPressNotAttack=" + m_digPressNotAttack.ToString()
            + " attackFromDigSuppressed=" + m_attackFromDigSuppressed.ToString()
            + " swooshSuppressedDig=" + m_swooshSuppressedDig.ToString()
            + " airSwingOnlyWhenIntended=" + m_airSwingOnlyWhenIntended.ToString() + "）");
    }
}
