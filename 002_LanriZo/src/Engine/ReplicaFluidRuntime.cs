/*
 * Gates fluid, magma and water-family block simulation through the terrain subsystem and records
 * which cells each simulation step changed. Each behaviour first asks ReplicaGates.Allow for its
 * mutation source. If refused, a client replica empties the base class's work tables and skips the
 * step. If allowed, Update opens a fluid capture, snapshots up to 64 queued cells plus their
 * neighbours, reads their values, runs the base update, then reports every cell whose value
 * differs. Block callbacks wrap the base call in the same before-and-after read of the affected
 * cell.
 */
using System;
using System.Collections;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>
    /// Static helpers shared by every behaviour below; each one also accepts a terrain that is not
    /// a SuSubsystemTerrain, and then either runs the work untracked or does nothing.
    /// </summary>
    internal static class ReplicaGates
    {
        /// <summary>
        /// Only a SuSubsystemTerrain can be a client replica, so any other terrain, null included,
        /// yields false.
        /// </summary>
        internal static bool IsClient(Game.SubsystemTerrain terrain)
        {
            SuSubsystemTerrain su = terrain as SuSubsystemTerrain;
            return su != null && su.ClientReplica;
        }

        /// <summary>
        /// A terrain that is not a SuSubsystemTerrain, or null, always allows simulation, so plain
        /// terrain behaves as the base game does; only SuSubsystemTerrain decides per source.
        /// </summary>
        internal static bool Allow(Game.SubsystemTerrain terrain, ReplicaMutationSource source)
        {
            SuSubsystemTerrain su = terrain as SuSubsystemTerrain;
            return su == null || su.AllowSimulation(source);
        }

        /// <summary>
        /// Empties a collection field of owner, found by name and declaring type through the mod
        /// manager's parent-field lookup, and acts only on a client replica. It tries IDictionary,
        /// then IList, then any public parameterless Clear method. It returns true once something
        /// is cleared; a non-client, a null owner, a field that cannot be found or any thrown
        /// exception ends in false.
        /// </summary>
        internal static bool ClearTable(Game.SubsystemTerrain terrain, object owner, string fieldName, Type declaringType)
        {
            if (!IsClient(terrain) || owner == null) return false;
            try
            {
                object field = Game.Program.ModManager?.ModParentField?.GetParentField<object>(owner, fieldName, declaringType);
                IDictionary dict = field as IDictionary;
                if (dict != null) { dict.Clear(); return true; }
                IList list = field as IList;
                if (list != null) { list.Clear(); return true; }
                System.Reflection.MethodInfo clear = field.GetType().GetMethod("Clear", Type.EmptyTypes);
                if (clear != null) { clear.Invoke(field, null); return true; }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Runs action and reports the cell as a fluid candidate when its value differs afterwards.
        /// With cellAlreadyChanged the cell is noted before the action, with dataOnly passed on.
        /// Without loaded terrain the action still runs but nothing is read. On a non-Su terrain,
        /// su is null, so values are read but nothing is reported.
        /// </summary>
        internal static void RunAndCaptureCell(Game.SubsystemTerrain terrain, global::Engine.Point3 cell, Action action, bool cellAlreadyChanged, bool dataOnly)
        {
            if (action == null) return;
            SuSubsystemTerrain su = terrain as SuSubsystemTerrain;
            if (terrain?.Terrain == null)
            {
                action();
                return;
            }

            // Read before the action runs, because the comparison after it is the only way a
            // change is detected.
            int before = ReadCellValue(terrain, cell);
            if (cellAlreadyChanged) su?.NoteFluidCellChanged(cell, dataOnly);
            action();
            int after = ReadCellValue(terrain, cell);
            if (before != after) su?.NoteFluidCandidate(cell, before, after);
        }

        /// <summary>
        /// Batch form: reads every cell, runs action once, then compares index by index. A null or
        /// empty cell list just runs the action.
        /// </summary>
        internal static void RunAndCaptureCells(Game.SubsystemTerrain terrain, global::Engine.Point3[] cells, Action action)
        {
            if (action == null) return;
            if (terrain?.Terrain == null || cells == null || cells.Length == 0)
            {
                action();
                return;
            }

            SuSubsystemTerrain su = terrain as SuSubsystemTerrain;
            int[] before = new int[cells.Length];
            for (int i = 0; i < cells.Length; i++) before[i] = ReadCellValue(terrain, cells[i]);
            action();
            for (int i = 0; i < cells.Length; i++)
            {
                int after = ReadCellValue(terrain, cells[i]);
                if (before[i] != after) su?.NoteFluidCandidate(cells[i], before[i], after);
            }
        }

        /// <summary>
        /// A Y outside 0 to 255 returns 0 without touching terrain, so such a cell reads 0 both
        /// before and after and is never seen as changed.
        /// </summary>
        internal static int ReadCellValue(Game.SubsystemTerrain terrain, global::Engine.Point3 cell)
        {
            if (terrain?.Terrain == null || cell.Y < 0 || cell.Y > 255) return 0;
            return terrain.Terrain.GetCellValueFast(cell.X, cell.Y, cell.Z);
        }

        /// <summary>
        /// Compares against a value the caller read earlier and reports only on a difference.
        /// </summary>
        internal static void NoteCandidateIfChanged(Game.SubsystemTerrain terrain, global::Engine.Point3 cell, int before)
        {
            if (terrain?.Terrain == null || cell.Y < 0 || cell.Y > 255) return;
            int after = ReadCellValue(terrain, cell);
            if (before == after) return;
            (terrain as SuSubsystemTerrain)?.NoteFluidCandidate(cell, before, after);
        }
        internal static void RescueEvolutionCells(Game.SubsystemTerrain terrain)
        {
            (terrain as SuSubsystemTerrain)?.RescueEvolutionCells();
        }


        /// <summary>
        /// The result lines up index for index with cells, which the Register methods rely on.
        /// Missing terrain or a null cell list gives an empty array.
        /// </summary>
        internal static int[] ReadCellValues(Game.SubsystemTerrain terrain, global::Engine.Point3[] cells)
        {
            if (terrain?.Terrain == null || cells == null) return Array.Empty<int>();
            int[] values = new int[cells.Length];
            for (int i = 0; i < cells.Length; i++) values[i] = ReadCellValue(terrain, cells[i]);
            return values;
        }

        /// <summary>
        /// Pairs cells with before only up to the shorter of the two arrays and returns how many
        /// differed. For example, 7 cells with 5 before values compares just the first 5, and if 2
        /// of them changed it returns 2. Cells outside the Y range are skipped.
        /// </summary>
        internal static int RegisterChangedCells(Game.SubsystemTerrain terrain, global::Engine.Point3[] cells, int[] before)
        {
            if (terrain?.Terrain == null || cells == null || before == null) return 0;
            int changed = 0;
            SuSubsystemTerrain su = terrain as SuSubsystemTerrain;
            for (int i = 0; i < cells.Length && i < before.Length; i++)
            {
                global::Engine.Point3 cell = cells[i];
                if (cell.Y < 0 || cell.Y > 255) continue;
                int after = ReadCellValue(terrain, cell);
                if (before[i] != after)
                {
                    su?.NoteFluidCandidate(cell, before[i], after);
                    changed++;
                }
            }
            return changed;
        }
        /// <summary>
        /// Returns null when the mod manager or its field accessor is missing or the lookup throws.
        /// </summary>
        internal static object GetField(object owner, string fieldName, Type declaringType)
        {
            try { return Game.Program.ModManager?.ModParentField?.GetParentField<object>(owner, fieldName, declaringType); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Same flow as RunAndCaptureCell, but it notes the cell and the candidate through the fire
        /// channels.
        /// </summary>
        internal static void RunAndCaptureFireCell(Game.SubsystemTerrain terrain, global::Engine.Point3 cell, Action action, bool cellAlreadyChanged, bool dataOnly)
        {
            if (action == null) return;
            SuSubsystemTerrain su = terrain as SuSubsystemTerrain;
            if (terrain?.Terrain == null)
            {
                action();
                return;
            }
            int before = ReadCellValue(terrain, cell);
            if (cellAlreadyChanged) su?.NoteFireCellChanged(cell, dataOnly);
            action();
            int after = ReadCellValue(terrain, cell);
            if (before != after) su?.NoteFireCandidate(cell, before, after);
        }

        /// <summary>
        /// Unlike NoteCandidateIfChanged, this reports the fire candidate even when before equals
        /// after, so every checked in-range cell reaches NoteFireCandidate.
        /// </summary>
        internal static void NoteFireCandidateIfChanged(Game.SubsystemTerrain terrain, global::Engine.Point3 cell, int before)
        {
            if (terrain?.Terrain == null || cell.Y < 0 || cell.Y > 255) return;
            int after = ReadCellValue(terrain, cell);
            (terrain as SuSubsystemTerrain)?.NoteFireCandidate(cell, before, after);
        }

        /// <summary>
        /// Reports every in-range cell to NoteFireCandidate whether or not it changed, but counts
        /// only the changed ones. For example, three cells with one changed give three calls and
        /// return 1.
        /// </summary>
        internal static int RegisterFireChangedCells(Game.SubsystemTerrain terrain, global::Engine.Point3[] cells, int[] before)
        {
            if (terrain?.Terrain == null || cells == null || before == null) return 0;
            int changed = 0;
            SuSubsystemTerrain su = terrain as SuSubsystemTerrain;
            for (int i = 0; i < cells.Length && i < before.Length; i++)
            {
                global::Engine.Point3 cell = cells[i];
                if (cell.Y < 0 || cell.Y > 255) continue;
                int after = ReadCellValue(terrain, cell);
                su?.NoteFireCandidate(cell, before[i], after);
                if (before[i] != after) changed++;
            }
            return changed;
        }

        /// <summary>
        /// Same pattern as RegisterFireChangedCells, with each in-range cell reported through
        /// NoteFuseCandidate.
        /// </summary>
        internal static int RegisterFuseChangedCells(Game.SubsystemTerrain terrain, global::Engine.Point3[] cells, int[] before)
        {
            if (terrain?.Terrain == null || cells == null || before == null) return 0;
            int changed = 0;
            SuSubsystemTerrain su = terrain as SuSubsystemTerrain;
            for (int i = 0; i < cells.Length && i < before.Length; i++)
            {
                global::Engine.Point3 cell = cells[i];
                if (cell.Y < 0 || cell.Y > 255) continue;
                int after = ReadCellValue(terrain, cell);
                su?.NoteFuseCandidate(cell, before[i], after);
                if (before[i] != after) changed++;
            }
            return changed;
        }
    }

    /// <summary>
    /// Redeclaring Game.IUpdateable lets the explicit Update below take over interface calls, while
    /// base.Update still reaches the inherited step.
    /// </summary>
    public sealed class SuSubsystemWaterBlockBehavior : Game.SubsystemWaterBlockBehavior, Game.IUpdateable
    {
        void Game.IUpdateable.Update(float dt)
        {
            // When refused, the queued work is dropped instead of being kept for a later allowed
            // tick; ClearWorkTables does this only on a client replica.
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Fluid))
            {
                ClearWorkTables();
                return;
            }
            SuSubsystemTerrain su = SubsystemTerrain as SuSubsystemTerrain;
            // capture is true only when su exists and BeginFluidCapture returned true, so the
            // finally calls EndFluidCapture only for a capture that was actually opened, even if
            // the step throws.
            bool capture = su?.BeginFluidCapture() == true;
            try
            {
                // Taken before base.Update so the compared cells are the ones queued when the step
                // started.
                global::Engine.Point3[] cells = SnapshotCandidates(64);
                int[] before = ReplicaGates.ReadCellValues(SubsystemTerrain, cells);
                su?.RescuePendingCells();
                base.Update(dt);
                // The changed count is not used here; the reports go to SuSubsystemTerrain.
                ReplicaGates.RegisterChangedCells(SubsystemTerrain, cells, before);
            }
            finally { if (capture) su.EndFluidCapture(); }
        }

        /// <summary>
        /// Reads the base class's m_toUpdate dictionary and turns at most maxKeys Point3 keys into
        /// the key cell plus its four horizontal neighbours and, inside Y 0 to 255, the cells below
        /// and above. For example, 70 keys with maxKeys 64 reports a cap hit of 6 and yields at
        /// most 64 × 7 = 448 cells; the list starts at 384 and grows as needed. Adjacent keys can
        /// produce the same cell twice, and each copy is compared and reported.
        /// </summary>
        private global::Engine.Point3[] SnapshotCandidates(int maxKeys)
        {
            IDictionary dict = ReplicaGates.GetField(this, "m_toUpdate", typeof(Game.SubsystemFluidBlockBehavior)) as IDictionary;
            if (dict == null || dict.Count == 0) return Array.Empty<global::Engine.Point3>();
            if (dict.Count > maxKeys) (SubsystemTerrain as SuSubsystemTerrain)?.NoteFluidCandidateCapHit(dict.Count - maxKeys);
            System.Collections.Generic.List<global::Engine.Point3> cells = new System.Collections.Generic.List<global::Engine.Point3>(maxKeys * 6);
            int n = 0;
            foreach (object key in dict.Keys)
            {
                if (!(key is global::Engine.Point3)) continue;
                global::Engine.Point3 p = (global::Engine.Point3)key;
                // n counts only Point3 keys, so the loop stops at the 65th Point3 key whatever
                // other keys come before it.
                if (++n > maxKeys) break;
                cells.Add(p);
                cells.Add(new global::Engine.Point3(p.X - 1, p.Y, p.Z));
                cells.Add(new global::Engine.Point3(p.X + 1, p.Y, p.Z));
                cells.Add(new global::Engine.Point3(p.X, p.Y, p.Z - 1));
                cells.Add(new global::Engine.Point3(p.X, p.Y, p.Z + 1));
                if (p.Y > 0) cells.Add(new global::Engine.Point3(p.X, p.Y - 1, p.Z));
                if (p.Y < 255) cells.Add(new global::Engine.Point3(p.X, p.Y + 1, p.Z));
            }
            return cells.ToArray();
        }

        /// <summary>
        /// The cell is marked changed before the base call; OnBlockModified differs only in passing
        /// dataOnly true.
        /// </summary>
        public override void OnBlockAdded(int value, int oldValue, int x, int y, int z)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Fluid)) return;
            ReplicaGates.RunAndCaptureCell(SubsystemTerrain, new global::Engine.Point3(x, y, z), delegate() { base.OnBlockAdded(value, oldValue, x, y, z); }, true, false);
        }

        public override void OnBlockModified(int value, int oldValue, int x, int y, int z)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Fluid)) return;
            ReplicaGates.RunAndCaptureCell(SubsystemTerrain, new global::Engine.Point3(x, y, z), delegate() { base.OnBlockModified(value, oldValue, x, y, z); }, true, true);
        }

        public override void OnBlockRemoved(int value, int newValue, int x, int y, int z)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Fluid)) return;
            ReplicaGates.RunAndCaptureCell(SubsystemTerrain, new global::Engine.Point3(x, y, z), delegate() { base.OnBlockRemoved(value, newValue, x, y, z); }, true, false);
        }

        /// <summary>
        /// A neighbour change can alter this cell and the one above, so both are read before the
        /// base call and checked after it. At y 255 the cell above is clamped to the cell itself,
        /// so a change there is noted twice.
        /// </summary>
        public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Fluid)) return;
            global::Engine.Point3 cell = new global::Engine.Point3(x, y, z);
            global::Engine.Point3 above = new global::Engine.Point3(x, Math.Min(255, y + 1), z);
            int before = ReplicaGates.ReadCellValue(SubsystemTerrain, cell);
            int beforeAbove = ReplicaGates.ReadCellValue(SubsystemTerrain, above);
            base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
            ReplicaGates.NoteCandidateIfChanged(SubsystemTerrain, cell, before);
            ReplicaGates.NoteCandidateIfChanged(SubsystemTerrain, above, beforeAbove);
        }

        /// <summary>
        /// The base class handles the chunk first. On a client replica all three tables are then
        /// emptied entirely, not just the entries in this chunk.
        /// </summary>
        public override void OnChunkDiscarding(Game.TerrainChunk chunk)
        {
            base.OnChunkDiscarding(chunk);
            ClearWorkTables();
        }

        /// <summary>
        /// The tables are looked up on SubsystemFluidBlockBehavior, the declaring type passed to
        /// ClearTable, rather than on this class.
        /// </summary>
        private void ClearWorkTables()
        {
            if (!ReplicaGates.IsClient(SubsystemTerrain)) return;
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toUpdate", typeof(Game.SubsystemFluidBlockBehavior));
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toSet", typeof(Game.SubsystemFluidBlockBehavior));
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_visited", typeof(Game.SubsystemFluidBlockBehavior));
        }
    }

    /// <summary>
    /// Mirrors the water behaviour step for step, but gates on the Magma source; its capture and
    /// candidate reports still go through the fluid methods.
    /// </summary>
    public sealed class SuSubsystemMagmaBlockBehavior : Game.SubsystemMagmaBlockBehavior, Game.IUpdateable
    {
        void Game.IUpdateable.Update(float dt)
        {
            // A refused Magma source clears the same three inherited tables on a client replica.
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Magma))
            {
                ClearWorkTables();
                return;
            }
            SuSubsystemTerrain su = SubsystemTerrain as SuSubsystemTerrain;
            bool capture = su?.BeginFluidCapture() == true;
            try
            {
                // Reads the same inherited m_toUpdate table as the water behaviour, with the same
                // 64-key cap.
                global::Engine.Point3[] cells = SnapshotCandidates(64);
                int[] before = ReplicaGates.ReadCellValues(SubsystemTerrain, cells);
                su?.RescuePendingCells();
                base.Update(dt);
                ReplicaGates.RegisterChangedCells(SubsystemTerrain, cells, before);
            }
            finally { if (capture) su.EndFluidCapture(); }
        }

        /// <summary>
        /// Same key cap, six-neighbour expansion and Y clipping as the water behaviour's snapshot.
        /// </summary>
        private global::Engine.Point3[] SnapshotCandidates(int maxKeys)
        {
            IDictionary dict = ReplicaGates.GetField(this, "m_toUpdate", typeof(Game.SubsystemFluidBlockBehavior)) as IDictionary;
            if (dict == null || dict.Count == 0) return Array.Empty<global::Engine.Point3>();
            if (dict.Count > maxKeys) (SubsystemTerrain as SuSubsystemTerrain)?.NoteFluidCandidateCapHit(dict.Count - maxKeys);
            System.Collections.Generic.List<global::Engine.Point3> cells = new System.Collections.Generic.List<global::Engine.Point3>(maxKeys * 6);
            int n = 0;
            foreach (object key in dict.Keys)
            {
                if (!(key is global::Engine.Point3)) continue;
                global::Engine.Point3 p = (global::Engine.Point3)key;
                if (++n > maxKeys) break;
                cells.Add(p);
                cells.Add(new global::Engine.Point3(p.X - 1, p.Y, p.Z));
                cells.Add(new global::Engine.Point3(p.X + 1, p.Y, p.Z));
                cells.Add(new global::Engine.Point3(p.X, p.Y, p.Z - 1));
                cells.Add(new global::Engine.Point3(p.X, p.Y, p.Z + 1));
                if (p.Y > 0) cells.Add(new global::Engine.Point3(p.X, p.Y - 1, p.Z));
                if (p.Y < 255) cells.Add(new global::Engine.Point3(p.X, p.Y + 1, p.Z));
            }
            return cells.ToArray();
        }

        public override void OnBlockAdded(int value, int oldValue, int x, int y, int z)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Magma)) return;
            ReplicaGates.RunAndCaptureCell(SubsystemTerrain, new global::Engine.Point3(x, y, z), delegate() { base.OnBlockAdded(value, oldValue, x, y, z); }, true, false);
        }

        public override void OnBlockModified(int value, int oldValue, int x, int y, int z)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Magma)) return;
            ReplicaGates.RunAndCaptureCell(SubsystemTerrain, new global::Engine.Point3(x, y, z), delegate() { base.OnBlockModified(value, oldValue, x, y, z); }, true, true);
        }

        public override void OnBlockRemoved(int value, int newValue, int x, int y, int z)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Magma)) return;
            ReplicaGates.RunAndCaptureCell(SubsystemTerrain, new global::Engine.Point3(x, y, z), delegate() { base.OnBlockRemoved(value, newValue, x, y, z); }, true, false);
        }

        /// <summary>
        /// Reads this cell and the one above, clamped at y 255, around the base call, as in the
        /// water behaviour.
        /// </summary>
        public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Magma)) return;
            global::Engine.Point3 cell = new global::Engine.Point3(x, y, z);
            global::Engine.Point3 above = new global::Engine.Point3(x, Math.Min(255, y + 1), z);
            int before = ReplicaGates.ReadCellValue(SubsystemTerrain, cell);
            int beforeAbove = ReplicaGates.ReadCellValue(SubsystemTerrain, above);
            base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
            ReplicaGates.NoteCandidateIfChanged(SubsystemTerrain, cell, before);
            ReplicaGates.NoteCandidateIfChanged(SubsystemTerrain, above, beforeAbove);
        }

        public override void OnChunkDiscarding(Game.TerrainChunk chunk)
        {
            base.OnChunkDiscarding(chunk);
            ClearWorkTables();
        }

        /// <summary>
        /// Clears the tables declared on SubsystemFluidBlockBehavior, the base of the magma
        /// behaviour.
        /// </summary>
        private void ClearWorkTables()
        {
            if (!ReplicaGates.IsClient(SubsystemTerrain)) return;
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toUpdate", typeof(Game.SubsystemFluidBlockBehavior));
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toSet", typeof(Game.SubsystemFluidBlockBehavior));
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_visited", typeof(Game.SubsystemFluidBlockBehavior));
        }
    }
    /// <summary>
    /// Runs the same gated, captured update for behaviours that only override Update. The caller
    /// passes its own base.Update as a delegate because a static method cannot call base on another
    /// object.
    /// </summary>
    internal static class WaterFamilyShell
    {
        /// <summary>
        /// The order is the same as in the water behaviour: gate, open capture, snapshot, read
        /// before, rescue pending cells, run the step, register changes, close capture.
        /// </summary>
        internal static void Update(Game.SubsystemFluidBlockBehavior owner, Game.SubsystemTerrain terrain, float dt, Action baseUpdate)
        {
            if (!ReplicaGates.Allow(terrain, ReplicaMutationSource.Fluid))
            {
                ClearWorkTables(terrain, owner);
                return;
            }
            SuSubsystemTerrain su = terrain as SuSubsystemTerrain;
            bool capture = su?.BeginFluidCapture() == true;
            try
            {
                global::Engine.Point3[] cells = SnapshotCandidates(owner, terrain, 64);
                int[] before = ReplicaGates.ReadCellValues(terrain, cells);
                su?.RescuePendingCells();
                baseUpdate();
                ReplicaGates.RegisterChangedCells(terrain, cells, before);
            }
            finally { if (capture) su.EndFluidCapture(); }
        }

        /// <summary>
        /// A static copy of the water behaviour's snapshot that takes the owner and terrain as
        /// arguments.
        /// </summary>
        private static global::Engine.Point3[] SnapshotCandidates(Game.SubsystemFluidBlockBehavior owner, Game.SubsystemTerrain terrain, int maxKeys)
        {
            IDictionary dict = ReplicaGates.GetField(owner, "m_toUpdate", typeof(Game.SubsystemFluidBlockBehavior)) as IDictionary;
            if (dict == null || dict.Count == 0) return Array.Empty<global::Engine.Point3>();
            if (dict.Count > maxKeys) (terrain as SuSubsystemTerrain)?.NoteFluidCandidateCapHit(dict.Count - maxKeys);
            System.Collections.Generic.List<global::Engine.Point3> cells = new System.Collections.Generic.List<global::Engine.Point3>(maxKeys * 6);
            int n = 0;
            foreach (object key in dict.Keys)
            {
                if (!(key is global::Engine.Point3)) continue;
                global::Engine.Point3 p = (global::Engine.Point3)key;
                if (++n > maxKeys) break;
                cells.Add(p);
                cells.Add(new global::Engine.Point3(p.X - 1, p.Y, p.Z));
                cells.Add(new global::Engine.Point3(p.X + 1, p.Y, p.Z));
                cells.Add(new global::Engine.Point3(p.X, p.Y, p.Z - 1));
                cells.Add(new global::Engine.Point3(p.X, p.Y, p.Z + 1));
                if (p.Y > 0) cells.Add(new global::Engine.Point3(p.X, p.Y - 1, p.Z));
                if (p.Y < 255) cells.Add(new global::Engine.Point3(p.X, p.Y + 1, p.Z));
            }
            return cells.ToArray();
        }

        /// <summary>
        /// Does nothing off a client replica; otherwise empties the owner's three inherited tables.
        /// </summary>
        private static void ClearWorkTables(Game.SubsystemTerrain terrain, Game.SubsystemFluidBlockBehavior owner)
        {
            if (!ReplicaGates.IsClient(terrain)) return;
            ReplicaGates.ClearTable(terrain, owner, "m_toUpdate", typeof(Game.SubsystemFluidBlockBehavior));
            ReplicaGates.ClearTable(terrain, owner, "m_toSet", typeof(Game.SubsystemFluidBlockBehavior));
            ReplicaGates.ClearTable(terrain, owner, "m_visited", typeof(Game.SubsystemFluidBlockBehavior));
        }
    }

    /// <summary>
    /// The three classes below differ only in base type; each gates on the Fluid source through
    /// WaterFamilyShell.
    /// </summary>
    public sealed class SuSubsystemInWaterBlockBehavior : Game.SubsystemInWaterBlockBehavior, Game.IUpdateable
    {
        /// <summary>
        /// The delegate captures base.Update(dt) so the shell can run the inherited step between
        /// its before and after reads.
        /// </summary>
        void Game.IUpdateable.Update(float dt) { WaterFamilyShell.Update(this, SubsystemTerrain, dt, delegate() { base.Update(dt); }); }
    }

    public sealed class SuSubsystemWaterPlantBlockBehavior : Game.SubsystemWaterPlantBlockBehavior, Game.IUpdateable
    {
        void Game.IUpdateable.Update(float dt) { WaterFamilyShell.Update(this, SubsystemTerrain, dt, delegate() { base.Update(dt); }); }
    }

    public sealed class SuSubsystemBottomSuckerBlockBehavior : Game.SubsystemBottomSuckerBlockBehavior, Game.IUpdateable
    {
        void Game.IUpdateable.Update(float dt) { WaterFamilyShell.Update(this, SubsystemTerrain, dt, delegate() { base.Update(dt); }); }
    }
}
