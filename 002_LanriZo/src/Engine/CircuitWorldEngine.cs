/*
 * Connects a circuit sync layer to the game's electricity, terrain and clock subsystems, and looks
 * each subsystem up again from GameManager.Project on every call. On the host it reports clocks
 * and captures element states and topology through the codec. On a client replica it applies host
 * states, the world clock and the circuit step, and keeps a cache of applied non-display states
 * keyed by position and face. Terrain bridge events mark topology dirty. Pump then seeds loaded
 * electric blocks, rebuilds elements, replays the cache and refreshes displays. Every public
 * member checks that it runs on the thread that constructed the engine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameEntitySystem;
using Game;
using LanriZo.Modules;
using SuAPI;
using LanriZo.Protocol.Circuit;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>
    /// Must be constructed on the thread that will use it, because the constructor records that
    /// thread's id and nearly every member throws InvalidOperationException when called from any
    /// other thread.
    /// </summary>
    public sealed class CircuitWorldEngine : ICircuitWorldPort
    {
        /// <summary>
        /// Cache entry holding the last host state applied to one client element and the host step
        /// it was applied at. AlignClientCircuitStep rewrites HostStep so a later replay uses the
        /// aligned step.
        /// </summary>
        private sealed class AuthoritativeState
        {
            public CircuitElementState State;
            public int HostStep;
        }

        private readonly TerrainBridge m_terrainBridge;
        private readonly CircuitStateCodec m_codec;
        private readonly IModParentField m_parentField;
        private readonly IModParentMethod m_parentMethod;
        private readonly CircuitUseInputSink m_interactionPresentation;
        private CircuitProbeRecorder m_probe;
        /// <summary>
        /// Thread id captured in the constructor and compared by EnsureMainThread.
        /// </summary>
        private readonly int m_mainThreadId;
        /// <summary>
        /// Client-side cache keyed by GetElementIdentity strings, so an element's position and face
        /// form the key and its type does not. Only Apply adds entries, and only for non-display
        /// element types. Removal happens on cell edits, chunk clears, reconciliation and replay
        /// misses.
        /// </summary>
        private readonly Dictionary<string, AuthoritativeState> m_authoritativeStates =
            new Dictionary<string, AuthoritativeState>(StringComparer.Ordinal);
        /// <summary>
        /// Last project that Pump saw. A change of reference resets the cache and forces a reseed
        /// and a rebuild.
        /// </summary>
        private Project m_project;
        /// <summary>
        /// Starts true so the first client Pump always rebuilds topology. It is cleared only after
        /// a whole rebuild and replay succeed.
        /// </summary>
        private bool m_topologyDirty = true;
        /// <summary>
        /// Starts true so the first rebuild also seeds electric blocks from loaded chunks. It stays
        /// pending while a seed pass finds no content-valid chunk.
        /// </summary>
        private bool m_clientElectricitySeedPending = true;
        /// <summary>
        /// Makes sure that only the first failure to scale client time is logged.
        /// </summary>
        private bool m_clientSleepScaleFailureLogged;
        private int m_lastSeededChunks;
        /// <summary>
        /// Backing delegate kept here rather than on the bridge, so subscribers are invoked only
        /// after HandleReplicaCellApplied has processed the cell.
        /// </summary>
        private Action<ChunkKey, CellEdit> m_replicaCellApplied;
        /// <summary>
        /// Label naming what last made a rebuild necessary. It is passed into probe records and
        /// goes back to "none" after a successful Pump rebuild.
        /// </summary>
        private string m_lastPumpTrigger = "none";

        public CircuitWorldEngine(
            TerrainBridge terrainBridge,
            CircuitStateCodec codec,
            IModParentField parentField,
            IModParentMethod parentMethod,
            CircuitUseInputSink interactionPresentation)
        {
            // Every dependency is required; passing null for any of them throws
            // ArgumentNullException naming the parameter.
            m_terrainBridge = terrainBridge ?? throw new ArgumentNullException("terrainBridge");
            m_codec = codec ?? throw new ArgumentNullException("codec");
            m_parentField = parentField ?? throw new ArgumentNullException("parentField");
            m_parentMethod = parentMethod ?? throw new ArgumentNullException("parentMethod");
            m_interactionPresentation = interactionPresentation ?? throw new ArgumentNullException("interactionPresentation");
            m_mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // The handlers are attached in the constructor, so replica terrain events reach this
            // engine from the moment it exists.
            m_terrainBridge.ReplicaCellApplied += HandleReplicaCellApplied;
            m_terrainBridge.ReplicaElectricCellChanged += HandleReplicaElectricCellChanged;
            m_terrainBridge.ReplicaElectricTopologyChanged += HandleReplicaElectricTopologyChanged;
        }

        public void SetCircuitProbe(CircuitProbeRecorder probe)
        {
            m_probe = probe;
        }

        public CircuitProbeRecorder CurrentCircuitProbe { get { return m_probe; } }
        /// <summary>
        /// The checked conversion throws OverflowException instead of wrapping when the resident
        /// count exceeds the int range.
        /// </summary>
        public int LoadedCellScanCount { get { return checked((int)m_terrainBridge.ResidentCount); } }
        public string LastPumpTrigger { get { return m_lastPumpTrigger; } }
        public int LastSeededChunks { get { return m_lastSeededChunks; } }

        public bool IsClientReplica
        {
            get
            {
                EnsureMainThread("IsClientReplica");
                return m_terrainBridge.ClientReplica;
            }
        }

        /// <summary>
        /// True only when a fixed time step is set and the update subsystem runs more than one
        /// update per frame. A missing project or subsystem yields false.
        /// </summary>
        public bool IsWorldAccelerated
        {
            get
            {
                EnsureMainThread("IsWorldAccelerated");
                Project project = GameManager.Project;
                SubsystemTime time = project?.FindSubsystem<SubsystemTime>(false);
                SubsystemUpdate update = project?.FindSubsystem<SubsystemUpdate>(false);
                return time != null
                    && time.FixedTimeStep.HasValue
                    && update != null
                    && update.UpdatesPerFrame > 1;
            }
        }

        /// <summary>
        /// On a client replica, sets GameTimeFactor to the real frame duration divided by the fixed
        /// step. For example, a real frame of 0.02 s with a fixed step of 0.05 s gives a factor of
        /// 0.4. On the host, or without a fixed step, it does nothing.
        /// </summary>
        public void NormalizeClientSleepTime()
        {
            EnsureMainThread("NormalizeClientSleepTime");
            if (!m_terrainBridge.ClientReplica)
                return;
            Project project = GameManager.Project;
            SubsystemTime time = project?.FindSubsystem<SubsystemTime>(false);
            // A factor of 0 is the paused state, as TryGetClock also reads it. Returning here
            // keeps normalization from resuming a paused game.
            if (time == null || !time.FixedTimeStep.HasValue || time.GameTimeFactor == 0f)
                return;

            float fixedFrame = time.FixedTimeStep.Value;
            float realFrame = global::Engine.Time.FrameDuration;
            // Guards the division and skips bad frame timings, so that a zero, NaN or infinite
            // factor is never written.
            if (fixedFrame <= 0f || realFrame <= 0f
                || float.IsNaN(realFrame) || float.IsInfinity(realFrame))
                return;

            try
            {
                // The factor is written by field name through the reflection helper rather than
                // through a property setter.
                m_parentField.ModifyParentField(
                    time,
                    "GameTimeFactor",
                    realFrame / fixedFrame,
                    typeof(SubsystemTime));
            }
            catch (Exception error)
            {
                // After the first warning, later failures return silently, so a repeating
                // per-frame failure does not flood the log.
                if (m_clientSleepScaleFailureLogged)
                    return;
                m_clientSleepScaleFailureLogged = true;
                ModLog.Warn("[ZalneRex] Client sleep time scaling could not be normalized: "
                    + error.GetType().Name + ": " + error.Message);
            }
        }

        public bool IsReady
        {
            get
            {
                EnsureMainThread("IsReady");
                Project project = GameManager.Project;
                // Ready only when electricity, terrain with a live Terrain object, game info and
                // time of day are all present.
                return project?.FindSubsystem<SubsystemElectricity>(false) != null
                    && project.FindSubsystem<SubsystemTerrain>(false)?.Terrain != null
                    && project.FindSubsystem<SubsystemGameInfo>(false) != null
                    && project.FindSubsystem<SubsystemTimeOfDay>(false) != null;
            }
        }

        /// <summary>
        /// Subscriptions are forwarded straight to the bridge, so the bridge stores these handlers
        /// and decides when they fire.
        /// </summary>
        public event Action<ChunkKey, CellEdit> HostCellChanged
        {
            add
            {
                EnsureMainThread("HostCellChanged");
                m_terrainBridge.HostCellChanged += value;
            }
            remove
            {
                EnsureMainThread("HostCellChanged");
                m_terrainBridge.HostCellChanged -= value;
            }
        }

        /// <summary>
        /// Unlike the other events, this one is stored locally and raised at the end of
        /// HandleReplicaCellApplied, after the cache and the presentation have been updated for the
        /// cell.
        /// </summary>
        public event Action<ChunkKey, CellEdit> ReplicaCellApplied
        {
            add
            {
                EnsureMainThread("ReplicaCellApplied");
                m_replicaCellApplied += value;
            }
            remove
            {
                EnsureMainThread("ReplicaCellApplied");
                m_replicaCellApplied -= value;
            }
        }

        public event Action<ChunkKey, CellEdit> ReplicaElectricTopologyChanged
        {
            add
            {
                EnsureMainThread("ReplicaElectricTopologyChanged");
                m_terrainBridge.ReplicaElectricTopologyChanged += value;
            }
            remove
            {
                EnsureMainThread("ReplicaElectricTopologyChanged");
                m_terrainBridge.ReplicaElectricTopologyChanged -= value;
            }
        }

        public event Action<ChunkKey, CellEdit> ReplicaElectricCellChanged
        {
            add
            {
                EnsureMainThread("ReplicaElectricCellChanged");
                m_terrainBridge.ReplicaElectricCellChanged += value;
            }
            remove
            {
                EnsureMainThread("ReplicaElectricCellChanged");
                m_terrainBridge.ReplicaElectricCellChanged -= value;
            }
        }

        public event Action<ChunkKey, CellEdit> HostCellPublished
        {
            add
            {
                EnsureMainThread("HostCellPublished");
                m_terrainBridge.HostCellPublished += value;
            }
            remove
            {
                EnsureMainThread("HostCellPublished");
                m_terrainBridge.HostCellPublished -= value;
            }
        }

        /// <summary>
        /// Zeroes every out value first, so a failed call returns false with default numbers and an
        /// error message. Paused is derived from GameTimeFactor being exactly 0.
        /// </summary>
        public bool TryGetClock(
            out int circuitStep,
            out double totalElapsedGameTime,
            out double timeOfDayOffset,
            out bool paused,
            out string error)
        {
            EnsureMainThread("TryGetClock");
            circuitStep = 0;
            totalElapsedGameTime = 0d;
            timeOfDayOffset = 0d;
            paused = false;
            error = null;

            Project project = GameManager.Project;
            if (project == null)
                return Fail("Current game project is unavailable.", out error);

            SubsystemElectricity electricity = project.FindSubsystem<SubsystemElectricity>(false);
            SubsystemGameInfo gameInfo = project.FindSubsystem<SubsystemGameInfo>(false);
            SubsystemTime time = project.FindSubsystem<SubsystemTime>(false);
            SubsystemTimeOfDay timeOfDay = project.FindSubsystem<SubsystemTimeOfDay>(false);
            if (electricity == null || gameInfo == null || time == null || timeOfDay == null)
                return Fail("Circuit or world clock subsystem is unavailable.", out error);

            circuitStep = electricity.CircuitStep;
            totalElapsedGameTime = gameInfo.TotalElapsedGameTime;
            timeOfDayOffset = timeOfDay.TimeOfDayOffset;
            paused = time.GameTimeFactor == 0f;
            return true;
        }

        /// <summary>
        /// Clears target and refills it with the coordinates of allocated chunks whose state passes
        /// IsContentValid, then returns how many were added. A missing terrain throws instead of
        /// returning 0.
        /// </summary>
        public int CopyLoadedChunks(List<ChunkKey> target)
        {
            EnsureMainThread("CopyLoadedChunks");
            if (target == null) throw new ArgumentNullException("target");
            target.Clear();

            Project project = GameManager.Project;
            Game.Terrain terrain = project?.FindSubsystem<SubsystemTerrain>(false)?.Terrain;
            if (terrain == null) throw new InvalidOperationException("Terrain subsystem is unavailable.");
            foreach (TerrainChunk chunk in terrain.AllocatedChunks)
            {
                if (chunk != null && ChunkContentStages.IsContentValid((int)chunk.State))
                    target.Add(new ChunkKey(chunk.Coords.X, chunk.Coords.Y));
            }
            return target.Count;
        }

        public bool IsChunkReady(ChunkKey key)
        {
            EnsureMainThread("IsChunkReady");
            Project project = GameManager.Project;
            // Any missing link in the project, terrain or chunk chain makes the chunk count as not
            // ready.
            TerrainChunk chunk = project?.FindSubsystem<SubsystemTerrain>(false)?.Terrain?.GetChunkAtCoords(key.X, key.Z);
            return chunk != null && ChunkContentStages.IsContentValid((int)chunk.State);
        }

        /// <summary>
        /// Stops at the first problem and reports a short code in failure, such as "state-null" or
        /// "invalid-face=6". An empty list returns true as long as electricity exists.
        /// </summary>
        public bool AreElementsReady(IList<CircuitElementState> states, out string failure)
        {
            EnsureMainThread("AreElementsReady");
            if (states == null) throw new ArgumentNullException("states");
            failure = null;

            Project project = GameManager.Project;
            SubsystemElectricity electricity = project?.FindSubsystem<SubsystemElectricity>(false);
            if (electricity == null)
            {
                failure = "subsystem-unavailable";
                return false;
            }

            foreach (CircuitElementState state in states)
            {
                if (state == null)
                {
                    failure = "state-null";
                    return false;
                }
                // Valid faces are 0 to 5. Anything larger is rejected before it is used as a face
                // index in GetElectricElement.
                if (state.MountingFace > 5)
                {
                    failure = "invalid-face=" + state.MountingFace;
                    return false;
                }
                if (electricity.GetElectricElement(
                        state.X,
                        state.Y,
                        state.Z,
                        (int)state.MountingFace) == null)
                {
                    failure = DescribeMissingElement(state);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a diagnostic line for an element that electricity cannot find. contents stays -1
        /// and blockType stays "unavailable" unless the cell is valid and its chunk has valid
        /// contents.
        /// </summary>
        private static string DescribeMissingElement(CircuitElementState state)
        {
            Game.Terrain terrain = GameManager.Project?.FindSubsystem<SubsystemTerrain>(false)?.Terrain;
            string blockName = "unavailable";
            int contents = -1;
            if (terrain != null && terrain.IsCellValid(state.X, state.Y, state.Z))
            {
                TerrainChunk chunk = terrain.GetChunkAtCell(state.X, state.Z);
                if (chunk != null && ChunkContentStages.IsContentValid((int)chunk.State))
                {
                    contents = Game.Terrain.ExtractContents(terrain.GetCellValueFast(state.X, state.Y, state.Z));
                    Block[] blocks = BlocksManager.Blocks;
                    // Bounds and null check on the block table, so an unknown content id leaves
                    // the name as "unavailable" instead of throwing.
                    if (blocks != null && contents >= 0 && contents < blocks.Length
                        && blocks[contents] != null)
                        blockName = blocks[contents].GetType().Name;
                }
            }
            // Example output for a missing element: "missing-element x=5 y=40 z=-3 face=2
            // expectedType=0x0000001F blockContents=-1 blockType=unavailable".
            return "missing-element x=" + state.X + " y=" + state.Y + " z=" + state.Z
                + " face=" + state.MountingFace
                + " expectedType=0x" + state.ElementType.ToString("X8", CultureInfo.InvariantCulture)
                + " blockContents=" + contents
                + " blockType=" + blockName;
        }

        /// <summary>
        /// Clears target before any check, so every early failure here leaves it empty. The chunk
        /// must be loaded with valid contents before the codec reads it.
        /// </summary>
        public bool TryCaptureChunk(
            ChunkKey key,
            List<CircuitElementState> target,
            out string error)
        {
            EnsureMainThread("TryCaptureChunk");
            if (target == null) throw new ArgumentNullException("target");
            target.Clear();
            error = null;

            Project project = GameManager.Project;
            TerrainChunk chunk = project?.FindSubsystem<SubsystemTerrain>(false)
                ?.Terrain?.GetChunkAtCoords(key.X, key.Z);
            if (chunk == null || !ChunkContentStages.IsContentValid((int)chunk.State))
                return Fail("Circuit chunk " + key + " is not loaded with valid contents.", out error);

            SubsystemElectricity electricity = project.FindSubsystem<SubsystemElectricity>(false);
            if (electricity == null)
                return Fail("SubsystemElectricity is unavailable.", out error);

            return m_codec.CaptureChunk(electricity, key.X, key.Z, target, out error);
        }

        /// <summary>
        /// Unlike the chunk captures, this does not clear target or check chunk readiness. Both are
        /// left to the codec.
        /// </summary>
        public bool TryCaptureElements(
            IList<CircuitElementState> identities,
            List<CircuitElementState> target,
            out string error)
        {
            EnsureMainThread("TryCaptureElements");
            if (identities == null) throw new ArgumentNullException("identities");
            if (target == null) throw new ArgumentNullException("target");

            SubsystemElectricity electricity = GameManager.Project?.FindSubsystem<SubsystemElectricity>(false);
            if (electricity == null)
                return Fail("SubsystemElectricity is unavailable.", out error);

            return m_codec.CaptureElements(electricity, identities, target, out error);
        }

        /// <summary>
        /// All keys are checked for readiness before the codec runs, and one unready chunk fails
        /// the whole call. target is not cleared here.
        /// </summary>
        public bool TryCaptureChunks(
            IList<ChunkKey> keys,
            IDictionary<ChunkKey, List<CircuitElementState>> target,
            out string error)
        {
            EnsureMainThread("TryCaptureChunks");
            if (keys == null) throw new ArgumentNullException("keys");
            if (target == null) throw new ArgumentNullException("target");

            Project project = GameManager.Project;
            SubsystemTerrain terrain = project?.FindSubsystem<SubsystemTerrain>(false);
            if (terrain?.Terrain == null)
                return Fail("Terrain subsystem is unavailable.", out error);

            foreach (ChunkKey key in keys)
            {
                TerrainChunk chunk = terrain.Terrain.GetChunkAtCoords(key.X, key.Z);
                if (chunk == null || !ChunkContentStages.IsContentValid((int)chunk.State))
                    return Fail("Circuit chunk " + key + " is not loaded with valid contents.", out error);
            }

            SubsystemElectricity electricity = project.FindSubsystem<SubsystemElectricity>(false);
            if (electricity == null)
                return Fail("SubsystemElectricity is unavailable.", out error);

            return m_codec.CaptureChunks(electricity, keys, target, out error);
        }

        /// <summary>
        /// Unlike TryCaptureChunks, unready chunks are recorded in chunkErrors and skipped instead
        /// of failing the call. When no key is ready, it returns true with an empty target.
        /// </summary>
        public bool TryCaptureChunksBestEffort(
            IList<ChunkKey> keys,
            IDictionary<ChunkKey, List<CircuitElementState>> target,
            IDictionary<ChunkKey, string> chunkErrors,
            out string error)
        {
            EnsureMainThread("TryCaptureChunksBestEffort");
            if (keys == null) throw new ArgumentNullException("keys");
            if (target == null) throw new ArgumentNullException("target");
            if (chunkErrors == null) throw new ArgumentNullException("chunkErrors");
            target.Clear();
            chunkErrors.Clear();
            error = null;

            Project project = GameManager.Project;
            SubsystemTerrain terrain = project?.FindSubsystem<SubsystemTerrain>(false);
            if (terrain?.Terrain == null)
                return Fail("Terrain subsystem is unavailable.", out error);

            List<ChunkKey> validKeys = new List<ChunkKey>(keys.Count);
            foreach (ChunkKey key in keys)
            {
                TerrainChunk chunk = terrain.Terrain.GetChunkAtCoords(key.X, key.Z);
                if (chunk == null || !ChunkContentStages.IsContentValid((int)chunk.State))
                    chunkErrors[key] = "Circuit chunk " + key + " is not loaded with valid contents.";
                else
                    validKeys.Add(key);
            }
            // Returning before the electricity lookup means a call with only unready chunks
            // succeeds even when electricity is unavailable.
            if (validKeys.Count == 0)
                return true;

            SubsystemElectricity electricity = project.FindSubsystem<SubsystemElectricity>(false);
            if (electricity == null)
                return Fail("SubsystemElectricity is unavailable.", out error);

            long captureStart = m_probe?.Start() ?? 0L;
            if (!m_codec.CaptureChunksBestEffort(electricity, validKeys, target, chunkErrors, out error))
            {
                if (m_probe != null)
                    m_probe.Record("electric-table-capture", captureStart, "best-effort", validKeys.Count, 0, 0, 0, 0);
                // On codec failure target is emptied, so the caller never sees a partial capture
                // alongside false.
                target.Clear();
                return false;
            }
            if (m_probe != null)
            {
                // Sums the states captured across all chunk lists. For example, lists of 3, 0 and
                // 7 states record 10 in the probe.
                int captured = 0;
                foreach (List<CircuitElementState> states in target.Values)
                    captured += states.Count;
                m_probe.Record(
                    "electric-table-capture",
                    captureStart,
                    "best-effort",
                    validKeys.Count,
                    0,
                    0,
                    captured,
                    0);
            }
            return true;
        }

        /// <summary>
        /// Same readiness checks as TryCaptureChunk, but it asks the codec for topology only.
        /// ReconcileSnapshot uses it to compare against the host.
        /// </summary>
        public bool TryCaptureChunkTopology(
            ChunkKey key,
            List<CircuitElementState> target,
            out string error)
        {
            EnsureMainThread("TryCaptureChunkTopology");
            if (target == null) throw new ArgumentNullException("target");
            target.Clear();
            error = null;

            Project project = GameManager.Project;
            TerrainChunk chunk = project?.FindSubsystem<SubsystemTerrain>(false)
                ?.Terrain?.GetChunkAtCoords(key.X, key.Z);
            if (chunk == null || !ChunkContentStages.IsContentValid((int)chunk.State))
                return Fail("Circuit chunk " + key + " is not loaded with valid contents.", out error);

            SubsystemElectricity electricity = project.FindSubsystem<SubsystemElectricity>(false);
            if (electricity == null)
                return Fail("SubsystemElectricity is unavailable.", out error);

            return m_codec.CaptureChunkTopology(electricity, key.X, key.Z, target, out error);
        }

        /// <summary>
        /// Client-only. It applies one host state and, when that succeeds for a non-display type,
        /// caches state.Clone() together with the host step under the element's identity. A later
        /// state for the same position and face replaces the earlier entry.
        /// </summary>
        public bool Apply(CircuitElementState state, int hostStep, out string error)
        {
            EnsureMainThread("Apply");
            error = null;
            if (!m_terrainBridge.ClientReplica)
                return Fail("Circuit runtime state may only be applied to a client replica.", out error);
            if (state == null)
                return Fail("Circuit state is null.", out error);

            SubsystemElectricity electricity = GameManager.Project?.FindSubsystem<SubsystemElectricity>(false);
            if (electricity == null)
                return Fail("SubsystemElectricity is unavailable.", out error);

            bool applied = m_codec.Apply(electricity, state, hostStep, out error);
            // Display element types are applied but never cached, so neither Pump replay nor step
            // alignment re-applies them.
            if (applied && !CircuitStateCodec.IsDisplayElementType(state.ElementType))
            {
                m_authoritativeStates[GetElementIdentity(state)] = new AuthoritativeState
                {
                    State = state.Clone(),
                    HostStep = hostStep
                };
            }
            return applied;
        }

        /// <summary>
        /// There is no client-replica check here, unlike Apply. A null event throws instead of
        /// returning false.
        /// </summary>
        public bool ApplyOperationEvent(CircuitEvent circuitEvent, out string error)
        {
            EnsureMainThread("ApplyOperationEvent");
            if (circuitEvent == null) throw new ArgumentNullException("circuitEvent");
            SubsystemElectricity electricity = GameManager.Project?.FindSubsystem<SubsystemElectricity>(false);
            if (electricity == null)
                return Fail("SubsystemElectricity is unavailable.", out error);
            return m_codec.ApplyOperationEvent(electricity, circuitEvent, out error);
        }

        /// <summary>
        /// Moves client electricity to hostStep. The order is: optionally drop the cache, discard
        /// scheduled simulation lists, set CircuitStep and FrameStartCircuitStep, and zero the
        /// remaining simulation time. It can then replay cached states at the new step.
        /// </summary>
        public bool AlignClientCircuitStep(int hostStep, bool restoreAuthoritativeStates, out string error)
        {
            EnsureMainThread("AlignClientCircuitStep");
            error = null;
            if (hostStep < 0)
                return Fail("Host circuit step must be non-negative.", out error);
            if (!m_terrainBridge.ClientReplica)
                return Fail("Only a client replica can align its circuit step.", out error);

            SubsystemElectricity electricity = GameManager.Project?.FindSubsystem<SubsystemElectricity>(false);
            if (electricity == null)
                return Fail("SubsystemElectricity is unavailable.", out error);

            try
            {
                // Without a restore, the cache is emptied first, so no old state can be replayed
                // by a later Pump.
                if (!restoreAuthoritativeStates)
                    m_authoritativeStates.Clear();
                // The pending simulation lists are discarded before the step jumps, so nothing
                // queued before the jump is still scheduled after it.
                ClearClientSimulationSchedule(electricity);
                m_parentField.ModifyParentField(electricity, "CircuitStep", hostStep, typeof(SubsystemElectricity));
                m_parentField.ModifyParentField(electricity, "FrameStartCircuitStep", hostStep, typeof(SubsystemElectricity));
                m_parentField.ModifyParentField(electricity, "m_remainingSimulationTime", 0f, typeof(SubsystemElectricity));
                if (restoreAuthoritativeStates)
                {
                    Game.Terrain terrain = GameManager.Project?.FindSubsystem<SubsystemTerrain>(false)?.Terrain;
                    // Iterates over a ToArray snapshot because entries are removed inside the
                    // loop, and removing from a Dictionary while enumerating it would throw.
                    foreach (KeyValuePair<string, AuthoritativeState> item in m_authoritativeStates.ToArray())
                    {
                        CircuitElementState state = item.Value.State;
                        TerrainChunk ownerChunk = terrain?.GetChunkAtCell(state.X, state.Z);
                        // Entries whose chunk is unloaded or whose element no longer exists are
                        // dropped quietly instead of failing the alignment.
                        if (ownerChunk == null || !ChunkContentStages.IsContentValid((int)ownerChunk.State))
                        {
                            m_authoritativeStates.Remove(item.Key);
                            continue;
                        }
                        if (electricity.GetElectricElement(state.X, state.Y, state.Z, (int)state.MountingFace) == null)
                        {
                            m_authoritativeStates.Remove(item.Key);
                            continue;
                        }
                        string applyError;
                        if (!m_codec.Apply(electricity, item.Value.State, hostStep, out applyError))
                        {
                            // The first failed restore aborts, although the step fields are
                            // already changed and earlier entries are already applied.
                            return Fail("Client circuit step alignment could not restore " + item.Key + ": " + applyError, out error);
                        }
                        // The entry now carries the aligned step, so a later Pump replay uses
                        // hostStep rather than the step it was first applied at.
                        item.Value.HostStep = hostStep;
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                // Any exception, including reflection failures on the private fields, becomes a
                // false return with the exception type and message.
                return Fail("Client circuit step alignment failed: " + exception.GetType().Name + ": " + exception.Message, out error);
            }
        }

        /// <summary>
        /// Returns null on success or an error message. It pumps, captures the client's topology
        /// for the chunk, checks it against the host list by identity and type, and then replaces
        /// the chunk's cached states by applying every expected state.
        /// </summary>
        public string ReconcileSnapshot(
            ChunkKey key,
            IList<CircuitElementState> expected,
            int hostStep)
        {
            EnsureMainThread("ReconcileSnapshot");
            // The label is set before Pump, so a rebuild inside Pump records this reconciliation
            // as its trigger.
            m_lastPumpTrigger = "full-snapshot-reconcile:" + key;
            if (expected == null)
                return "Snapshot state list is null.";
            if (!m_terrainBridge.ClientReplica)
                return "Full snapshot reconciliation is only valid on a client replica.";

            long pumpStart = m_probe?.Start() ?? 0L;
            // Pump runs first so that any pending topology change is rebuilt before the client
            // topology is captured and compared.
            Pump();
            m_probe?.Record("reconcile-pump", pumpStart, m_lastPumpTrigger, 1, 0, 0, 0, 0);

            var replicaState = new List<CircuitElementState>();
            long captureStart = m_probe?.Start() ?? 0L;
            string captureError;
            bool captured = TryCaptureChunkTopology(key, replicaState, out captureError);
            m_probe?.Record("reconcile-topology-capture", captureStart, "full-snapshot", 1, 0, 0, replicaState.Count, 0);
            if (!captured)
                return "Client topology capture failed: " + captureError;

            long verifyStart = m_probe?.Start() ?? 0L;
            var expectedTypes = new Dictionary<string, uint>(replicaState.Count, StringComparer.Ordinal);
            foreach (CircuitElementState state in replicaState)
            {
                string identity = GetElementIdentity(state);
                // TryAdd fails on a repeated identity. Two captured elements at the same position
                // and face make the topology invalid.
                if (!expectedTypes.TryAdd(identity, state.ElementType))
                {
                    m_probe?.Record("reconcile-topology-verify", verifyStart, "full-snapshot", 1, 0, 0, replicaState.Count, 0);
                    return "Client topology contains a duplicate circuit element at " + identity + ".";
                }
            }
            // Counts are compared before identities. For example, 4 client elements against 5 host
            // states fails here.
            if (expected.Count != expectedTypes.Count)
            {
                m_probe?.Record("reconcile-topology-verify", verifyStart, "full-snapshot", 1, 0, 0, expected.Count, 0);
                return "Client topology element count " + expectedTypes.Count
                    + " does not match host snapshot count " + expected.Count + ".";
            }

            foreach (CircuitElementState source in expected)
            {
                string identity = GetElementIdentity(source);
                uint expectedType;
                // Each host element must exist on the client at the same identity with the same
                // ElementType. A type mismatch at a matching position also fails.
                if (!expectedTypes.TryGetValue(identity, out expectedType) || expectedType != source.ElementType)
                {
                    m_probe?.Record("reconcile-topology-verify", verifyStart, "full-snapshot", 1, 0, 0, expected.Count, 0);
                    return "Client topology does not match host snapshot at " + identity + ".";
                }
            }
            m_probe?.Record("reconcile-topology-verify", verifyStart, "full-snapshot", 1, 0, 0, expected.Count, 0);

            long applyStart = m_probe?.Start() ?? 0L;
            // Old cached states for the chunk are dropped before the expected states are applied,
            // so elements absent from the snapshot are not replayed later. Apply adds back the
            // non-display ones.
            RemoveCachedStatesForChunk(key);
            foreach (CircuitElementState state in expected)
            {
                string applyError;
                // The first failed Apply returns its error, leaving earlier states in the list
                // applied and cached.
                if (!Apply(state, hostStep, out applyError))
                    return applyError;
            }
            m_probe?.Record("reconcile-state-apply", applyStart, "full-snapshot", 1, 0, 0, expected.Count, 0);
            return null;
        }

        /// <summary>
        /// Identity string of position plus face, for example "12:64:-5:2". Two elements in one
        /// cell on different faces stay distinct, and the element type plays no part.
        /// </summary>
        private static string GetElementIdentity(CircuitElementState state)
        {
            return state.X + ":" + state.Y + ":" + state.Z + ":" + state.MountingFace;
        }

        /// <summary>
        /// Client-only. It rejects NaN or infinite values, then writes both clock values and reads
        /// each one back, failing when the stored value is not exactly what was sent.
        /// </summary>
        public bool ApplyClock(
            double totalElapsedGameTime,
            double timeOfDayOffset,
            out string error)
        {
            EnsureMainThread("ApplyClock");
            error = null;
            if (!m_terrainBridge.ClientReplica)
                return Fail("World clock may only be applied to a client replica.", out error);
            if (double.IsNaN(totalElapsedGameTime) || double.IsInfinity(totalElapsedGameTime)
                || double.IsNaN(timeOfDayOffset) || double.IsInfinity(timeOfDayOffset))
                return Fail("World clock values must be finite.", out error);

            Project project = GameManager.Project;
            SubsystemGameInfo gameInfo = project?.FindSubsystem<SubsystemGameInfo>(false);
            SubsystemTimeOfDay timeOfDay = project?.FindSubsystem<SubsystemTimeOfDay>(false);
            if (gameInfo == null || timeOfDay == null)
                return Fail("World clock subsystem is unavailable.", out error);

            try
            {
                // TotalElapsedGameTime is written through its backing field by name via the
                // reflection helper, and then checked through the property.
                m_parentField.ModifyParentField(
                    gameInfo,
                    "<TotalElapsedGameTime>k__BackingField",
                    totalElapsedGameTime,
                    typeof(SubsystemGameInfo));
                if (gameInfo.TotalElapsedGameTime != totalElapsedGameTime)
                    return Fail("SubsystemGameInfo.TotalElapsedGameTime did not accept the host value.", out error);

                // TimeOfDayOffset is set through its property directly, and the read-back confirms
                // the subsystem kept the value.
                timeOfDay.TimeOfDayOffset = timeOfDayOffset;
                if (timeOfDay.TimeOfDayOffset != timeOfDayOffset)
                    return Fail("SubsystemTimeOfDay.TimeOfDayOffset did not accept the host value.", out error);
                return true;
            }
            catch (Exception exception)
            {
                return Fail("World clock apply failed: " + exception.GetType().Name + ": " + exception.Message, out error);
            }
        }

        /// <summary>
        /// Thin wrapper that adds the thread check in front of the codec's hash.
        /// </summary>
        public uint ComputeHash(IEnumerable<CircuitElementState> states)
        {
            EnsureMainThread("ComputeHash");
            return m_codec.ComputeHash(states);
        }

        public uint ComputeCapturedHash(IList<CircuitElementState> states)
        {
            EnsureMainThread("ComputeCapturedHash");
            return m_codec.ComputeCapturedHash(states);
        }

        /// <summary>
        /// Does nothing on the host. On a client, a missing electricity subsystem throws, unlike
        /// Apply, which returns false.
        /// </summary>
        public void RefreshClientDisplayElements()
        {
            EnsureMainThread("RefreshClientDisplayElements");
            if (!m_terrainBridge.ClientReplica)
                return;

            Project project = GameManager.Project;
            SubsystemElectricity electricity = project?.FindSubsystem<SubsystemElectricity>(false);
            if (electricity == null)
                throw new InvalidOperationException("SubsystemElectricity is unavailable while refreshing client display elements.");

            m_codec.RefreshDisplayElements(electricity);
        }

        public void SetDeterministicRandomSeed(uint seed, bool hostAuthority)
        {
            EnsureMainThread("SetDeterministicRandomSeed");
            // Static configuration call, so the seed and authority flag are not tied to this
            // engine instance.
            CircuitRandomSequence.Configure(seed, hostAuthority);
        }

        /// <summary>
        /// Returns false with value 0 when the cell is outside the terrain or its chunk lacks valid
        /// contents. The unchecked fast read happens only after both checks pass.
        /// </summary>
        public bool TryGetCellValue(int x, int y, int z, out int value)
        {
            EnsureMainThread("TryGetCellValue");
            value = 0;
            Project project = GameManager.Project;
            Game.Terrain terrain = project?.FindSubsystem<SubsystemTerrain>(false)?.Terrain;
            if (terrain == null || !terrain.IsCellValid(x, y, z))
                return false;
            TerrainChunk chunk = terrain.GetChunkAtCell(x, z);
            if (chunk == null || !ChunkContentStages.IsContentValid((int)chunk.State))
                return false;
            value = terrain.GetCellValueFast(x, y, z);
            return true;
        }

        public string DescribeDiagnostics()
        {
            EnsureMainThread("DescribeDiagnostics");
            return m_codec.DescribeDiagnostics();
        }

        /// <summary>
        /// Handles a replicated edit by converting chunk and local coordinates to world
        /// coordinates, with chunks 16 cells wide. Key (2,-1) with edit (5,70,9) gives (37,70,-7).
        /// It drops cached states at that cell, pushes the authoritative value to the presentation
        /// on all six faces, and then raises ReplicaCellApplied.
        /// </summary>
        private void HandleReplicaCellApplied(ChunkKey key, CellEdit edit)
        {
            EnsureMainThread("HandleReplicaCellApplied");
            int x = key.X * 16 + edit.X;
            int y = edit.Y;
            int z = key.Z * 16 + edit.Z;
            // Cache entries at the edited cell are removed, so a replay cannot restore an element
            // state over the host's new cell content.
            RemoveCachedStatesForCell(x, y, z);

            int value;
            // The cell must be readable right after the replica applied it. Otherwise the handler
            // throws into the bridge's event call.
            if (!TryGetCellValue(x, y, z, out value))
                throw new InvalidOperationException(
                    "Applied replica cell is unavailable at (" + x + "," + y + "," + z + ").");
            TerrainResyncDiagnosticWindow diagnostics = m_terrainBridge.ResyncDiagnostics;
            bool diagnosticActive = diagnostics != null && diagnostics.IsActive;
            // HasPendingOperationAt runs only when a resync diagnostic window is active, because
            // of the && short-circuit.
            bool noPending = diagnosticActive && !m_interactionPresentation.HasPendingOperationAt(x, y, z);
            long writeStart = noPending
                ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
            // Faces 0 to 5 are all written with the same cell value.
            for (int face = 0; face < 6; face++)
                m_interactionPresentation.ApplyAuthoritativeCell(x, y, z, face, value);
            if (noPending)
            {
                // Records the elapsed Stopwatch ticks of the six-face write, measured only when no
                // operation was pending at the cell.
                diagnostics.RecordNoPendingSixFaceRollback(
                    System.Diagnostics.Stopwatch.GetTimestamp() - writeStart);
            }
            m_replicaCellApplied?.Invoke(key, edit);
        }

        /// <summary>
        /// A topology change only marks the state dirty and records the trigger. The rebuild is
        /// deferred to the next Pump.
        /// </summary>
        private void HandleReplicaElectricTopologyChanged(ChunkKey key, CellEdit edit)
        {
            EnsureMainThread("HandleReplicaElectricTopologyChanged");
            m_topologyDirty = true;
            m_lastPumpTrigger = "terrain-topology-change:" + key;
        }

        /// <summary>
        /// After an electric cell change, if no face 0 to 5 at the cell has an element, the
        /// registered topology is treated as stale. Y is used as is, because only X and Z are
        /// chunk-relative.
        /// </summary>
        private void HandleReplicaElectricCellChanged(ChunkKey key, CellEdit edit)
        {
            EnsureMainThread("HandleReplicaElectricCellChanged");
            int x = key.X * 16 + edit.X;
            int z = key.Z * 16 + edit.Z;
            SubsystemElectricity electricity = GameManager.Project?.FindSubsystem<SubsystemElectricity>(false);
            if (electricity == null)
                return;
            bool hasElement = false;
            for (int face = 0; face < 6; face++)
            {
                if (electricity.GetElectricElement(x, edit.Y, z, face) != null)
                {
                    hasElement = true;
                    break;
                }
            }
            if (!hasElement)
            {
                m_topologyDirty = true;
                m_lastPumpTrigger = "electric-element-missing:" + key;
            }
        }

        /// <summary>
        /// Classifies a replica edit by the block now at the cell: true when that block implements
        /// IElectricElementBlock. An unreadable cell or an out-of-range content id throws.
        /// </summary>
        public bool IsElectricTopologyCell(ChunkKey key, CellEdit edit)
        {
            EnsureMainThread("IsElectricTopologyCell");
            int x = key.X * 16 + edit.X;
            int z = key.Z * 16 + edit.Z;
            int value;
            if (!TryGetCellValue(x, edit.Y, z, out value))
                throw new InvalidOperationException(
                    "Cannot inspect circuit topology at unavailable cell ("
                    + x + "," + edit.Y + "," + z + ").");
            int contents = Game.Terrain.ExtractContents(value);
            Block[] blocks = BlocksManager.Blocks;
            if (blocks == null || contents < 0 || contents >= blocks.Length)
                throw new InvalidOperationException(
                    "Block database is unavailable while classifying a circuit topology edit.");
            // A null block entry simply yields false through the is test.
            return blocks[contents] is IElectricElementBlock;
        }

        public bool IsElectricTopologyChange(int oldValue, int newValue, int x, int y, int z)
        {
            EnsureMainThread("IsElectricTopologyChange");
            return m_terrainBridge.IsElectricTopologyChange(oldValue, newValue, x, y, z);
        }

        /// <summary>
        /// Throwing form of TryGetCellValue, for callers that require the cell to be loaded.
        /// </summary>
        public int GetCellValue(int x, int y, int z)
        {
            EnsureMainThread("GetCellValue");
            int value;
            if (!TryGetCellValue(x, y, z, out value))
                throw new InvalidOperationException(
                    "Cell is unavailable at " + x + "," + y + "," + z + ".");
            return value;
        }

        public bool IsElectricTopologyElementAt(int x, int y, int z)
        {
            EnsureMainThread("IsElectricTopologyElementAt");
            // Same classification as IsElectricTopologyCell, but it takes world coordinates and
            // goes through GetCellValue, which throws on an unavailable cell.
            int contents = Game.Terrain.ExtractContents(GetCellValue(x, y, z));
            Block[] blocks = BlocksManager.Blocks;
            if (blocks == null || contents < 0 || contents >= blocks.Length)
                throw new InvalidOperationException(
                    "Block database is unavailable while reading circuit cell.");
            return blocks[contents] is IElectricElementBlock;
        }

        /// <summary>
        /// Clears target, requires a loaded chunk with valid contents and the electricity
        /// subsystem, and then lets the codec fill identity-keyed topology values.
        /// </summary>
        public bool TryCaptureChunkTopologyValues(
            ChunkKey key,
            IDictionary<string, int> target,
            out string error)
        {
            EnsureMainThread("TryCaptureChunkTopologyValues");
            if (target == null) throw new ArgumentNullException("target");
            target.Clear();
            error = null;
            Project project = GameManager.Project;
            TerrainChunk chunk = project?.FindSubsystem<SubsystemTerrain>(false)
                ?.Terrain?.GetChunkAtCoords(key.X, key.Z);
            if (chunk == null || !ChunkContentStages.IsContentValid((int)chunk.State))
            {
                error = "Circuit chunk " + key + " is not loaded with valid contents.";
                return false;
            }
            SubsystemElectricity electricity = project.FindSubsystem<SubsystemElectricity>(false);
            if (electricity == null)
            {
                error = "SubsystemElectricity is unavailable.";
                return false;
            }
            return m_codec.CaptureChunkTopologyValues(
                electricity,
                key.X,
                key.Z,
                target,
                out error);
        }

        /// <summary>
        /// Removes cached states whose world X and Z fall in the chunk. The arithmetic right shift
        /// by 4 floors toward negative infinity, so 31&gt;&gt;4 is 1, -1&gt;&gt;4 is -1 and
        /// -17&gt;&gt;4 is -2.
        /// </summary>
        public void ClearAuthoritativeStatesForChunk(ChunkKey key)
        {
            EnsureMainThread("ClearAuthoritativeStatesForChunk");
            foreach (KeyValuePair<string, AuthoritativeState> item in
                m_authoritativeStates.Where(candidate =>
                    candidate.Value.State.X >> 4 == key.X && candidate.Value.State.Z >> 4 == key.Z).ToArray())
            {
                m_authoritativeStates.Remove(item.Key);
            }
        }

        /// <summary>
        /// Only valid on a client replica, where it forces the next Pump to rebuild. On the host it
        /// throws.
        /// </summary>
        public void MarkClientCircuitTopologyDirty(ChunkKey key)
        {
            EnsureMainThread("MarkClientCircuitTopologyDirty");
            if (!m_terrainBridge.ClientReplica)
                throw new InvalidOperationException("Client circuit topology cannot be dirtied on the host.");
            m_topologyDirty = true;
            m_lastPumpTrigger = "circuit-operation-topology:" + key;
        }

        /// <summary>
        /// Drops every cached state and arranges for the next client Pump to reseed and rebuild.
        /// </summary>
        public void ResetClientCircuitState()
        {
            EnsureMainThread("ResetClientCircuitState");
            m_authoritativeStates.Clear();
            m_topologyDirty = true;
            m_clientElectricitySeedPending = true;
            m_lastPumpTrigger = "client-reset";
        }

        /// <summary>
        /// On the host, it clears the cache, forgets the project and marks topology dirty, so a
        /// later switch to replica starts from scratch. On a client, a project change resets
        /// everything. A clean topology returns early. Otherwise it seeds if pending, rebuilds
        /// elements, replays cached states and refreshes displays before clearing the dirty flag.
        /// </summary>
        public void Pump()
        {
            EnsureMainThread("Pump");
            if (!m_terrainBridge.ClientReplica)
            {
                m_authoritativeStates.Clear();
                m_topologyDirty = true;
                m_project = null;
                return;
            }

            Project project = GameManager.Project;
            // Projects are compared by reference, so loading a new world drops cached states that
            // belong to the old one.
            if (!ReferenceEquals(m_project, project))
            {
                m_project = project;
                m_authoritativeStates.Clear();
                m_topologyDirty = true;
                m_clientElectricitySeedPending = true;
                m_lastPumpTrigger = "project-change";
            }

            if (!m_topologyDirty)
                return;

            SubsystemElectricity electricity = project?.FindSubsystem<SubsystemElectricity>(false);
            // Without electricity it returns with the dirty flag still set, so a later Pump
            // retries.
            if (electricity == null)
                return;

            // Stays true unless seeding runs and finds no loaded chunk. In that case seeding stays
            // pending for the next rebuild.
            bool electricitySeedCompleted = true;
            try
            {
                if (m_clientElectricitySeedPending)
                {
                    long seedStart = m_probe?.Start() ?? 0L;
                    electricitySeedCompleted = SeedLoadedElectricityElements(
                        project,
                        electricity,
                        out m_lastSeededChunks);
                    if (m_probe != null)
                        m_probe.Record("seed-loaded-electricity", seedStart, m_lastPumpTrigger, m_lastSeededChunks, 0, 0, 0, 0);
                }
                long topologyStart = m_probe?.Start() ?? 0L;
                // Rebuilds the electric elements by calling the subsystem's parameterless
                // UpdateElectricElements through the reflection helper.
                m_parentMethod.InvokeParentMethod(
                    electricity,
                    "UpdateElectricElements",
                    Type.EmptyTypes,
                    Array.Empty<object>());
                if (m_probe != null)
                    m_probe.Record("topology-rebuild", topologyStart, m_lastPumpTrigger, LoadedCellScanCount, 0, 0, 0, 0);
                long replayStart = m_probe?.Start() ?? 0L;
                // Replay follows the rebuild because ReapplyAuthoritativeStates drops every entry
                // whose element GetElectricElement cannot find. Running it earlier could discard
                // states for elements that are not registered yet.
                ReapplyAuthoritativeStates(electricity);
                if (m_probe != null)
                    m_probe.Record("authoritative-replay", replayStart, m_lastPumpTrigger, LoadedCellScanCount, 0, 0, m_authoritativeStates.Count, 0);
                m_codec.RefreshDisplayElements(electricity);
                // The dirty flag is cleared only after every step has succeeded. An exception
                // leaves it set, so the next Pump repeats the whole refresh.
                m_topologyDirty = false;
                if (electricitySeedCompleted)
                    m_clientElectricitySeedPending = false;
                m_lastPumpTrigger = "none";
            }
            catch (Exception error)
            {
                // Any failure is rethrown as InvalidOperationException with the original as its
                // inner exception.
                throw new InvalidOperationException(
                    "Client electric topology refresh failed without running circuit simulation.",
                    error);
            }
        }

        /// <summary>
        /// Scans every cell of each content-valid chunk, 16 by 16 by 256 cells or 65,536 per chunk,
        /// and calls OnElectricElementBlockGenerated for each electric block. It returns whether
        /// any chunk was scanned and throws when terrain or the block table is missing.
        /// </summary>
        private static bool SeedLoadedElectricityElements(
            Project project,
            SubsystemElectricity electricity,
            out int scannedChunks)
        {
            scannedChunks = 0;
            Game.Terrain terrain = project?.FindSubsystem<SubsystemTerrain>(false)?.Terrain;
            Block[] blocks = BlocksManager.Blocks;
            if (terrain == null || blocks == null)
                throw new InvalidOperationException(
                    "Client electricity cannot seed before terrain and blocks are ready.");

            bool hasChunks = false;
            foreach (TerrainChunk chunk in terrain.AllocatedChunks)
            {
                if (chunk == null || !ChunkContentStages.IsContentValid((int)chunk.State))
                    continue;
                hasChunks = true;
                scannedChunks++;
                // Origin.X and Origin.Y are the chunk's world X and Z start, so Origin.Y bounds
                // the z loop.
                for (int x = chunk.Origin.X; x < chunk.Origin.X + 16; x++)
                    for (int z = chunk.Origin.Y; z < chunk.Origin.Y + 16; z++)
                        for (int y = 0; y < 256; y++)
                        {
                            int contents = Game.Terrain.ExtractContents(terrain.GetCellValueFast(x, y, z));
                            if (contents >= 0 && contents < blocks.Length
                                && blocks[contents] is IElectricElementBlock)
                            {
                                electricity.OnElectricElementBlockGenerated(x, y, z);
                            }
                        }
            }
            return hasChunks;
        }

        /// <summary>
        /// Re-applies each cached state at its own stored HostStep. Entries with a face above 5, or
        /// without an element, are removed. A failed apply throws, and Pump wraps that exception.
        /// </summary>
        private void ReapplyAuthoritativeStates(SubsystemElectricity electricity)
        {
            foreach (KeyValuePair<string, AuthoritativeState> item in m_authoritativeStates.ToArray())
            {
                CircuitElementState state = item.Value.State;
                if (state.MountingFace > 5
                    || electricity.GetElectricElement(state.X, state.Y, state.Z, (int)state.MountingFace) == null)
                {
                    m_authoritativeStates.Remove(item.Key);
                    continue;
                }
                string error;
                if (!m_codec.Apply(electricity, state, item.Value.HostStep, out error))
                    throw new InvalidOperationException("Client authoritative circuit state replay failed for " + item.Key + ": " + error);
            }
        }

        /// <summary>
        /// Same chunk selection as ClearAuthoritativeStatesForChunk. Matches are copied with
        /// ToArray before removal.
        /// </summary>
        private void RemoveCachedStatesForChunk(ChunkKey key)
        {
            foreach (KeyValuePair<string, AuthoritativeState> item in m_authoritativeStates.Where(candidate =>
                         candidate.Value.State.X >> 4 == key.X && candidate.Value.State.Z >> 4 == key.Z).ToArray())
            {
                m_authoritativeStates.Remove(item.Key);
            }
        }

        /// <summary>
        /// Removes every cached face at one world cell, matching on X, Y and Z only.
        /// </summary>
        private void RemoveCachedStatesForCell(int x, int y, int z)
        {
            foreach (KeyValuePair<string, AuthoritativeState> item in m_authoritativeStates.Where(candidate =>
                         candidate.Value.State.X == x && candidate.Value.State.Y == y
                         && candidate.Value.State.Z == z).ToArray())
                m_authoritativeStates.Remove(item.Key);
        }

        /// <summary>
        /// Reads the private future simulation dictionary by name and clears it, then sets the
        /// next-step list to null. A missing field or a non-dictionary value throws.
        /// </summary>
        private void ClearClientSimulationSchedule(SubsystemElectricity electricity)
        {
            System.Collections.IDictionary schedules = m_parentField.GetParentField<object>(
                electricity,
                "m_futureSimulateLists",
                typeof(SubsystemElectricity)) as System.Collections.IDictionary;
            if (schedules == null)
                throw new InvalidOperationException("SubsystemElectricity.m_futureSimulateLists is unavailable on the client replica.");
            schedules.Clear();
            m_parentField.ModifyParentField(
                electricity,
                "m_nextStepSimulateList",
                null,
                typeof(SubsystemElectricity));
        }

        /// <summary>
        /// Throws when called from any thread other than the one that constructed the engine.
        /// </summary>
        private void EnsureMainThread(string operation)
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != m_mainThreadId)
                throw new InvalidOperationException(operation + " must run on the circuit world main thread.");
        }

        /// <summary>
        /// Sets error to message and returns false, so failure paths can be a single return
        /// statement.
        /// </summary>
        private static bool Fail(string message, out string error)
        {
            error = message;
            return false;
        }
    }
}
