/*
 * Wraps several block-behavior subsystems, plus electricity and explosions, so that each
 * terrain-changing callback first asks ReplicaGates.Allow whether its mutation source may run;
 * when it may, the base logic runs and ReplicaGates.RescueEvolutionCells follows. When it may not,
 * the callback does nothing, or it drops the base class's queued work. Deciduous leaves also
 * compare a cell before and after generation, and SeasonLeavesChange reports season-style leaves
 * writes to SuSubsystemTerrain and to an optional static listener. On a client, electricity
 * advances the circuit up to a target step taken from CircuitSimulationPauseSignal, with certain
 * input elements held out of the solver. On the host, it checks each step before running it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Engine;
using Game;
using GameEntitySystem;
using TemplatesDatabase;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>
    /// Classifies a before/after cell value pair as a season-driven leaves write, and forwards the
    /// cell to the terrain and to a listener.
    /// </summary>
    internal static class SeasonLeavesChange
    {
        /// <summary>
        /// Optional listener called with the cell coordinates on every Note, after the terrain has
        /// been told.
        /// </summary>
        internal static Action<int, int, int> Notifier;

        /// <summary>
        /// A write counts when the new block is fallen leaves, whatever was there before. It also
        /// counts when the block stays the same leaves-patch contents and only the low six data
        /// bits change. Identical values and writes that clear the cell to contents 0 never count.
        /// </summary>
        internal static bool IsLeavesSeasonWrite(int before, int after)
        {
            if (before == after)
            {
                return false;
            }
            int oldContents = Game.Terrain.ExtractContents(before);
            int newContents = Game.Terrain.ExtractContents(after);
            if (newContents == 0)
            {
                return false;
            }
            // This check comes before the contents comparison, so placing fallen leaves over any
            // other block still counts.
            if (newContents == FallenLeavesBlock.Index)
            {
                return true;
            }
            if (oldContents != newContents)
            {
                return false;
            }
            if (!LeavesPatchContents.IsLeavesPatch(newContents))
            {
                return false;
            }
            int oldShade = Game.Terrain.ExtractData(before);
            int newShade = Game.Terrain.ExtractData(after);
            // -64 masks off the low six bits, so any difference above them rejects the write.
            // Example: shades 69 and 71 XOR to 2, which gives true; shades 5 and 69 XOR to 64,
            // which gives false.
            return ((oldShade ^ newShade) & -64) == 0;
        }

        /// <summary>
        /// The terrain hook applies only when the terrain is a SuSubsystemTerrain; otherwise only
        /// the static listener hears about the cell.
        /// </summary>
        internal static void Note(SubsystemTerrain terrain, int x, int y, int z)
        {
            (terrain as SuSubsystemTerrain)?.NoteLeavesMutationCell(x, y, z);
            Action<int, int, int> notifier = Notifier;
            notifier?.Invoke(x, y, z);
        }
    }

    /// <summary>
    /// Gates leaves generation and polling. When the gate is closed, only the falling-leaf
    /// particles are queued, so the visual effect stays while the block is left untouched.
    /// </summary>
    public sealed class SuSubsystemDeciduousLeavesBlockBehavior : SubsystemDeciduousLeavesBlockBehavior
    {
        /// <summary>
        /// Cached reflection handle for the base class's non-public particle method, looked up on
        /// first use.
        /// </summary>
        private static MethodInfo s_queueLeafParticles;
        /// <summary>
        /// One flag shared by the lookup failure and the call failure, so at most one warning is
        /// logged for either.
        /// </summary>
        private static bool s_queueLeafParticlesMissingLogged;

        /// <summary>
        /// The cell is read on both sides of the base call so that only the net change made by
        /// generation is classified. A read failure turns into 0, which IsLeavesSeasonWrite never
        /// treats as a change unless the new value is fallen leaves.
        /// </summary>
        public override void OnBlockGenerated(int value, int x, int y, int z, bool isLoaded)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.DeciduousLeaves))
            {
                QueueLeafParticlesOnly(value, x, y, z);
                return;
            }
            Point3 cell = new Point3(x, y, z);
            int before = ReadCellValueForSeasons(cell);
            base.OnBlockGenerated(value, x, y, z, isLoaded);
            int after = ReadCellValueForSeasons(cell);
            if (SeasonLeavesChange.IsLeavesSeasonWrite(before, after))
            {
                SeasonLeavesChange.Note(SubsystemTerrain, x, y, z);
            }
            // Runs after the season note, and only on the allowed path.
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        /// <summary>
        /// Polling is gated like generation but does not take part in season-change detection.
        /// </summary>
        public override void OnPoll(int value, int x, int y, int z, int pollPass)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.DeciduousLeaves))
            {
                QueueLeafParticlesOnly(value, x, y, z);
                return;
            }
            base.OnPoll(value, x, y, z, pollPass);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        /// <summary>
        /// Returns 0 instead of throwing, so a failed read cannot stop generation. With before = 0,
        /// a leaves patch in the after value fails the same-contents test.
        /// </summary>
        private int ReadCellValueForSeasons(Point3 cell)
        {
            try
            {
                return ReplicaGates.ReadCellValue(SubsystemTerrain, cell);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Calls the base particle routine through reflection with the block arguments unchanged.
        /// Failures are logged and swallowed, so a closed gate never throws from here.
        /// </summary>
        private void QueueLeafParticlesOnly(int value, int x, int y, int z)
        {
            // The lookup is retried on each call while it returns null, because a null result is
            // not cached as "missing".
            if (s_queueLeafParticles == null)
            {
                s_queueLeafParticles = typeof(SubsystemDeciduousLeavesBlockBehavior).GetMethod(
                    "QueueLeafParticles",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            }
            if (s_queueLeafParticles == null)
            {
                if (!s_queueLeafParticlesMissingLogged)
                {
                    s_queueLeafParticlesMissingLogged = true;
                    ModLog.Warn("[ZalneRex] evergreen-leaves: engine QueueLeafParticles is unavailable -> 客户端秋季落叶粒子缺失（明确失败，不静默）");
                }
                return;
            }
            try
            {
                s_queueLeafParticles.Invoke(this, new object[] { value, x, y, z });
            }
            catch (Exception exc)
            {
                if (!s_queueLeafParticlesMissingLogged)
                {
                    s_queueLeafParticlesMissingLogged = true;
                    ModLog.Warn("[ZalneRex] evergreen-leaves: QueueLeafParticles call failed -> 客户端秋季落叶粒子缺失：" +
                        exc.GetType().Name + " " + exc.Message);
                }
            }
        }
    }

    /// <summary>
    /// Cactus polling and neighbor changes are skipped entirely while the Cactus source is gated.
    /// </summary>
    public sealed class SuSubsystemCactusBlockBehavior : SubsystemCactusBlockBehavior
    {
        public override void OnPoll(int value, int x, int y, int z, int pollPass)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Cactus))
            {
                return;
            }
            base.OnPoll(value, x, y, z, pollPass);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Cactus))
            {
                return;
            }
            base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }
    }

    /// <summary>
    /// Rot polling is skipped entirely while the Rot source is gated.
    /// </summary>
    public sealed class SuSubsystemRotBlockBehavior : SubsystemRotBlockBehavior
    {
        public override void OnPoll(int value, int x, int y, int z, int pollPass)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Rot))
            {
                return;
            }
            base.OnPoll(value, x, y, z, pollPass);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }
    }

    /// <summary>
    /// Carpet polling and neighbor reactions are skipped entirely while the Carpet source is gated.
    /// </summary>
    public sealed class SuSubsystemCarpetBlockBehavior : SubsystemCarpetBlockBehavior
    {
        public override void OnPoll(int value, int x, int y, int z, int pollPass)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Carpet))
            {
                return;
            }
            base.OnPoll(value, x, y, z, pollPass);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Carpet))
            {
                return;
            }
            base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }
    }

    /// <summary>
    /// Fallen-leaves polling and neighbor reactions are skipped entirely while the FallenLeaves
    /// source is gated.
    /// </summary>
    public sealed class SuSubsystemFallenLeavesBlockBehavior : SubsystemFallenLeavesBlockBehavior
    {
        public override void OnPoll(int value, int x, int y, int z, int pollPass)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.FallenLeaves))
            {
                return;
            }
            base.OnPoll(value, x, y, z, pollPass);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.FallenLeaves))
            {
                return;
            }
            base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }
    }

    /// <summary>
    /// Besides polling and neighbor changes, the soil behavior's own per-frame update is gated by
    /// re-implementing IUpdateable.Update on this class.
    /// </summary>
    public sealed class SuSubsystemSoilBlockBehavior : SubsystemSoilBlockBehavior, IUpdateable
    {
        public override void OnPoll(int value, int x, int y, int z, int pollPass)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Soil))
            {
                return;
            }
            base.OnPoll(value, x, y, z, pollPass);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Soil))
            {
                return;
            }
            base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        /// <summary>
        /// When the gate is closed, the base update does not run, and the base class's pending
        /// degrade and hydrate tables are passed to ClearTable by field name.
        /// </summary>
        void IUpdateable.Update(float dt)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Soil))
            {
                ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toDegrade", typeof(SubsystemSoilBlockBehavior));
                ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toHydrate", typeof(SubsystemSoilBlockBehavior));
                return;
            }
            base.Update(dt);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }
    }

    /// <summary>
    /// Ivy gating covers poll, neighbor change and the per-frame update, like the soil behavior.
    /// </summary>
    public sealed class SuSubsystemIvyBlockBehavior : SubsystemIvyBlockBehavior, IUpdateable
    {
        public override void OnPoll(int value, int x, int y, int z, int pollPass)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Ivy))
            {
                return;
            }
            base.OnPoll(value, x, y, z, pollPass);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Ivy))
            {
                return;
            }
            base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        /// <summary>
        /// When the gate is closed, the base class's m_toUpdate table is handed to ClearTable
        /// instead of running the base update.
        /// </summary>
        void IUpdateable.Update(float dt)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Ivy))
            {
                ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toUpdate", typeof(SubsystemIvyBlockBehavior));
                return;
            }
            base.Update(dt);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }
    }

    /// <summary>
    /// Splits the circuit update into a client path and a host path. The client steps toward a
    /// target step set through CircuitSimulationPauseSignal; the host runs steps one at a time
    /// behind a per-step check.
    /// </summary>
    public sealed class SuSubsystemElectricity : SubsystemElectricity, IUpdateable
    {
        /// <summary>
        /// Registered with SubsystemUpdate in Load. On a client it caps UpdatesPerFrame at 1.
        /// </summary>
        private readonly ClientSleepUpdateLimiter m_clientSleepUpdateLimiter;
        /// <summary>
        /// Created once in the constructor, so each client frame passes the same delegate to the
        /// terrain instead of allocating a new one.
        /// </summary>
        private readonly Action m_clientCircuitSimulation;
        /// <summary>
        /// Target for AdvanceClientCircuitToTarget, which takes no arguments. It is written just
        /// before the delegate runs.
        /// </summary>
        private int m_clientCircuitTargetStep;
        /// <summary>
        /// Once set, the client path returns at once on every later frame; nothing in this class
        /// clears it.
        /// </summary>
        private bool m_clientCircuitSimulationFaulted;

        public SuSubsystemElectricity()
        {
            m_clientSleepUpdateLimiter = new ClientSleepUpdateLimiter(this);
            m_clientCircuitSimulation = AdvanceClientCircuitToTarget;
        }

        /// <summary>
        /// Throws if SubsystemUpdate cannot be found, so the project fails to load rather than
        /// running a client without the frame cap.
        /// </summary>
        protected override void Load(ValuesDictionary valuesDictionary)
        {
            base.Load(valuesDictionary);
            SubsystemUpdate update = Project?.FindSubsystem<SubsystemUpdate>(false);
            if (update == null)
            {
                throw new InvalidOperationException(
                    "SubsystemUpdate is unavailable; client sleep acceleration cannot be limited.");
            }
            update.AddUpdateable(m_clientSleepUpdateLimiter);
        }

        void IUpdateable.Update(float dt)
        {
            // Client path: nothing runs after a fault, while simulation is disabled, paused or
            // accelerated, or once CircuitStep has reached the target.
            if (ReplicaGates.IsClient(SubsystemTerrain))
            {
                if (m_clientCircuitSimulationFaulted)
                {
                    return;
                }
                if (!CircuitSimulationPauseSignal.ClientSimulationEnabled ||
                    CircuitSimulationPauseSignal.IsPaused ||
                    CircuitSimulationPauseSignal.ClientAccelerated)
                {
                    return;
                }
                int targetStep = CircuitSimulationPauseSignal.ClientSimulationTargetStep;
                if (CircuitStep >= targetStep)
                {
                    return;
                }

                // Client stepping is refused unless the terrain can filter writes during the run.
                SuSubsystemTerrain terrain = SubsystemTerrain as SuSubsystemTerrain;
                if (terrain == null)
                {
                    throw new InvalidOperationException(
                        "Client circuit simulation requires SuSubsystemTerrain write filtering.");
                }
                m_clientCircuitTargetStep = targetStep;
                // Any exception from the run, including the step-overrun check, sets the faulted
                // flag and is logged rather than rethrown.
                try
                {
                    terrain.RunClientCircuitSimulation(m_clientCircuitSimulation);
                }
                catch (Exception ex)
                {
                    m_clientCircuitSimulationFaulted = true;
                    Log.Error("[ZalneRex] Client circuit simulation stopped after a failure: " +
                              ex.GetType().Name + ": " + ex.Message);
                }
                return;
            }
            // Host path.
            if (CircuitSimulationPauseSignal.IsPaused)
            {
                return;
            }
            // The host checks the step about to run, CircuitStep + 1, before the gate and before
            // stepping. The base is fed at most one step's time (0.01) per call, up to the 0.1 it
            // takes per frame, so every step of the frame is checked before it runs.
            float left = Math.Min(dt, 0.1f);
            // The do-while always runs at least once, so dt = 0 still goes through both checks and
            // passes 0 to the base. Example: dt = 0.035 feeds 0.01, 0.01, 0.01 and 0.005.
            do
            {
                if (!CircuitSimulationPauseSignal.BeforeHostCircuitStep(CircuitStep + 1))
                {
                    return;
                }
                // The gate is checked inside the loop, so it can close partway through a frame and
                // stop the remaining slices.
                if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Electricity))
                {
                    return;
                }
                base.Update(Math.Min(left, 0.01f));
                left -= 0.01f;
            }
            while (left > 0f);
        }

        /// <summary>
        /// Loops in chunks until CircuitStep reaches m_clientCircuitTargetStep. Before each chunk
        /// it asks BeforeClientCircuitStep and re-reads the signal's current target. During the
        /// base update, the input elements are taken out of the base element table.
        /// </summary>
        private void AdvanceClientCircuitToTarget()
        {
            // The base element table is read by reflection; the suppress/restore steps below edit
            // it in place.
            Dictionary<ElectricElement, bool> elements = ReplicaGates.GetField(this, "m_electricElements", typeof(SubsystemElectricity)) as Dictionary<ElectricElement, bool>;
            if (elements == null)
            {
                throw new InvalidOperationException("Client circuit input authority requires the electricity element table.");
            }
            // Reused scratch list of keys, so that removal happens outside the dictionary
            // enumeration.
            List<ElectricElement> elementSnapshot = new List<ElectricElement>();
            List<ElectricElement> suppressedInputs = new List<ElectricElement>();
            try
            {
                while (CircuitStep < m_clientCircuitTargetStep)
                {
                    // Restoring at the top of each pass, in the inner finally and in the outer
                    // finally is harmless, because each restore empties the suppressed list.
                    RestoreClientAutomaticInputs(this, elements, suppressedInputs);
                    if (!CircuitSimulationPauseSignal.BeforeClientCircuitStep(CircuitStep))
                    {
                        return;
                    }
                    // The signal target can drop below the stored target while the loop runs, so
                    // the chunk is bounded by both values.
                    int limit = CircuitSimulationPauseSignal.ClientSimulationTargetStep;
                    if (CircuitStep >= limit)
                    {
                        return;
                    }

                    // Example: with CircuitStep 100, stored target 125 and limit 118, the chunk is
                    // 18, so the base gets 0.1; a chunk of 7 gets 0.01.
                    int localChunkSize = Math.Min(m_clientCircuitTargetStep - CircuitStep, limit - CircuitStep);
                    int before = CircuitStep;
                    SuppressClientAutomaticInputs(elements, elementSnapshot, suppressedInputs);
                    try
                    {
                        base.Update(localChunkSize >= 10 ? 0.1f : 0.01f);
                    }
                    finally
                    {
                        RestoreClientAutomaticInputs(this, elements, suppressedInputs);
                    }
                    // Progress is measured from CircuitStep, not from the time passed in. Zero
                    // steps ends the loop instead of spinning.
                    int stepsRun = CircuitStep - before;
                    if (stepsRun == 0)
                    {
                        return;
                    }
                    // Running more steps than the chunk allows would pass a step that the signal
                    // has not cleared. The throw reaches the caller's catch and marks the
                    // simulation faulted.
                    if (stepsRun > localChunkSize)
                    {
                        throw new InvalidOperationException(
                            "Client circuit solver advanced across a gated host circuit step.");
                    }
                    // Reports the reached step, then re-checks enabled, paused and accelerated, so
                    // a state change made during the chunk stops the next one.
                    CircuitSimulationPauseSignal.ClientCircuitStepCompleted(CircuitStep);

                    if (!CircuitSimulationPauseSignal.ClientSimulationEnabled ||
                        CircuitSimulationPauseSignal.IsPaused ||
                        CircuitSimulationPauseSignal.ClientAccelerated)
                    {
                        return;
                    }
                }
            }
            finally
            {
                RestoreClientAutomaticInputs(this, elements, suppressedInputs);
            }
        }

        /// <summary>
        /// Removes every element that IsClientAutomaticInput selects and records it in suppressed.
        /// Keys are copied to scratch first, because removing entries while enumerating a
        /// Dictionary throws.
        /// </summary>
        private static void SuppressClientAutomaticInputs(
            Dictionary<ElectricElement, bool> elements,
            List<ElectricElement> scratch,
            List<ElectricElement> suppressed)
        {
            scratch.Clear();
            foreach (KeyValuePair<ElectricElement, bool> entry in elements)
            {
                scratch.Add(entry.Key);
            }
            foreach (ElectricElement element in scratch)
            {
                if (!IsClientAutomaticInput(element))
                {
                    continue;
                }
                elements.Remove(element);
                suppressed.Add(element);
            }
        }

        /// <summary>
        /// Puts back only those suppressed elements that still own every one of their cell faces in
        /// the electricity subsystem. Elements with no faces, and elements whose faces now resolve
        /// to another element, are dropped. This keeps removed or replaced elements out of the
        /// table. Re-added elements get the value true.
        /// </summary>
        private static void RestoreClientAutomaticInputs(
            SubsystemElectricity electricity,
            Dictionary<ElectricElement, bool> elements,
            List<ElectricElement> suppressed)
        {
            foreach (ElectricElement element in suppressed)
            {
                if (element.CellFaces.Count == 0)
                {
                    continue;
                }
                bool isRegistered = true;
                foreach (CellFace cellFace in element.CellFaces)
                {
                    if (!ReferenceEquals(
                        electricity.GetElectricElement(
                            cellFace.X,
                            cellFace.Y,
                            cellFace.Z,
                            cellFace.Face),
                        element))
                    {
                        isRegistered = false;
                        break;
                    }
                }
                if (isRegistered)
                {
                    elements[element] = true;
                }
            }
            suppressed.Clear();
        }

        /// <summary>
        /// Selects the element types held out of the client solver. Furniture elements are included
        /// except button furniture; pistons are listed separately.
        /// </summary>
        private static bool IsClientAutomaticInput(ElectricElement element)
        {
            return element is SwitchElectricElement
                || element is SwitchFurnitureElectricElement
                || element is PressurePlateElectricElement
                || element is MotionDetectorElectricElement
                || element is PhotodiodeElectricElement
                || element is TargetElectricElement
                || element is DispenserElectricElement
                || element is SignElectricElement
                || element is DoorElectricElement
                || element is FenceGateElectricElement
                || element is TrapDoorElectricElement
                || element is GunpowderKegElectricElement
                || element is ChristmasTreeElectricElement
                || element is LightBulbElectricElement
                || element is SpikedPlankElectricElement
                || element is HygrometerElectricElement
                || element is ThermometerElectricElement
                || (element is FurnitureElectricElement
                    && !(element is ButtonFurnitureElectricElement))
                || element is PistonElectricElement;
        }

        /// <summary>
        /// Runs at UpdateOrder.Reset and caps UpdatesPerFrame at 1 on clients only; it never raises
        /// the value.
        /// </summary>
        private sealed class ClientSleepUpdateLimiter : IUpdateable
        {
            private readonly SuSubsystemElectricity m_owner;

            public ClientSleepUpdateLimiter(SuSubsystemElectricity owner)
            {
                m_owner = owner;
            }

            public UpdateOrder UpdateOrder
            {
                get { return UpdateOrder.Reset; }
            }

            public void Update(float dt)
            {
                if (!ReplicaGates.IsClient(m_owner.SubsystemTerrain))
                {
                    return;
                }
                SubsystemUpdate update = m_owner.Project?.FindSubsystem<SubsystemUpdate>(false);
                if (update != null && update.UpdatesPerFrame > 1)
                {
                    update.UpdatesPerFrame = 1;
                }
            }
        }
    }

    public sealed class SuSubsystemExplosions : SubsystemExplosions, IUpdateable
    {
        /// <summary>
        /// Reflection handle for the bomb behavior's non-public projectile table; null if the field
        /// is absent, which makes clearing a no-op.
        /// </summary>
        private static readonly FieldInfo s_bombProjectiles = typeof(SubsystemBombBlockBehavior).GetField(
            "m_projectiles",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Optional engine that may take over the host's explosion update for a frame.
        /// </summary>
        public ExplosionReplicaEngine Replica { get; set; }

        /// <summary>
        /// Empties the bomb projectile table when the project, the field, the bomb subsystem and a
        /// dictionary value are all present; otherwise it does nothing.
        /// </summary>
        private static void ClearClientBombProjectiles(Project project)
        {
            if (project == null || s_bombProjectiles == null)
            {
                return;
            }
            SubsystemBombBlockBehavior bombs = project.FindSubsystem<SubsystemBombBlockBehavior>(false);
            if (bombs == null)
            {
                return;
            }
            IDictionary projectiles = s_bombProjectiles.GetValue(bombs) as IDictionary;
            if (projectiles != null)
            {
                projectiles.Clear();
            }
        }

        /// <summary>
        /// The terrain is looked up on every call, so Allow may receive null if the project has
        /// none.
        /// </summary>
        void IUpdateable.Update(float dt)
        {
            SubsystemTerrain terrain = Project.FindSubsystem<SubsystemTerrain>(false);
            if (!ReplicaGates.Allow(terrain, ReplicaMutationSource.Explosion))
            {
                // When the gate is closed, queued explosions and tracked bomb projectiles are
                // cleared instead of being carried into a later frame.
                ReplicaGates.ClearTable(terrain, this, "m_queuedExplosions", typeof(SubsystemExplosions));
                ClearClientBombProjectiles(Project);
                return;
            }
            ExplosionReplicaEngine replica = Replica;
            // When the replica engine reports that it handled the frame, the base explosion update
            // is skipped; without an engine, or on false, the base runs.
            if (replica != null && replica.UpdateHostExplosions(this, dt))
            {
                return;
            }
            base.Update(dt);
        }
    }
}
