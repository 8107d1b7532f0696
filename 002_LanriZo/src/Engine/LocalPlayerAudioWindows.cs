/*
 * Keeps a local audio window open around each update of every IUpdateable component on the local
 * player entities. Pump runs each time to reconcile: it lists the local players from
 * SubsystemPlayers, skipping those the NetworkAvatarSpawner owns, then removes installed slots
 * that no longer match and installs or renumbers the rest. Install registers one
 * LocalUpdateWindowScope per component with MultiplayerUpdateScheduling. When the scheduler calls
 * Enter, a Capture is returned that begins the sink window; disposing it ends the window. Each
 * scope reads the shared m_enabled flag at Enter time. A project change, a new SubsystemUpdate, a
 * closed gate or missing subsystems all lead to TeardownAll.
 */
using System;
using System.Collections.Generic;
using Game;
using GameEntitySystem;

namespace LanriZo.Engine
{
    /// <summary>把本机玩家实体上的 IUpdateable 组件登记到更新调度的声音作用域，
    /// 组件更新期间为该玩家开关本机声音窗口。
    /// 只处理 SubsystemPlayers 中不属于网络化身的本机 PlayerData 与其 ComponentPlayer。</summary>
    internal sealed class LocalPlayerAudioWindows
    {
        /// <summary>
        /// One installed local player. Originals, Scopes and ScopeTokens are filled together in
        /// Install, so entry i of each list refers to the same component.
        /// </summary>
        private sealed class SlotState
        {
            public int Slot;
            public int PlayerIndex;
            public PlayerData Data;
            public ComponentPlayer Player;
            public Entity Entity;
            public SubsystemUpdate Update;
            public readonly List<IUpdateable> Originals = new List<IUpdateable>();
            public readonly List<IDisposable> ScopeTokens = new List<IDisposable>();
            public readonly List<LocalUpdateWindowScope> Scopes = new List<LocalUpdateWindowScope>();
        }

        /// <summary>
        /// One scope per registered component. Slot and player index can be changed later, so Pump
        /// can renumber a player without registering again.
        /// </summary>
        private sealed class LocalUpdateWindowScope
        {
            private readonly ILocalPlayerAudioWindowSink m_sink;
            private readonly ComponentPlayer m_player;
            private readonly Func<bool> m_isEnabled;
            private int m_slot;
            private int m_playerIndex;

            public LocalUpdateWindowScope(
                ILocalPlayerAudioWindowSink sink,
                ComponentPlayer player,
                int slot,
                int playerIndex,
                Func<bool> isEnabled)
            {
                m_sink = sink ?? throw new ArgumentNullException("sink");
                m_player = player;
                m_isEnabled = isEnabled ?? throw new ArgumentNullException("isEnabled");
                SetSlot(slot, playerIndex);
            }

            public void SetSlot(int slot, int playerIndex)
            {
                m_slot = slot;
                m_playerIndex = playerIndex;
            }

            /// <summary>
            /// When the gate is closed this returns null and no window opens. Otherwise the Capture
            /// constructor starts the window at once.
            /// </summary>
            public IDisposable Enter(float dt)
            {
                if (!m_isEnabled())
                {
                    return null;
                }
                return new Capture(m_sink, m_player, m_slot, m_playerIndex);
            }

            /// <summary>
            /// Copies slot and player index when it is created. A SetSlot during an open window
            /// does not change which slot EndLocalAudioWindow reports.
            /// </summary>
            private sealed class Capture : IDisposable
            {
                private readonly ILocalPlayerAudioWindowSink m_sink;
                private readonly int m_slot;
                private readonly int m_playerIndex;
                private bool m_closed;

                public Capture(ILocalPlayerAudioWindowSink sink, ComponentPlayer player, int slot, int playerIndex)
                {
                    m_sink = sink;
                    m_slot = slot;
                    m_playerIndex = playerIndex;
                    sink.BeginLocalAudioWindow(slot, playerIndex, player);
                }

                public void Dispose()
                {
                    // Makes Dispose idempotent, so the sink sees at most one End per Begin.
                    if (m_closed)
                    {
                        return;
                    }
                    m_closed = true;
                    m_sink.EndLocalAudioWindow(m_slot, m_playerIndex);
                }
            }
        }

        /// <summary>
        /// Snapshot of one local player from the current Pump. Slot is its position among local
        /// players only.
        /// </summary>
        private struct DesiredSlot
        {
            public int Slot;
            public int PlayerIndex;
            public PlayerData Data;
            public ComponentPlayer Player;
        }

        private readonly NetworkAvatarSpawner m_spawner;
        private readonly ILocalPlayerAudioWindowSink m_sink;
        private readonly List<SlotState> m_slots = new List<SlotState>(4);
        private readonly List<DesiredSlot> m_desired = new List<DesiredSlot>(4);

        private Project m_project;
        private SubsystemUpdate m_update;
        private int m_localSlots;
        private long m_installFailures;
        /// <summary>
        /// Counts token disposals done with restore set to true. Teardowns passed false are not
        /// counted.
        /// </summary>
        private long m_teardownRestores;
        private bool m_missingLogged;
        /// <summary>
        /// Read live by the delegate in every installed scope, so changing it affects the next
        /// Enter without re-registering anything.
        /// </summary>
        private bool m_enabled;

        public LocalPlayerAudioWindows(NetworkAvatarSpawner spawner, ILocalPlayerAudioWindowSink sink)
        {
            m_spawner = spawner ?? throw new ArgumentNullException("spawner");
            m_sink = sink ?? throw new ArgumentNullException("sink");
        }

        public int SlotCount { get { return m_slots.Count; } }
        public int LocalSlots { get { return m_localSlots; } }
        public long InstallFailures { get { return m_installFailures; } }
        public long RestoredComponents { get { return m_teardownRestores; } }

        public void Pump(Project project, bool enabled, bool allowRestore)
        {
            // Set first so that scopes left installed on any early-return path immediately see the
            // new gate.
            m_enabled = enabled && project != null;
            if (!ReferenceEquals(project, m_project))
            {
                // On a project change the old scopes are disposed without counting them as
                // restores. The cached update is dropped, so it is looked up again for the new
                // world.
                TeardownAll(false);
                m_project = project;
                m_update = null;
                m_missingLogged = false;
            }

            if (project == null)
            {
                TeardownAll(false);
                m_update = null;
                m_localSlots = 0;
                m_missingLogged = false;
                return;
            }

            // A closed gate disposes every scope and counts them as restored. The slot table is
            // empty until the next enabled Pump installs again.
            if (!enabled)
            {
                // 声音门关闭：撤销已安装的全部窗口。
                TeardownAll(true);
                m_localSlots = 0;
                m_missingLogged = false;
                return;
            }

            SubsystemPlayers players = project.FindSubsystem<SubsystemPlayers>(false);
            SubsystemUpdate update = project.FindSubsystem<SubsystemUpdate>(false);
            if (players == null || update == null)
            {
                // Missing subsystems also tear everything down and clear the cached update. The
                // warning is sent once until a Pump gets past this check.
                TeardownAll(true);
                m_update = null;
                m_localSlots = 0;
                if (!m_missingLogged)
                {
                    m_missingLogged = true;
                    m_sink.NoteLocalPlayerWindowProblem(
                        "slot-no-players",
                        "找不到 SubsystemPlayers / SubsystemUpdate（世界还没装好）→ 本机角色声音暂时按全局声音处理（下次对账重试）");
                }
                return;
            }
            m_missingLogged = false;
            // Every slot records the update instance it was registered on. Tearing all of them
            // down here keeps FindDesiredIndex and the reuse check from matching registrations on
            // the old instance.
            if (!ReferenceEquals(update, m_update))
            {
                // SubsystemUpdate 换了实例：先撤销旧实例上的窗口，再在新实例上重新登记。
                TeardownAll(false);
                m_update = update;
            }

            m_desired.Clear();
            int localSlots = 0;
            foreach (PlayerData player in players.PlayersData)
            {
                if (player == null || m_spawner.Contains(player))
                {
                    continue;
                }
                ComponentPlayer component = player.ComponentPlayer;
                if (component == null || component.Entity == null || !component.Entity.IsAddedToProject)
                {
                    continue;
                }
                m_desired.Add(new DesiredSlot
                {
                    Slot = localSlots,
                    PlayerIndex = player.PlayerIndex,
                    Data = player,
                    Player = component
                });
                localSlots++;
            }
            m_localSlots = localSlots;

            // Runs backwards because removed states are deleted with RemoveAt during the loop.
            for (int i = m_slots.Count - 1; i >= 0; i--)
            {
                SlotState state = m_slots[i];
                int desiredIndex;
                if (!FindDesiredIndex(state, out desiredIndex))
                {
                    // Evaluated before Teardown, because Teardown clears Originals, which
                    // CanRestore inspects.
                    bool restoreOnTeardown = CanRestore(state);
                    m_slots.RemoveAt(i);
                    Teardown(state, restoreOnTeardown);
                }
            }

            for (int i = 0; i < m_desired.Count; i++)
            {
                DesiredSlot desired = m_desired[i];
                SlotState state = FindState(desired.Player);
                // Reuse requires the same component, the same entity and the same update instance;
                // only the numbering is refreshed, in the state and in each of its scopes.
                if (state != null
                    && ReferenceEquals(state.Entity, desired.Player.Entity)
                    && ReferenceEquals(state.Update, update))
                {
                    state.Slot = desired.Slot;
                    state.PlayerIndex = desired.PlayerIndex;
                    for (int s = 0; s < state.Scopes.Count; s++)
                    {
                        state.Scopes[s].SetSlot(desired.Slot, desired.PlayerIndex);
                    }
                    continue;
                }
                // A state that is found but does not match is torn down first, so one component
                // never carries two sets of registrations.
                if (state != null)
                {
                    bool restoreOnTeardown = CanRestore(state);
                    m_slots.Remove(state);
                    Teardown(state, restoreOnTeardown);
                }
                // If Install throws, the exception leaves Pump and the remaining desired players
                // are not installed. The next Pump rebuilds the desired list and tries them again.
                Install(desired, update);
            }
        }

        /// <summary>
        /// Linear search by reference that returns the first state holding this component. The list
        /// holds only a few entries.
        /// </summary>
        private SlotState FindState(ComponentPlayer player)
        {
            if (player == null)
            {
                return null;
            }
            for (int i = 0; i < m_slots.Count; i++)
            {
                if (ReferenceEquals(m_slots[i].Player, player))
                {
                    return m_slots[i];
                }
            }
            return null;
        }

        private bool FindDesiredIndex(SlotState state, out int index)
        {
            index = -1;
            for (int i = 0; i < m_desired.Count; i++)
            {
                DesiredSlot desired = m_desired[i];
                // All four references must match. A changed PlayerData, a replaced entity or a new
                // update instance makes the slot stale even when the component is the same.
                if (ReferenceEquals(desired.Player, state.Player)
                    && ReferenceEquals(desired.Data, state.Data)
                    && ReferenceEquals(state.Entity, desired.Player.Entity)
                    && ReferenceEquals(state.Update, m_update))
                {
                    index = i;
                    return true;
                }
            }
            return false;
        }

        private void Install(DesiredSlot desired, SubsystemUpdate update)
        {
            SlotState state = new SlotState
            {
                Slot = desired.Slot,
                PlayerIndex = desired.PlayerIndex,
                Data = desired.Data,
                Player = desired.Player,
                Entity = desired.Player.Entity,
                Update = update
            };
            try
            {
                // Every IUpdateable on the entity gets its own scope and registration, all under
                // the same scope name.
                foreach (IUpdateable original in state.Entity.FindComponents<IUpdateable>())
                {
                    if (original == null)
                    {
                        continue;
                    }
                    LocalUpdateWindowScope scope = new LocalUpdateWindowScope(
                        m_sink,
                        state.Player,
                        state.Slot,
                        state.PlayerIndex,
                        delegate { return m_enabled; });
                    IDisposable token = MultiplayerUpdateScheduling.RegisterScope(
                        "LanriZo.LocalAudio",
                        original,
                        scope.Enter);
                    // The three lists are appended only after RegisterScope returns, so they stay
                    // aligned even when a later component throws.
                    state.Originals.Add(original);
                    state.Scopes.Add(scope);
                    state.ScopeTokens.Add(token);
                }
            }
            catch (Exception ex)
            {
                m_installFailures++;
                m_sink.NoteLocalPlayerWindowProblem(
                    "slot-install:" + ex.GetType().Name,
                    "安装本机角色声音窗口失败（playerIndex=" + desired.PlayerIndex + " "
                    + ex.GetType().Name + " " + ex.Message + "）→ 撤销本次声音作用域登记，明确失败");
                // Registrations already made for this player are disposed, and the state is never
                // added to m_slots. A failed install therefore leaves nothing installed for that
                // player.
                Teardown(state, true);
                throw;
            }
            m_slots.Add(state);
        }

        private bool CanRestore(SlotState state)
        {
            // Without an entity, or once the entity has left the project, a teardown is not
            // counted as a restore.
            if (state == null || state.Entity == null)
            {
                return false;
            }
            if (!state.Entity.IsAddedToProject)
            {
                // 玩家离开时 Entity 已离开世界。
                return false;
            }
            // 任一已登记组件已脱离实体时不算可恢复。
            for (int i = 0; i < state.Originals.Count; i++)
            {
                Component component = state.Originals[i] as Component;
                // Components that do not derive from Component are not checked here.
                if (component != null && component.Entity == null)
                {
                    return false;
                }
            }
            return true;
        }

        private void TeardownAll(bool restore)
        {
            List<Exception> failures = null;
            // Works through every slot even after a failure and clears the list anyway. Any
            // failures are then raised together, after the table is already empty.
            for (int i = m_slots.Count - 1; i >= 0; i--)
            {
                try
                {
                    Teardown(m_slots[i], restore);
                }
                catch (Exception ex)
                {
                    (failures ?? (failures = new List<Exception>())).Add(ex);
                }
            }
            m_slots.Clear();
            if (failures != null)
            {
                throw new AggregateException("Local audio scope cleanup failed.", failures);
            }
        }

        private void Teardown(SlotState state, bool restore)
        {
            if (state == null)
            {
                return;
            }
            List<Exception> failures = null;
            // Each token is disposed on its own, so one failing disposal does not stop the others.
            // Every failure is reported to the sink and collected.
            for (int i = 0; i < state.ScopeTokens.Count; i++)
            {
                try
                {
                    state.ScopeTokens[i].Dispose();
                    if (restore)
                    {
                        m_teardownRestores++;
                    }
                }
                catch (Exception ex)
                {
                    m_sink.NoteLocalPlayerWindowProblem(
                        "scope-remove:" + ex.GetType().Name,
                        "撤销本机声音作用域失败（playerIndex=" + state.PlayerIndex + "）：" + ex);
                    (failures ?? (failures = new List<Exception>())).Add(ex);
                }
            }
            // The lists are cleared even when some disposals failed, so a later teardown of the
            // same state cannot dispose a token twice.
            state.ScopeTokens.Clear();
            state.Originals.Clear();
            state.Scopes.Clear();
            if (failures != null)
            {
                throw new AggregateException("Local audio scope teardown failed.", failures);
            }
        }
    }
}
