/*
 * Relays in-world sound between a host and its client replicas by reading the engine's private
 * audio queue through reflection. On each frame Pump binds to the current project and registers
 * this object with the hooked audio subsystem. CaptureBeforeDrain, which runs before the audio
 * update, compares the queue against a shadow copy and turns newly queued host entries into clips
 * in a capture ring that TryDrainHostSounds empties. Remote-action windows
 * (TryBeginCapture/EndCapture) and local player slot windows tie queue growth to a known position.
 * They also fill ledgers so the global comparison does not send the same sound twice. On a client
 * replica, Present plays received clips and records their names so the capture pass does not relay
 * them back as local sounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameEntitySystem;
using TemplatesDatabase;
using Game;
using Engine;
using LanriZo.Modules;
using LanriZo.Net;

namespace LanriZo.Engine
{
    /// <summary>客户端世界声音副本 · 主机真实发声捕获 + 远侧播放（双向）。</summary>
    public sealed class RemoteActionAudioReplica : IRemoteAudioPort, IHostSoundCoverPort, IHostAudioCaptureSink, ILocalPlayerAudioWindowSink
    {
        /// <summary>
        /// Throttle for LogProblem: a given key is reported at most once per 10 000 ms of real
        /// time.
        /// </summary>
        private const int ProblemLogMs = 10000;
        /// <summary>
        /// Ledger expiry in ExpireLedgers runs at most once per this many milliseconds, however
        /// often the capture pass runs.
        /// </summary>
        private const int SummaryExpireMs = 1000;
        private const float DefaultMinDistance = 2f;
        private const float MaxDerivedMinDistance = 256f;
        /// <summary>
        /// Upper bound on sounds one remote-action window returns. It is also the starting size of
        /// the shadow array, which NextCapacity grows by doubling from here.
        /// </summary>
        private const int MaxCapturedPerWindow = 64;
        /// <summary>
        /// Threshold below which a delay, a listener distance or a pan value is treated as zero.
        /// </summary>
        private const float AutoDelayEpsilon = 0.001f;
        private const float DefaultMaxRelayDistance = 48f;
        /// <summary>
        /// How long a locally queued sound name stays consumable through TryConsumeLocalEcho.
        /// </summary>
        private const int LocalEchoWindowMs = 400;
        /// <summary>
        /// Lifetime of a presented-name registration made in Present. The next line is the lifetime
        /// of a cover registration made by Cover or EndCapture.
        /// </summary>
        private const int PresentedNameTtlMs = 2000;
        private const int CoveredTtlMs = 1500;
        private const int CaptureRingCapacity = 512;
        private const int SlotSuppressionCapacity = 512;
        /// <summary>
        /// Captured volumes at or below this are counted as inaudible and not relayed. It is also
        /// the lower bound for a derived minimum distance in EffectiveEmission.
        /// </summary>
        private const float MinRelayVolume = 0.05f;

        private readonly NetworkAvatarSpawner m_spawner;
        private readonly IModuleDiagnostics m_diagnostics;
        private readonly string m_ownerId;

        /// <summary>
        /// Reflection handles filled by ResolveReflection: the queue field, the five per-entry
        /// fields, the list backing-array field and the listener list field.
        /// </summary>
        private FieldInfo m_queueField;
        private FieldInfo m_soundNameField;
        private FieldInfo m_soundVolumeField;
        private FieldInfo m_soundPitchField;
        private FieldInfo m_soundTimeField;
        private FieldInfo m_soundPanField;
        private FieldInfo m_listItemsField;
        private FieldInfo m_listenerListField;
        /// <summary>
        /// Set only once every field resolves. A failed resolve leaves it false, so the next call
        /// tries again from the start.
        /// </summary>
        private bool m_reflectionResolved;
        private string m_reflectionProblem;
        private string m_fastReaderProblem;
        /// <summary>
        /// Emitted delegate that reads an entry straight from the list's backing array. When it is
        /// null, TryReadEntry falls back to boxed reflection reads.
        /// </summary>
        private SoundEntryReader m_fastReader;

        private Project m_project;
        private SubsystemAudio m_audio;
        private SubsystemTime m_time;
        /// <summary>
        /// The audio subsystem this object is registered with as a capture sink. It is kept so
        /// DetachHook can unregister from that same instance after a swap or a project change.
        /// </summary>
        private SuSubsystemAudio m_hook;
        /// <summary>
        /// Cached by Pump from the terrain subsystem. The capture pass uses it to pick the client
        /// branch or the host branch without looking up the subsystem again.
        /// </summary>
        private bool m_clientReplica;
        private bool m_hostCaptureEnabled;
        private bool m_hookMissingLogged;
        /// <summary>
        /// Queue object the shadow belongs to. When a different list object is seen, the shadow is
        /// invalidated, because indices in the old list mean nothing for the new one.
        /// </summary>
        private IList m_queue;
        /// <summary>
        /// Copy of the queue as of the last capture pass. Only the first m_shadowCount slots are
        /// meaningful. m_shadowGameTime is the game time of that pass. m_shadowValid false forces
        /// the next pass to reseed instead of comparing.
        /// </summary>
        private RemoteSoundQueueEntry[] m_shadow = new RemoteSoundQueueEntry[MaxCapturedPerWindow];
        private int m_shadowCount;
        private double m_shadowGameTime;
        private bool m_shadowValid;

        /// <summary>
        /// Last log time per problem key, used by LogProblem for throttling.
        /// </summary>
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);
        private long m_lastExpireMs;

        /// <summary>
        /// Host clips waiting for TryDrainHostSounds. Adds past capacity are counted in the ring's
        /// DroppedCap instead of growing it.
        /// </summary>
        private readonly HostSoundCaptureRing m_capture = new HostSoundCaptureRing(CaptureRingCapacity);
        /// <summary>
        /// Sounds already delivered by a directed event or a remote-action window. Matching
        /// captured clips are removed at drain time.
        /// </summary>
        private readonly HostSoundCoveredLedger m_covered = new HostSoundCoveredLedger();
        /// <summary>
        /// Client side: names of sounds just played from the network, so their queue entries are
        /// not treated as local sounds.
        /// </summary>
        private readonly HostSoundCoveredLedger m_presentedNames = new HostSoundCoveredLedger();
        private readonly ClientLocalSoundLedger m_localEcho = new ClientLocalSoundLedger();
        /// <summary>
        /// Entries already sent through a local player slot window, keyed by entry and queue index.
        /// The global comparison consumes them instead of relaying again.
        /// </summary>
        private readonly HostSlotSuppressionLedger m_slotSuppress = new HostSlotSuppressionLedger(SlotSuppressionCapacity);
        private readonly List<Vector3> m_listeners = new List<Vector3>(4);
        private readonly List<RemoteSoundPeer> m_peerScratch = new List<RemoteSoundPeer>(8);
        /// <summary>
        /// Scratch list for AfterAudioUpdate's avatar-head listeners, reused each frame.
        /// </summary>
        private readonly List<Vector3> m_virtualListeners = new List<Vector3>(4);
        private LocalPlayerAudioWindows m_localWindows;
        /// <summary>
        /// Stack of open slot windows. The innermost window is last, and EndLocalSlotWindow pops
        /// it.
        /// </summary>
        private readonly List<LocalSlotWindow> m_slotWindows = new List<LocalSlotWindow>(8);
        private readonly List<Vector3> m_localListeners = new List<Vector3>(4);
        private long m_slotPlayers;
        private long m_slotWindowsOpened;
        private long m_slotWindowsWithSounds;
        private long m_slotSounds;
        private long m_slotRejectedInvalid;
        private long m_slotRejectedInaudible;
        private long m_slotRejectedInactive;
        private long m_slotRejectedUi;
        private long m_slotRejectedNoPosition;
        private long m_slotRejectedNoListener;
        private long m_slotWindowFaults;
        private long m_slotWindowOverlaps;
        private long m_slotGlobalSuppressed;
        private long m_slotSuppressCleared;

        /// <summary>
        /// State of the open remote-action window, from m_startCount to m_captureActive. It is set
        /// by TryBeginCapture and read and reset by EndCapture.
        /// </summary>
        private int m_startCount;
        private Vector3 m_anchor;
        private double m_gameTime;
        private bool m_gameTimeKnown;
        private Project m_captureProject;
        private bool m_captureActive;
        /// <summary>
        /// Incremented each time a remote-action window opens. A slot window compares its recorded
        /// value at close to detect a remote-action window that opened and closed inside it.
        /// </summary>
        private long m_captureWindowEpoch;
        private long m_captureWindows;
        private long m_captureSounds;
        private long m_captureEmpty;
        private long m_captureFailures;
        private long m_captureQueueLost;
        private long m_captureOverflow;
        private long m_captureInvalid;
        private long m_captureNoListener;
        private long m_capturePositionConfirmed;
        private long m_capturePositionApprox;

        private long m_globalFrames;
        private long m_globalSounds;
        private long m_globalSeedEntries;
        private long m_globalResyncs;
        private long m_globalFaults;
        private long m_globalInaudible;
        private long m_globalInactive;
        private long m_globalNoListener;
        private long m_globalUiSkipped;
        private long m_globalClamped;
        private long m_globalPositionFromDelay;
        private long m_globalPositionFromVolume;
        private long m_globalPositionNonPositional;
        private long m_globalMultiListener;
        private long m_globalSlowReads;
        private long m_globalDisabledDropped;
        private long m_virtualListenerFrames;
        private long m_virtualListenerClients;
        private long m_virtualListenerEmpty;
        private long m_virtualListenerFailures;
        private long m_globalCoveredSuppressed;
        private long m_globalPresentedConsumed;
        private string m_lastFault;

        private long m_presentCalls;
        private long m_presented;
        private long m_presentFailures;
        private long m_presentNoAudio;
        private long m_peerCollects;
        private long m_peerNoPosition;
        private long m_coverRequests;
        private long m_coverFailures;
        private long m_localEchoSkipped;

        public RemoteActionAudioReplica(NetworkAvatarSpawner spawner, IModuleDiagnostics diagnostics, string ownerId)
        {
            // The spawner is required. Diagnostics may be null, since LogProblem calls it with ?.;
            // an empty owner id falls back to a fixed default.
            m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
            m_diagnostics = diagnostics;
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "remote-audio" : ownerId;
        }

        /// <summary>
        /// Evaluated fresh from the current project on every read. Present relies on it, while the
        /// capture path uses the m_clientReplica value cached by Pump.
        /// </summary>
        public bool IsClientReplica
        {
            get
            {
                Project project = GameManager.Project;
                return project != null && project.FindSubsystem<SubsystemTerrain>(false) is SuSubsystemTerrain t && t.ClientReplica;
            }
        }

        /// <summary>
        /// Per-frame binding step. It rebinds to the current project and audio subsystem, attaches
        /// to the hooked subsystem, then pumps the local slot-window helper. Every path, including
        /// no project, still pumps that helper so its state follows the current conditions.
        /// </summary>
        public void Pump()
        {
            Project project = GameManager.Project;
            // On a project change the hook is detached and all capture state is cleared before
            // rebinding. A shadow, queue or ledger from the old world cannot be compared with the
            // new one.
            if (!ReferenceEquals(project, m_project))
            {
                DetachHook();
                ResetCaptureState();
                m_project = project;
                m_audio = null;
                m_time = null;
                m_hookMissingLogged = false;
            }
            if (project == null)
            {
                m_clientReplica = false;
                PumpLocalWindows(true);
                return;
            }
            m_clientReplica = project.FindSubsystem<SubsystemTerrain>(false) is SuSubsystemTerrain terrain && terrain.ClientReplica;

            SubsystemAudio audio = project.FindSubsystem<SubsystemAudio>(false);
            // A new audio subsystem instance means a new queue. Dropping the cached queue and
            // marking the shadow invalid makes the next CaptureBeforeDrain reseed instead of
            // comparing.
            if (!ReferenceEquals(audio, m_audio))
            {
                m_audio = audio;
                m_time = project.FindSubsystem<SubsystemTime>(false);
                m_queue = null;
                m_shadowValid = false;
            }

            if (audio is SuSubsystemAudio hook)
            {
                // The sink is registered once per distinct hook instance. The old instance is
                // detached first, so only one instance calls back into this object.
                if (!ReferenceEquals(hook, m_hook))
                {
                    DetachHook();
                    m_hook = hook;
                    hook.AttachCaptureSink(this);
                }
            }
            else if (!m_hookMissingLogged)
            {
                m_hookMissingLogged = true;
                LogProblem("hook-missing", "没有找到注入后的 SuSubsystemAudio（数据库 Class 替换未生效）→ 全局主机声音中继停用；远端动作窗口仍可用（同一反射路径），但客户端听不到主机世界声音");
            }
            PumpLocalWindows(true);
        }

        private void DetachHook()
        {
            if (m_hook == null)
            {
                return;
            }
            m_hook.DetachCaptureSink(this);
            m_hook = null;
        }

        /// <summary>
        /// Clears per-world capture state and ledgers. Counters and the reflection cache are left
        /// alone, since the field handles belong to the SubsystemAudio type rather than to one
        /// world.
        /// </summary>
        private void ResetCaptureState()
        {
            m_captureActive = false;
            m_captureProject = null;
            m_queue = null;
            m_shadowCount = 0;
            m_shadowValid = false;
            m_shadowGameTime = 0d;
            DiscardCaptureRing("project-change");
            m_covered.Reset();
            m_presentedNames.Reset();
            m_localEcho.Reset();
            m_listeners.Clear();
            m_peerScratch.Clear();
            m_slotWindows.Clear();
            m_slotSuppress.Clear();
            m_localListeners.Clear();
        }

        /// <summary>
        /// A no-op when the flag does not change. Any toggle invalidates the shadow, so entries
        /// queued while disabled are absorbed by the next seed and never relayed.
        /// </summary>
        public void SetHostCaptureEnabled(bool enabled)
        {
            if (m_hostCaptureEnabled == enabled)
            {
                return;
            }
            m_hostCaptureEnabled = enabled;
            m_shadowValid = false;
            m_shadowCount = 0;
            // Disabling also drops clips still in the ring, pending covers and slot suppressions,
            // so none of them leak into a later session.
            if (!enabled)
            {
                DiscardCaptureRing("capture-disabled");
                m_covered.Reset();
                m_slotSuppress.Clear();
            }
            PumpLocalWindows(false);
        }

        /// <summary>
        /// Empties the ring and, when it held entries, adds their number to m_globalDisabledDropped
        /// and logs the reason.
        /// </summary>
        private void DiscardCaptureRing(string reason)
        {
            long dropped = m_capture.Count;
            m_capture.Clear();
            if (dropped <= 0)
            {
                return;
            }
            m_globalDisabledDropped += dropped;
            LogProblem(
                "capture-discard:" + reason,
                "全局音频捕获在 " + reason + " 时仍有 " + dropped + " 条未排空 → 明确丢弃（不会跨世界 / 跨连接补发；累计 " + m_globalDisabledDropped + "）");
        }

        /// <summary>
        /// Appends ring clips to target, then filters the appended range in place, keeping earlier
        /// target entries untouched. Example: target holds 2 clips and the ring yields 3, of which
        /// the middle one is covered. The two kept clips are written to indexes 2 and 3, then
        /// RemoveRange(4, 1) trims the leftover. droppedCap reports only the ring overflow that
        /// happened since the previous drain.
        /// </summary>
        public bool TryDrainHostSounds(List<RemoteSoundClipData> target, out int droppedCap, out string reason)
        {
            droppedCap = 0;
            reason = null;
            if (target == null)
            {
                reason = "target-null";
                return false;
            }
            // While the relay is off the ring is left as it is. Disabling has already emptied it
            // through DiscardCaptureRing.
            if (!m_hostCaptureEnabled)
            {
                // 全局中继关闭时不排空。
                reason = "capture-disabled";
                return false;
            }
            long capBefore = m_capture.DroppedCap;
            int before = target.Count;
            m_capture.DrainTo(target, CaptureRingCapacity);
            droppedCap = (int)(m_capture.DroppedCap - capBefore);
            if (target.Count > before)
            {
                long now = NowMs();
                int write = before;
                for (int i = before; i < target.Count; i++)
                {
                    RemoteSoundClipData clip = target[i];
                    // 已登记为定向事件覆盖的声音 → 主机端不再中继，避免重复播放。
                    if (m_covered.TryConsume(clip.Sound, clip.Volume, now))
                    {
                        m_globalCoveredSuppressed++;
                        continue;
                    }
                    target[write++] = clip;
                }
                if (write < target.Count)
                {
                    target.RemoveRange(write, target.Count - write);
                }
            }
            return true;
        }

        /// <summary>
        /// Hands out the last recorded fault once and clears it, so each fault is reported to one
        /// caller.
        /// </summary>
        public bool TryTakeHostCaptureFault(out string reason)
        {
            reason = m_lastFault;
            m_lastFault = null;
            return reason != null;
        }

        /// <summary>
        /// 在 base.Update 之前调用：缓存队列引用 + 上一帧内容影子，
        /// 只对影子里没有的末尾条目读字段；队列与影子失配时走重同步并明确计数。
        /// </summary>
        public void CaptureBeforeDrain(SubsystemAudio audio)
        {
            if (audio == null)
            {
                return;
            }
            // Runs on a client replica, which only records local-echo names, and on a host only
            // while global capture is enabled.
            if (!m_clientReplica && !m_hostCaptureEnabled)
            {
                return;
            }
            Project project = GameManager.Project;
            if (project == null)
            {
                return;
            }
            if (!ReferenceEquals(project, m_project) || !ReferenceEquals(audio, m_audio))
            {
                // 引用与 Pump() 记录的不一致 → 作废影子，下一帧用当前引用重建。
                m_shadowValid = false;
                return;
            }
            if (!ResolveReflection(audio))
            {
                return;
            }

            IList queue;
            int queueCount;
            double gameTime;
            long nowMs;
            try
            {
                // Reading through the cached FieldInfo can throw. Any failure goes through Fault,
                // which also invalidates the shadow.
                queue = m_queueField.GetValue(audio) as IList;
            }
            catch (Exception e)
            {
                Fault("queue-read:" + e.GetType().Name, e);
                return;
            }
            if (queue == null)
            {
                Fault("queue-not-list", null);
                return;
            }
            // A replaced queue object cannot be compared with the shadow. Marking the shadow
            // invalid sends this pass to Seed below.
            if (!ReferenceEquals(queue, m_queue))
            {
                m_queue = queue;
                m_shadowValid = false;
            }
            try
            {
                queueCount = queue.Count;
            }
            catch (Exception e)
            {
                Fault("queue-count:" + e.GetType().Name, e);
                return;
            }
            // Without a SubsystemTime the game time is taken as 0.
            gameTime = m_time?.GameTime ?? 0d;
            nowMs = NowMs();
            m_globalFrames++;

            // An empty queue means every earlier entry has played. The shadow becomes empty but
            // valid, and index-keyed slot suppressions can no longer match anything.
            if (queueCount == 0)
            {
                m_shadowCount = 0;
                m_shadowValid = true;
                m_shadowGameTime = gameTime;
                ClearSlotSuppression("queue-empty");
                ExpireLedgers(nowMs);
                return;
            }
            if (!m_shadowValid)
            {
                Seed(queue, queueCount, gameTime, nowMs); // 建影子前已有的条目本次不采集
                return;
            }

            // 1) 影子里已播放的前缀（Time <= shadowGameTime）丢弃，剩余即仍在队列里的影子条目
            int oldBase = 0;
            for (int i = 0; i < m_shadowCount; i++)
            {
                if (m_shadow[i].Time > m_shadowGameTime)
                {
                    m_shadow[oldBase++] = m_shadow[i];
                }
            }
            // 2) 剩余影子条目多于队列长度 → 重同步并明确计数
            if (oldBase > queueCount)
            {
                Resync(queue, queueCount, gameTime, nowMs, "queue-shrank");
                return;
            }
            // 3) 重叠前缀的边界条目必须与影子末条一致；反之重同步
            if (oldBase > 0)
            {
                if (!TryReadEntry(queue, oldBase - 1, out RemoteSoundQueueEntry boundary) || !SameEntry(boundary, m_shadow[oldBase - 1]))
                {
                    Resync(queue, queueCount, gameTime, nowMs, "boundary-mismatch");
                    return;
                }
            }
            // Entries past the kept prefix are the ones queued since the last pass. In the example
            // above, with a queue count of 5, indexes 2 to 4 are new.
            int newCount = queueCount - oldBase;
            if (m_shadow.Length < queueCount)
            {
                Array.Resize(ref m_shadow, NextCapacity(queueCount));
            }
            for (int k = 0; k < newCount; k++)
            {
                int index = oldBase + k;
                if (!TryReadEntry(queue, index, out RemoteSoundQueueEntry entry))
                {
                    m_captureInvalid++;
                    continue;
                }
                m_shadow[index] = entry;
                // A match means a local slot window already sent this exact entry at this index,
                // so it is not relayed a second time.
                if (m_slotSuppress.TryConsume(in entry, index, out int suppressedSlot))
                {
                    // 本机角色窗口已经把这条声音发出去了 → 跳过全局差集中继，避免双份声音。
                    m_slotGlobalSuppressed++;
                    continue;
                }
                HandleNewEntry(entry, gameTime, nowMs);
            }
            // The shadow now mirrors the whole queue at this game time, ready for the next pass's
            // comparison.
            m_shadowCount = queueCount;
            m_shadowGameTime = gameTime;
            ExpireLedgers(nowMs);
        }

        /// <summary>
        /// Doubles from 64 until the value reaches the needed size. For example, 100 gives 128 and
        /// 64 gives 64. Above 0x3FFFFFFF a further doubling would overflow int, so the exact need
        /// is returned instead.
        /// </summary>
        private static int NextCapacity(int needed)
        {
            int capacity = MaxCapturedPerWindow;
            while (capacity < needed)
            {
                if (capacity > 0x3FFFFFFF)
                {
                    return needed;
                }
                capacity *= 2;
            }
            return capacity;
        }

        /// <summary>
        /// Rebuilds the shadow from the queue as it is now, without relaying anything. Entries
        /// already queued at seed time are absorbed, and only entries appended after this count as
        /// new. Entries that cannot be read are left out of the shadow.
        /// </summary>
        private void Seed(IList queue, int count, double gameTime, long nowMs)
        {
            if (m_shadow.Length < count)
            {
                Array.Resize(ref m_shadow, NextCapacity(count));
            }
            int seeded = 0;
            for (int i = 0; i < count; i++)
            {
                if (TryReadEntry(queue, i, out RemoteSoundQueueEntry entry))
                {
                    m_shadow[seeded++] = entry;
                }
            }
            m_shadowCount = seeded;
            m_shadowGameTime = gameTime;
            m_shadowValid = true;
            // Seeded entries are counted only on the host, where they are the sounds that went
            // unrelayed.
            if (!m_clientReplica)
            {
                m_globalSeedEntries += seeded;
            }
            // Slot suppressions are keyed by queue index, so they are dropped whenever the shadow
            // is rebuilt.
            ClearSlotSuppression("reseed");
            ExpireLedgers(nowMs);
        }

        private void ClearSlotSuppression(string reason)
        {
            int dropped = m_slotSuppress.Clear();
            if (dropped <= 0)
            {
                return;
            }
            m_slotSuppressCleared += dropped;
            LogProblem(
                "slot-suppress-clear:" + reason,
                "本机角色声音窗口账本在 " + reason + " 时清掉 " + dropped + " 条未匹配记录 → 这些条目已作为 SlotSource 发出，全局差集不会重复发送（累计清理 " + m_slotSuppressCleared + "）");
        }

        /// <summary>
        /// Counts and logs the mismatch, then reseeds. Because Seed never calls HandleNewEntry,
        /// entries new in this frame are dropped rather than sent twice.
        /// </summary>
        private void Resync(IList queue, int count, double gameTime, long nowMs, string reason)
        {
            m_globalResyncs++;
            LogProblem(
                "capture-resync:" + reason,
                "全局音频队列差集失配（" + reason + "）→ 重新同步 shadow 并丢弃本帧新增（不重复发送；持续出现请检查是否有其他音频队列写入者）");
            Seed(queue, count, gameTime, nowMs);
        }

        /// <summary>新增条目：名字校验；客户端副本只登记本地回音账本，主机端反解位置后进入捕获环。</summary>
        private void HandleNewEntry(in RemoteSoundQueueEntry entry, double gameTime, long nowMs)
        {
            if (string.IsNullOrEmpty(entry.Name) || !RemoteSoundPolicy.IsValidSoundName(entry.Name))
            {
                m_captureInvalid++;
                return;
            }
            // On a client replica nothing is relayed. A name that matches a recent Present is
            // consumed as that playback, and any other name is recorded for TryConsumeLocalEcho.
            if (m_clientReplica)
            {
                // Volume 0 is passed because Present registers names with a tolerance of
                // float.MaxValue, so any queued volume of that name matches.
                if (m_presentedNames.TryConsume(entry.Name, 0f, nowMs))
                {
                    m_globalPresentedConsumed++; // 刚回放的远端声音 → 不当本机声音继续捕获
                    return;
                }
                m_localEcho.Record(entry.Name, nowMs);
                return;
            }
            if (!m_hostCaptureEnabled)
            {
                return;
            }
            float volume = entry.Volume;
            float pitch = entry.Pitch;
            if (float.IsNaN(volume) || float.IsInfinity(volume) || volume <= 0f)
            {
                m_captureInvalid++;
                return;
            }
            // Example: a volume of 0.04 or exactly 0.05 is counted as inaudible and skipped, while
            // 0.06 continues.
            if (volume <= MinRelayVolume)
            {
                m_globalInaudible++;
                return; // 明确跳过静音条目（不猜一个音量去放）
            }
            SubsystemTime time = m_time;
            // Under slowed, sped-up or stepped time, the entry's Time no longer maps to a real
            // playback moment, so the delay-based distance below would be wrong.
            if (time != null && (time.GameTimeFactor != 1f || time.FixedTimeStep.HasValue))
            {
                m_globalInactive++;
                return; // 慢放 / 加速 / 单步：Time 不再对应真实播放时刻
            }
            if (entry.Name.StartsWith("Audio/UI/", StringComparison.Ordinal))
            {
                m_globalUiSkipped++;
                return; // UI/系统声音不做全员世界广播
            }
            // The listener position is used as the clip position, so a sound cannot be placed
            // without one.
            if (!TryGetHostListener(out Vector3 listener))
            {
                m_globalNoListener++;
                LogProblem("capture-no-listener", "主机没有音频监听者（无头服务端 / 首帧）→ 世界声音无法反解位置，明确跳过（不会拿原点或随机方向猜；有玩家端但无本机监听者时全局中继不生效）");
                return;
            }
            // 清理非有限值，音调钳到 [-2, 2]，音量钳到 4。
            if (float.IsNaN(pitch) || float.IsInfinity(pitch))
            {
                m_captureInvalid++;
                return;
            }
            float clampedPitch = MathUtils.Clamp(pitch, RemoteSoundPolicy.MinPitch, RemoteSoundPolicy.MaxPitch);
            if (clampedPitch != pitch)
            {
                m_globalClamped++;
                pitch = clampedPitch;
            }
            // Example: a volume of 6.5 is sent as 4, and the clamp is counted in m_globalClamped.
            const float maxVolume = 4f;
            if (volume > maxVolume)
            {
                m_globalClamped++;
                volume = maxVolume;
            }

            // 位置反解：有 delay 时按 时间差 × 120 估距离（上限 1024），另由音量反解距离，取较大者；
            // 带 Pan 的条目按非定位处理。
            double delay = entry.Time - gameTime;
            if (delay < 0)
            {
                delay = 0;
            }
            bool hasDelay = delay > AutoDelayEpsilon;
            float delayDistance = 0f;
            if (hasDelay)
            {
                double centimeters = delay * 120;
                if (centimeters > 1024)
                {
                    centimeters = 1024;
                }
                delayDistance = (float)centimeters;
                m_globalPositionFromDelay++;
            }
            // A second distance estimate comes from the volume through
            // RemoteSoundPolicy.InverseDistance, with a minimum distance of 2 and a cap of 1024.
            // The larger of the two estimates is kept.
            float volumeDistance = RemoteSoundPolicy.InverseDistance(volume, DefaultMinDistance, 1024f);
            float reconstructedDistance = MathUtils.Max(delayDistance, volumeDistance);
            // A nonzero pan marks the entry as non-positional. Its distance is zeroed and it is
            // sent with NonPositional attenuation instead of RelativeToHost.
            bool nonPositional = Math.Abs(entry.Pan) > AutoDelayEpsilon;
            if (nonPositional)
            {
                m_globalPositionNonPositional++;
                reconstructedDistance = 0f;
            }
            else if (!hasDelay || delayDistance < volumeDistance)
            {
                m_globalPositionFromVolume++;
            }
            // The clip sits at the host listener and carries the reconstructed distance
            // separately, with the attenuation mode saying how the receiver should treat it.
            var clip = new RemoteSoundClipData(entry.Name,
                listener,
                volume,
                pitch,
                DefaultMinDistance,
                hasDelay,
                nonPositional ? RemoteSoundAttenuation.NonPositional : RemoteSoundAttenuation.RelativeToHost,
                reconstructedDistance);
            m_globalSounds++;
            m_capture.TryAdd(in clip); // 超容量计 DroppedCap（随下一批摘要发出），绝不无声丢弃
        }

        /// <summary>
        /// Only the first engine listener is used. Additional listeners are counted in
        /// m_globalMultiListener. A read failure, an empty list or a non-finite position returns
        /// false.
        /// </summary>
        private bool TryGetHostListener(out Vector3 listener)
        {
            listener = Vector3.Zero;
            SubsystemAudio audio = m_audio;
            if (audio == null)
            {
                return false;
            }
            ReadOnlyList<Vector3> positions;
            try
            {
                positions = audio.ListenerPositions;
            }
            catch (Exception)
            {
                return false;
            }
            if (positions.Count == 0)
            {
                return false;
            }
            if (positions.Count > 1)
            {
                m_globalMultiListener++;
            }
            listener = positions[0];
            return IsFinite(listener);
        }

        /// <summary>
        /// Runs at most once per SummaryExpireMs. Only expired cover registrations are reported,
        /// since they are covers that no captured host sound ever matched.
        /// </summary>
        private void ExpireLedgers(long nowMs)
        {
            if (nowMs - m_lastExpireMs < SummaryExpireMs)
            {
                return;
            }
            m_lastExpireMs = nowMs;
            int expired = m_covered.Expire(nowMs);
            m_presentedNames.Expire(nowMs);
            m_localEcho.Expire(nowMs, LocalEchoWindowMs);
            if (expired > 0)
            {
                LogProblem(
                    "cover-unused",
                    "有 " + expired + " 条定向事件已登记的声音在 " + CoveredTtlMs + " ms 内没有在主机音频队列里匹配到（主机实际没播 / 参数不一致）→ 已作废并计数");
            }
        }

        /// <summary>帧尾（audio.Update 之后）：主机没有监听者时，以客户端化身头部位置写入虚拟监听者。</summary>
        public void AfterAudioUpdate(SubsystemAudio audio)
        {
            if (audio == null || m_clientReplica || !m_hostCaptureEnabled)
            {
                return;
            }
            // 无头主机（纯服务端）没有监听者 → 用客户端化身位置作为虚拟监听者，
            // 只用于主机侧的距离计算；多客户端时最多取 4 个。
            if (m_listenerListField == null)
            {
                return;
            }
            ReadOnlyList<Vector3> current;
            try
            {
                current = audio.ListenerPositions;
            }
            catch (Exception exception)
            {
                m_virtualListenerFailures++;
                LogProblem("virtual-listener-read:" + exception.GetType().Name, "读取音频监听者失败（" + exception.GetType().Name + " " + exception.Message + "）→ 无头主机本帧无法建立虚拟监听者");
                return;
            }
            // When the engine already has real listeners, they are left alone.
            if (current.Count > 0)
            {
                return;
            }
            m_virtualListeners.Clear();
            int cap = 4;
            // Collects head positions of up to 4 client avatars, skipping duplicates and avatars
            // without a finite position.
            foreach (int clientId in m_spawner.ClientIds)
            {
                if (m_virtualListeners.Count >= cap)
                {
                    break;
                }
                if (m_spawner.TryGetAvatarCell(clientId, out Vector3 position, out _) && IsFinite(position))
                {
                    // Example: an avatar at (10, 64, 5) gives a listener at (10, 65.6, 5).
                    Vector3 head = position + Vector3.UnitY * 1.6f; // ≈ 站立头部高度
                    if (!m_virtualListeners.Contains(head))
                    {
                        m_virtualListeners.Add(head);
                    }
                }
            }
            if (m_virtualListeners.Count == 0)
            {
                m_virtualListenerEmpty++;
                return;
            }
            List<Vector3> live;
            try
            {
                live = m_listenerListField.GetValue(audio) as List<Vector3>;
            }
            catch (Exception exception)
            {
                m_virtualListenerFailures++;
                LogProblem("virtual-listener-field:" + exception.GetType().Name, "读不到 SubsystemAudio.m_listenerPositions（" + exception.GetType().Name + " " + exception.Message + "）→ 无头主机全局中继不可用（明确计数）");
                return;
            }
            if (live == null)
            {
                m_virtualListenerFailures++;
                LogProblem("virtual-listener-null", "SubsystemAudio.m_listenerPositions 为 null → 无头主机全局中继不可用");
                return;
            }
            // The engine's private listener list is overwritten in place. Later listener-position
            // reads and CalculateListenerDistance calls see these avatar heads until the list
            // changes again.
            try
            {
                live.Clear();
                for (int i = 0; i < m_virtualListeners.Count; i++)
                {
                    live.Add(m_virtualListeners[i]);
                }
            }
            catch (Exception exception)
            {
                m_virtualListenerFailures++;
                LogProblem("virtual-listener-write:" + exception.GetType().Name, "写入虚拟监听者失败（" + exception.GetType().Name + " " + exception.Message + "）→ 无头主机全局中继不可用");
                return;
            }
            m_virtualListenerFrames++;
            m_virtualListenerClients += m_virtualListeners.Count;
            // The one-time notice is logged on the first frame that writes virtual listeners.
            if (m_virtualListenerFrames == 1)
            {
                LogProblem("virtual-listener-on", "主机没有本机音频监听者（无头服务端）→ 用 " + m_virtualListeners.Count + " 个客户端化身位置作为虚拟监听者（只影响主机侧的声音距离计算；单客户端会话完全正确，多客户端按最近客户端衰减 + 客户端重投影）");
            }
        }

        /// <summary>
        /// The helper is created lazily, only once windows are wanted: a project exists, this is
        /// the host, and capture is enabled. Later calls always pump it, with the current flag, so
        /// it can react when windows turn off. m_slotPlayers mirrors its slot count, or 0 before it
        /// exists.
        /// </summary>
        private void PumpLocalWindows(bool allowRestore)
        {
            Project project = GameManager.Project;
            bool windows = project != null && !m_clientReplica && m_hostCaptureEnabled;
            if (m_localWindows == null)
            {
                if (!windows)
                {
                    m_slotPlayers = 0L;
                    return;
                }
                m_localWindows = new LocalPlayerAudioWindows(m_spawner, this);
            }
            m_localWindows.Pump(project, windows, allowRestore);
            m_slotPlayers = m_localWindows.SlotCount;
        }

        /// <summary>
        /// Exceptions are contained and counted. Since no suppression is recorded, the affected
        /// sounds still reach the global comparison.
        /// </summary>
        void ILocalPlayerAudioWindowSink.BeginLocalAudioWindow(int slot, int playerIndex, ComponentPlayer player)
        {
            try
            {
                BeginLocalSlotWindow(slot, playerIndex, player);
            }
            catch (Exception exception)
            {
                m_slotWindowFaults++;
                LogProblem("slot-begin:" + exception.GetType().Name,
                    "打开本机角色声音窗口异常（playerIndex=" + playerIndex + " " + exception.GetType().Name + " " + exception.Message + "）→ 本次不归属（声音按全局路径处理）");
            }
        }

        void ILocalPlayerAudioWindowSink.EndLocalAudioWindow(int slot, int playerIndex)
        {
            try
            {
                EndLocalSlotWindow(slot, playerIndex);
            }
            catch (Exception exception)
            {
                m_slotWindowFaults++;
                LogProblem("slot-end:" + exception.GetType().Name,
                    "关闭本机角色声音窗口异常（playerIndex=" + playerIndex + " " + exception.GetType().Name + " " + exception.Message + "）→ 本次不归属（声音按全局路径处理）");
            }
        }

        void ILocalPlayerAudioWindowSink.NoteLocalPlayerWindowProblem(string key, string message)
        {
            LogProblem(key, message);
        }

        /// <summary>本机角色声音窗口：开窗时记录队列起点与 GameTime，关窗时把窗口内新增的声音条目
        /// 按角色位置生成槽位声音并登记抑制账本（全局差集不再重复中继）。
        /// 与远端动作捕获窗口重叠 → 放弃本次归属。</summary>
        private void BeginLocalSlotWindow(int slot, int playerIndex, ComponentPlayer player)
        {
            if (m_clientReplica || !m_hostCaptureEnabled)
            {
                return;
            }
            SubsystemAudio audio = m_audio;
            if (audio == null)
            {
                m_slotWindowFaults++;
                return;
            }
            if (!ResolveReflection(audio))
            {
                m_slotWindowFaults++;
                LogProblem("slot-reflect", "本机角色声音窗口无法解析音频队列（" + (m_reflectionProblem ?? "unknown") + "）→ 该角色声音按全局路径处理（明确计数）");
                return;
            }
            // Reading the queue through TryGetAudioQueue also rebinds m_queue and invalidates the
            // shadow if the list object changed.
            if (!TryGetAudioQueue(audio, out IList queue))
            {
                m_slotWindowFaults++;
                return;
            }

            // As in HandleNewEntry, scaled or stepped time makes entry times meaningless, so the
            // window is not opened.
            if (m_time == null || m_time.GameTimeFactor != 1f || m_time.FixedTimeStep.HasValue)
            {
                m_slotRejectedInactive++;
                return;
            }

            // StartIndex is the queue length now, so only entries appended while the window is
            // open belong to it. Overlap is already true if a remote-action window or another slot
            // window is open.
            var window = new LocalSlotWindow
            {
                Slot = slot,
                PlayerIndex = playerIndex,
                Player = player,
                Queue = queue,
                StartIndex = queue.Count,
                GameTime = m_time.GameTime,
                Epoch = m_captureWindowEpoch,
                Overlap = m_captureActive || m_slotWindows.Count > 0,
            };
            m_slotWindows.Add(window);
            m_slotWindowsOpened++;
        }

        private void EndLocalSlotWindow(int slot, int playerIndex)
        {
            // The window closed is the top of the stack, whatever slot was passed in. A mismatch
            // is counted and logged, but the opened window's data is still used.
            int count = m_slotWindows.Count;
            int index = count - 1;
            if (index < 0)
            {
                m_slotWindowFaults++;
                LogProblem("slot-window-underflow", "关闭本机角色声音窗口时栈为空（playerIndex=" + playerIndex + "）→ 本次不归属（明确计数）");
                return;
            }
            LocalSlotWindow window = m_slotWindows[index];
            m_slotWindows.RemoveAt(index);
            if (window.Slot != slot || window.PlayerIndex != playerIndex)
            {
                m_slotWindowFaults++;
                LogProblem("slot-window-mismatch", "本机角色声音窗口不匹配（打开 slot=" + window.Slot + "/playerIndex=" + window.PlayerIndex + "，关闭 slot=" + slot + "/playerIndex=" + playerIndex + "）→ 仍按打开时记录归属并计数");
            }
            // Three conditions give up attribution: overlap at open, a remote-action window open
            // now, or a changed epoch, which means one opened and closed inside this window. Those
            // entries are then left to the exact anchor or to the global path.
            if (window.Overlap || m_captureActive || window.Epoch != m_captureWindowEpoch)
            {
                m_slotWindowOverlaps++;
                LogProblem("slot-window-overlap", "本机角色声音窗口与远端动作捕获窗口重叠（playerIndex=" + window.PlayerIndex + "）→ 放弃本次槽位归属（由精确锚点 / 全局路径处理）");
                return;
            }
            if (m_clientReplica || !m_hostCaptureEnabled)
            {
                return;
            }
            SubsystemAudio audio = m_audio;
            if (audio == null)
            {
                m_slotWindowFaults++;
                return;
            }
            // The queue must be the same list object that was recorded at open, or the recorded
            // StartIndex means nothing.
            if (!TryGetAudioQueue(audio, out IList queue) || !ReferenceEquals(queue, window.Queue))
            {
                m_slotWindowFaults++;
                LogProblem("slot-window-queue", "本机角色声音窗口期间音频队列对象被替换（playerIndex=" + window.PlayerIndex + "）→ 本次不归属（明确计数）");
                return;
            }

            int afterCount;
            try
            {
                afterCount = queue.Count;
            }
            catch (Exception exception)
            {
                m_slotWindowFaults++;
                LogProblem("slot-window-count:" + exception.GetType().Name, "读取本机角色声音窗口队列长度失败（" + exception.GetType().Name + " " + exception.Message + "）→ 本次不归属");
                return;
            }
            // 窗口内队列变短 → 本次窗口无法归属（全局路径仍会兜底）
            if (afterCount < window.StartIndex)
            {
                m_slotWindowFaults++;
                LogProblem("slot-window-shrink", "本机角色声音窗口内音频队列变短（" + afterCount + " < " + window.StartIndex + "，playerIndex=" + window.PlayerIndex + "）→ 本次不归属");
                return;
            }
            // Example: StartIndex 7 and afterCount 10 give entries 7, 8 and 9 for this window.
            int added = afterCount - window.StartIndex;
            if (added == 0)
            {
                return;
            }

            // 声音位置取角色 ComponentBody.Position。
            ComponentPlayer player = window.Player;
            // Without a finite body position nothing is attributed. All added entries are counted
            // under no-position.
            if (player?.ComponentBody == null || !IsFinite(player.ComponentBody.Position))
            {
                m_slotRejectedNoPosition += added;
                LogProblem("slot-no-body", "本机角色声音窗口内新增 " + added + " 条声音，但角色没有可用的 ComponentBody.Position（playerIndex=" + window.PlayerIndex + "）→ 不猜位置，改由全局路径处理");
                return;
            }
            Vector3 playerPosition = player.ComponentBody.Position;
            // 主机侧角色到最近监听者的距离。
            float hostDistance;
            try
            {
                hostDistance = audio.CalculateListenerDistance(playerPosition);
            }
            catch (Exception exception)
            {
                m_slotWindowFaults++;
                LogProblem("slot-distance:" + exception.GetType().Name, "计算本机角色到最近监听者距离失败（" + exception.GetType().Name + " " + exception.Message + "）→ 本次不归属");
                return;
            }
            // The host distance must be finite and within [0, 1024). Otherwise every added entry
            // is counted as having no listener.
            if (float.IsNaN(hostDistance) || float.IsInfinity(hostDistance) || hostDistance < 0f || hostDistance >= 1024f)
            {
                m_slotRejectedNoListener += added;
                LogProblem("slot-no-listener", "本机角色声音窗口没有可用的音频监听者（hostDistance=" + hostDistance + "）→ 本次不归属（明确计数，不做距离猜测）");
                return;
            }

            int captured = 0;
            for (int i = window.StartIndex; i < afterCount; i++)
            {
                if (!TryReadEntry(queue, i, out RemoteSoundQueueEntry entry))
                {
                    m_captureInvalid++;
                    continue;
                }
                // HostSlotSoundCapturePolicy decides per entry whether to build a slot clip from
                // the player position and host distance, and reports the rejection reason when it
                // does not.
                if (!HostSlotSoundCapturePolicy.TryBuildSlotClip(in entry, true, window.GameTime, playerPosition, hostDistance, out RemoteSoundClipData clip, out HostSlotSoundCapturePolicy.EntryRejection rejection))
                {
                    CountSlotRejection(rejection);
                    continue;
                }
                // 登记这一槽位已经发出过该条目，避免全局差集重复中继。
                m_slotSuppress.Add(in entry, i, window.Slot);
                m_capture.TryAdd(in clip); // 超容量计 DroppedCap（随下一批摘要发出），绝不无声丢弃
                captured++;
            }
            if (captured > 0)
            {
                m_slotSounds += captured;
                m_slotWindowsWithSounds++;
            }
        }

        /// <summary>
        /// Maps a policy rejection to its counter. Any reason not listed falls into the invalid
        /// counter.
        /// </summary>
        private void CountSlotRejection(HostSlotSoundCapturePolicy.EntryRejection rejection)
        {
            switch (rejection)
            {
                case HostSlotSoundCapturePolicy.EntryRejection.Inaudible:
                    m_slotRejectedInaudible++;
                    break;
                case HostSlotSoundCapturePolicy.EntryRejection.TimeInactive:
                    m_slotRejectedInactive++;
                    break;
                case HostSlotSoundCapturePolicy.EntryRejection.UiSound:
                    m_slotRejectedUi++;
                    break;
                case HostSlotSoundCapturePolicy.EntryRejection.InvalidHostDistance:
                    m_slotRejectedNoListener++;
                    break;
                default:
                    m_slotRejectedInvalid++;
                    break;
            }
        }

        /// <summary>
        /// Shared queue read for slot windows. Failures are logged under their own keys and return
        /// false, so the caller only counts the fault.
        /// </summary>
        private bool TryGetAudioQueue(SubsystemAudio audio, out IList queue)
        {
            queue = null;
            object raw;
            try
            {
                raw = m_queueField.GetValue(audio);
            }
            catch (Exception exception)
            {
                LogProblem("slot-queue-read:" + exception.GetType().Name, "读取本机角色声音窗口的音频队列失败（" + exception.GetType().Name + " " + exception.Message + "）→ 本次不归属");
                return false;
            }
            if (!(raw is IList list))
            {
                LogProblem("slot-queue-not-list", "本机角色声音窗口的音频队列不是 IList → 本次不归属（明确计数）");
                return false;
            }
            // The global shadow is bound to the queue object, so switching the object here
            // invalidates it just as CaptureBeforeDrain would.
            if (!ReferenceEquals(list, m_queue))
            {
                m_queue = list;
                m_shadowValid = false; // 全局捕获影子按队列对象绑定（与 CaptureBeforeDrain 同源）
            }
            queue = list;
            return true;
        }

        /// <summary>缓存 SubsystemAudio.m_listenerPositions、m_queuedSounds 字段以及队列元素的
        /// Name / Volume / Pitch / Time / Pan 字段；任一缺失 → 记下失败原因并返回 false。</summary>
        private bool ResolveReflection(SubsystemAudio audio)
        {
            if (m_reflectionResolved)
            {
                return true;
            }
            Type audioType = typeof(SubsystemAudio);
            // The listener field must be exactly List<Vector3>, because AfterAudioUpdate casts it
            // and writes into it.
            m_listenerListField = audioType.GetField("m_listenerPositions", BindingFlags.Instance | BindingFlags.NonPublic);
            if (m_listenerListField == null || m_listenerListField.FieldType != typeof(List<Vector3>))
            {
                m_reflectionProblem = "m_listenerPositions-not-list";
                m_listenerListField = null;
                return false;
            }
            m_queueField = audioType.GetField("m_queuedSounds", BindingFlags.Instance | BindingFlags.NonPublic);
            if (m_queueField == null || !typeof(IList).IsAssignableFrom(m_queueField.FieldType))
            {
                m_reflectionProblem = "m_queuedSounds-not-found";
                m_queueField = null;
                return false;
            }
            object probe;
            try
            {
                probe = m_queueField.GetValue(audio);
            }
            catch (Exception e)
            {
                m_reflectionProblem = "m_queuedSounds-read-" + e.GetType().Name;
                return false;
            }
            if (probe == null)
            {
                m_reflectionProblem = "m_queuedSounds-null";
                return false;
            }
            // The entry type is taken from the first generic argument of the live queue's runtime
            // type, so the per-entry fields are looked up on that type.
            Type itemType = probe.GetType().GetGenericArguments()[0];
            m_soundNameField = itemType.GetField("Name", BindingFlags.Instance | BindingFlags.Public);
            m_soundVolumeField = itemType.GetField("Volume", BindingFlags.Instance | BindingFlags.Public);
            m_soundPitchField = itemType.GetField("Pitch", BindingFlags.Instance | BindingFlags.Public);
            m_soundTimeField = itemType.GetField("Time", BindingFlags.Instance | BindingFlags.Public);
            m_soundPanField = itemType.GetField("Pan", BindingFlags.Instance | BindingFlags.Public);
            if (m_soundNameField == null || m_soundVolumeField == null || m_soundPitchField == null
                || m_soundTimeField == null || m_soundPanField == null)
            {
                m_reflectionProblem = "SoundInfo-fields-missing";
                return false;
            }
            // Fast reader generation failures are logged inside BuildFastReader and do not fail
            // resolution, since the reflection fields are a complete fallback.
            BuildFastReader(itemType);
            m_reflectionProblem = null;
            m_reflectionResolved = true;
            return true;
        }

        /// <summary>生成直接读取 List&lt;T&gt;._items[index] 各字段的 DynamicMethod；
        /// 生成失败 → 记录原因，退回反射读取。</summary>
        private void BuildFastReader(Type itemType)
        {
            m_fastReader = null;
            try
            {
                Type listType = typeof(List<>).MakeGenericType(itemType);
                m_listItemsField = listType.GetField("_items", BindingFlags.Instance | BindingFlags.NonPublic);
                if (m_listItemsField == null)
                {
                    m_fastReaderProblem = "List<T>._items-not-found";
                    return;
                }
                // The dynamic method is created with skipVisibility true, which lets its IL read
                // the private _items array. Argument 0 is the list, 1 the index, and 2 to 6 are
                // out references for time, name, volume, pitch and pan, in the same order the
                // delegate declares.
                var method = new DynamicMethod("ZalneRex_ReadSoundInfo", typeof(void), new[]
                {
                    typeof(object), typeof(int), typeof(double).MakeByRefType(), typeof(string).MakeByRefType(),
                    typeof(float).MakeByRefType(), typeof(float).MakeByRefType(), typeof(float).MakeByRefType(),
                }, typeof(RemoteActionAudioReplica).Module, true);
                ILGenerator il = method.GetILGenerator();
                LocalBuilder local = il.DeclareLocal(itemType);
                // Casts the list, loads its backing array and copies element [index] into a local.
                // The index is checked only against the array length, not against the list count.
                // The callers here pass only indices below the count they have just read.
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Castclass, listType);
                il.Emit(OpCodes.Ldfld, m_listItemsField);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldelem, itemType);
                il.Emit(OpCodes.Stloc, local);
                // The argument numbers and store opcodes must match the field types: R8 for the
                // double Time, Ref for the string Name, and R4 for the three floats.
                EmitOutField(il, local, m_soundTimeField, 2, OpCodes.Stind_R8);
                EmitOutField(il, local, m_soundNameField, 3, OpCodes.Stind_Ref);
                EmitOutField(il, local, m_soundVolumeField, 4, OpCodes.Stind_R4);
                EmitOutField(il, local, m_soundPitchField, 5, OpCodes.Stind_R4);
                EmitOutField(il, local, m_soundPanField, 6, OpCodes.Stind_R4);
                il.Emit(OpCodes.Ret);
                m_fastReader = (SoundEntryReader)method.CreateDelegate(typeof(SoundEntryReader));
                m_fastReaderProblem = null;
            }
            catch (Exception e)
            {
                m_fastReader = null;
                m_listItemsField = null;
                m_fastReaderProblem = e.GetType().Name + ":" + e.Message;
                LogProblem("fast-reader:" + e.GetType().Name, "音频队列强类型读取器生成失败（" + e.GetType().Name + " " + e.Message + "）→ 退回反射读取（正确但每条新增声音有装箱分配）");
            }
        }

        /// <summary>
        /// Emits code that pushes the out pointer, takes the local's address, loads the field and
        /// stores it through the pointer with the given opcode.
        /// </summary>
        private static void EmitOutField(ILGenerator il, LocalBuilder local, FieldInfo field, short argument, OpCode storeIndirect)
        {
            il.Emit(OpCodes.Ldarg, argument);
            il.Emit(OpCodes.Ldloca, local);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(storeIndirect);
        }

        private bool TryReadEntry(IList queue, int index, out RemoteSoundQueueEntry entry)
        {
            entry = default;
            try
            {
                // The fast path reads fields without boxing.
                if (m_fastReader != null)
                {
                    m_fastReader(queue, index, out double time, out string name, out float volume, out float pitch, out float pan);
                    entry = new RemoteSoundQueueEntry(time, name, volume, pitch, pan);
                    return true;
                }
                // The slow path counts each read in m_globalSlowReads and boxes the element plus
                // each field.
                m_globalSlowReads++;
                object item = queue[index];
                if (item == null)
                {
                    return false;
                }
                entry = new RemoteSoundQueueEntry(
                    (double)m_soundTimeField.GetValue(item),
                    (string)m_soundNameField.GetValue(item),
                    (float)m_soundVolumeField.GetValue(item),
                    (float)m_soundPitchField.GetValue(item),
                    (float)m_soundPanField.GetValue(item));
                return true;
            }
            catch (Exception exception)
            {
                // A read failure is treated as a capture fault, which also forces the next pass to
                // reseed.
                Fault("entry-read:" + exception.GetType().Name, exception);
                return false;
            }
        }

        private static bool SameEntry(in RemoteSoundQueueEntry a, in RemoteSoundQueueEntry b)
        {
            return a.SameAs(in b);
        }

        /// <summary>
        /// Records the fault for TryTakeHostCaptureFault, logs it with throttling, and invalidates
        /// the shadow so the next pass rebuilds it completely.
        /// </summary>
        private void Fault(string reason, Exception exception)
        {
            m_globalFaults++;
            m_lastFault = reason + (exception == null ? string.Empty : "(" + exception.GetType().Name + ": " + exception.Message + ")");
            LogProblem("capture-fault:" + reason, "主机声音连续捕获失败（" + reason + "）→ 本帧不采集（主机播放不受影响）" + (exception == null ? string.Empty : "：" + exception.Message));
            m_shadowValid = false; // 下一帧全量重建影子
        }

        private void LogProblem(string key, string message)
        {
            // Example: a key logged at 0 ms is suppressed at 5000 ms and logged again at 10 000
            // ms. Keys that embed an exception type name throttle each exception type separately.
            long now = (long)(Time.RealTime * 1000d);
            if (m_lastProblemMs.TryGetValue(key, out long last) && now - last < ProblemLogMs)
            {
                return;
            }
            m_lastProblemMs[key] = now;
            m_diagnostics?.Warn(m_ownerId, message);
        }

        /// <summary>
        /// Called from the hook when its capture callback throws. A null exception is tolerated
        /// through ?.
        /// </summary>
        public void NoteCaptureFault(Exception exception)
        {
            m_globalFaults++;
            m_lastFault = "hook-exception:" + exception?.GetType().Name;
            LogProblem("capture-hook:" + exception?.GetType().Name, "SuSubsystemAudio 捕获回调异常（" + exception?.GetType().Name + " " + exception?.Message + "）→ 本帧不采集（base.Update 仍执行）");
            m_shadowValid = false;
        }

        /// <summary>登记“主机已经在事件位置发出了这条声音” → 主机全局中继若同样捕获到它即判重复并丢弃。</summary>
        public void CoverPlayedSound(string sound, Vector3 position, float volume, float minDistance, int count, string owner)
        {
            Cover(sound, prefix: false, position, volume, minDistance, count, owner, 0f);
        }

        /// <summary>按目录前缀登记覆盖：目录下的全部声音名都视为已播放。</summary>
        public void CoverPlayedSoundDirectory(string directory, Vector3 position, float volume, float minDistance, int count, string owner)
        {
            Cover(directory, prefix: true, position, volume, minDistance, count, owner, 0f);
        }

        /// <summary>音量为 [min,max] 区间时：用区间中点登记，区间一半作为额外匹配容差。</summary>
        public void CoverPlayedSoundRange(string sound, Vector3 position, float minVolume, float maxVolume, float minDistance, int count, string owner)
        {
            // Bounds given in either order are accepted. Example: a maxVolume of 0.8 and a
            // minVolume of 1.2 are swapped, giving a center of 1.0 and a half-span of 0.2.
            if (maxVolume < minVolume)
            {
                (minVolume, maxVolume) = (maxVolume, minVolume);
            }
            float center = (minVolume + maxVolume) * 0.5f;
            float halfSpan = (maxVolume - minVolume) * 0.5f;
            Cover(sound, prefix: false, position, center, minDistance, count, owner, halfSpan);
        }

        /// <summary>
        /// Converts a directed event's emitted volume into the volume the host queue is expected to
        /// show at the nearest listener, then registers it in m_covered. Nothing is registered
        /// while the relay is off, since the drain filter is not running then.
        /// </summary>
        private void Cover(string name, bool prefix, Vector3 position, float volume, float minDistance, int count, string owner, float extraVolumeTolerance)
        {
            if (string.IsNullOrEmpty(name) || count <= 0)
            {
                return;
            }
            // 全局中继关闭时不登记。
            if (!m_hostCaptureEnabled)
            {
                return;
            }
            m_coverRequests += count;
            SubsystemAudio audio = m_audio;
            if (audio == null)
            {
                m_coverFailures += count;
                LogProblem("cover-no-audio", "定向事件声音覆盖登记失败（" + owner + " " + name + "）：没有 SubsystemAudio → 全局中继可能多发这一条（明确计数）");
                return;
            }
            float distance;
            try
            {
                distance = audio.CalculateListenerDistance(position);
            }
            catch (Exception exception)
            {
                m_coverFailures += count;
                LogProblem("cover-distance:" + exception.GetType().Name, "定向事件声音覆盖登记失败（" + owner + " " + name + "）：距离计算异常 " + exception.GetType().Name + " → 明确计数");
                return;
            }
            // Example: an attenuation of 0.5 at the event position with a volume of 1.0 gives an
            // expected queued volume of 0.5.
            float attenuation = RemoteSoundPolicy.CalculateVolume(distance, minDistance, DefaultMinDistance);
            float expectedVolume = attenuation * volume;
            if (float.IsNaN(expectedVolume) || float.IsInfinity(expectedVolume) || expectedVolume < 0f)
            {
                m_coverFailures += count;
                LogProblem("cover-volume", "定向事件声音覆盖登记失败（" + owner + " " + name + "）：衰减音量非法（" + expectedVolume + "）→ 明确计数");
                return;
            }
            // Example: an expected volume of 0.5 with an extra tolerance of 0.2 and an attenuation
            // of 0.5 gives 0.0001 + 0.00005 + 0.1 = 0.10015. The range half-span is scaled by the
            // same attenuation as the volume.
            float tolerance = 0.0001f + Math.Abs(expectedVolume) * 0.0001f + Math.Abs(extraVolumeTolerance) * attenuation;
            m_covered.Add(name, prefix, expectedVolume, tolerance, count, NowMs(), CoveredTtlMs);
        }

        /// <summary>
        /// Opens a remote-action window by snapshotting the queue length, anchor, listener
        /// positions and game time. EndCapture later attributes the entries appended in between to
        /// the anchor. Only one window can be open at a time, and client id 0 or below is refused.
        /// </summary>
        public bool TryBeginCapture(int requesterClientId, Vector3 anchor, out string reason)
        {
            reason = null;
            if (m_captureActive)
            {
                // 嵌套打开一律拒绝，绝不覆盖在用窗口。
                reason = "capture-already-open";
                return false;
            }
            if (requesterClientId <= 0)
            {
                reason = "requester-client-" + requesterClientId;
                return false;
            }
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "no-project";
                return false;
            }
            SubsystemAudio audio = project.FindSubsystem<SubsystemAudio>(false);
            if (audio == null)
            {
                reason = "no-subsystem-audio";
                return false;
            }
            if (!ResolveReflection(audio))
            {
                reason = m_reflectionProblem ?? "audio-queue-reflection-failed";
                return false;
            }
            object raw;
            try
            {
                raw = m_queueField.GetValue(audio);
            }
            catch (Exception exception)
            {
                reason = "queue-read-" + exception.GetType().Name;
                return false;
            }
            if (!(raw is IList queue))
            {
                reason = "queue-not-list";
                return false;
            }
            // The audio subsystem and queue found here become the current bindings, so EndCapture
            // checks against this exact queue object.
            m_audio = audio;
            m_queue = queue;
            m_startCount = queue.Count;
            m_anchor = anchor;
            m_captureProject = project;
            m_listeners.Clear();
            ReadOnlyList<Vector3> listeners = audio.ListenerPositions;
            for (int i = 0; i < listeners.Count; i++)
            {
                m_listeners.Add(listeners[i]);
            }
            // Game time comes from the cached SubsystemTime or, failing that, from the project.
            // m_gameTimeKnown records whether either existed, so EndCapture does not compute
            // delays from 0.
            m_gameTime = m_time?.GameTime ?? (project.FindSubsystem<SubsystemTime>(false)?.GameTime ?? 0d);
            m_gameTimeKnown = m_time != null || project.FindSubsystem<SubsystemTime>(false) != null;
            m_captureActive = true;
            // Bumping the epoch lets any slot window open across this call detect the overlap when
            // it closes.
            m_captureWindowEpoch++;
            m_captureWindows++;
            return true;
        }

        public bool EndCapture(out RemoteSoundClipData[] sounds, out string reason)
        {
            sounds = Array.Empty<RemoteSoundClipData>();
            reason = null;
            if (!m_captureActive)
            {
                reason = "capture-not-open";
                return false;
            }
            // The window is marked closed before any check, so every early return below still
            // leaves no window open.
            m_captureActive = false;
            SubsystemAudio audio = m_audio;
            IList queue = m_queue;
            int startCount = m_startCount;
            Vector3 anchor = m_anchor;
            double gameTime = m_gameTime;
            bool timeKnown = m_gameTimeKnown;
            bool hasListeners = m_listeners.Count > 0;
            Project captureProject = m_captureProject;
            m_captureProject = null;
            m_startCount = 0;
            if (audio == null || queue == null)
            {
                reason = "capture-state-missing";
                m_captureFailures++;
                return false;
            }
            // A world change inside the window makes the new entries unattributable, so nothing is
            // returned.
            if (GameManager.Project != captureProject)
            {
                // 捕获窗口内世界切换 → 无法归属新增条目。
                reason = "project-changed-during-capture";
                m_captureQueueLost++;
                return false;
            }
            object raw;
            try
            {
                raw = m_queueField.GetValue(audio);
            }
            catch (Exception exception)
            {
                reason = "queue-read-" + exception.GetType().Name;
                m_captureFailures++;
                return false;
            }
            if (!ReferenceEquals(raw, queue))
            {
                reason = "queue-replaced";
                m_captureQueueLost++;
                return false;
            }
            int afterCount;
            try
            {
                afterCount = queue.Count;
            }
            catch (Exception exception)
            {
                reason = "queue-count-" + exception.GetType().Name;
                m_captureFailures++;
                return false;
            }
            if (afterCount < startCount)
            {
                // 窗口内队列变短 → 无法归属新增条目
                reason = "queue-shrank-" + afterCount + "<" + startCount;
                m_captureQueueLost++;
                return false;
            }
            int added = afterCount - startCount;
            if (added == 0)
            {
                m_captureEmpty++;
                return true; // 正常无声
            }
            int capped = 0;
            // Example: 70 added entries give capped = 6. Only the first 64, indexes startCount to
            // startCount + 63, are read, and the overflow is logged.
            if (added > MaxCapturedPerWindow)
            {
                capped = added - MaxCapturedPerWindow;
                m_captureOverflow += capped;
                added = MaxCapturedPerWindow;
            }
            int invalid = 0;
            int noListener = 0;
            long requestWindowNowMs = NowMs();
            var captured = new List<RemoteSoundClipData>(added);
            for (int i = 0; i < added; i++)
            {
                int index = startCount + i;
                if (!TryReadEntry(queue, index, out RemoteSoundQueueEntry entry))
                {
                    m_captureInvalid++;
                    invalid++;
                    continue;
                }
                string name = entry.Name;
                float volume = entry.Volume;
                float pitch = entry.Pitch;
                float pan = entry.Pan;
                if (!RemoteSoundPolicy.IsValidSoundName(name) || float.IsNaN(volume) || float.IsInfinity(volume) || volume < 0f)
                {
                    m_captureInvalid++;
                    invalid++;
                    continue;
                }
                // 与 CoverPlayedSound 同一匹配条件：远端动作产生的声音不再经全局中继重复发送
                m_covered.Add(name, false, volume, 0.0001f + Math.Abs(volume) * 0.0001f, 1, requestWindowNowMs, CoveredTtlMs);
                // Delay is measured from the game time at window open. Without a known time it is
                // 0 and no delay is sent.
                double delay = timeKnown ? entry.Time - gameTime : 0d;
                if (delay < 0)
                {
                    delay = 0;
                }
                bool hasDelay = delay > AutoDelayEpsilon;
                float d = NearestListenerDistance(anchor);
                // With no listener snapshot the queued volume cannot be undone. The clip goes out
                // at volume 1 and minimum distance 2, and the receiver applies its own distance
                // falloff.
                if (!hasListeners)
                {
                    m_captureNoListener++;
                    noListener++;
                    captured.Add(new RemoteSoundClipData(name, anchor, 1f, pitch, DefaultMinDistance, hasDelay));
                    continue;
                }
                EffectiveEmission(audio, d, volume, out float emitVolume, out float emitMinDistance);
                // delay × 120 与监听距离吻合 → 位置确认，否则记为近似。
                if (hasDelay && timeKnown && delay < 2.99)
                {
                    float delayDistance = (float)(delay * 120);
                    if (Math.Abs(delayDistance - d) <= 0.5f + 0.02f * d)
                    {
                        m_capturePositionConfirmed++;
                    }
                    else
                    {
                        m_capturePositionApprox++;
                    }
                }
                else
                {
                    m_capturePositionApprox++;
                }
                // A panned entry adds one more approximate count, so a single entry can be counted
                // twice.
                if (Math.Abs(pan) > 0.0001f)
                {
                    m_capturePositionApprox++;
                }
                captured.Add(new RemoteSoundClipData(name, anchor, emitVolume, pitch, emitMinDistance, hasDelay));
            }
            if (capped > 0)
            {
                LogProblem("capture-overflow", "一次远程动作的音频队列新增条目超过单窗口上限 " + MaxCapturedPerWindow + " → 丢弃 " + capped + " 条（本端仍会正常播放；客户端收不到这部分）");
            }
            if (invalid > 0)
            {
                LogProblem("capture-invalid", "远程动作窗口内有 " + invalid + " 条音频条目读不出合法 {Name,Volume,Pitch} → 明确丢弃（不猜默认值）");
            }
            if (noListener > 0)
            {
                LogProblem("capture-no-listener", "本端没有音频监听者（无头主机 / 首帧），" + noListener + " 条声音无法反解音量 → 按 volume=1 / minDistance=" + DefaultMinDistance.ToString("F1") + " 中继（客户端按自己的距离衰减）");
            }
            m_captureSounds += captured.Count;
            sounds = captured.ToArray();
            return true;
        }

        /// <summary>由捕获到的（已衰减）音量和监听距离 d 反推发声音量与 minDistance：
        /// d 近似 0 → 原音量钳到 [0,4]；满音量 → volume=1、minDistance=max(d,2)（上限 1024）；
        /// 反解的 minDistance 在 [MinRelayVolume, 256] 内 → volume=1；否则按衰减系数还原音量并钳到 [0,4]。</summary>
        private void EffectiveEmission(SubsystemAudio audio, float d, float capturedVolume, out float volume, out float minDistance)
        {
            if (d < AutoDelayEpsilon)
            {
                volume = MathUtils.Clamp(capturedVolume, 0f, RemoteSoundPolicy.MaxVolume);
                minDistance = DefaultMinDistance;
                return;
            }
            if (capturedVolume >= 0.999f)
            {
                volume = 1f;
                minDistance = MathUtils.Max(d, DefaultMinDistance);
                if (minDistance > 1024f) { minDistance = 1024f; }
                return;
            }
            // Example: a captured volume of 0.5 at d = 10 gives 2 × 0.5 × 10 / 1.5 ≈ 6.67, sent as
            // volume 1 with minimum distance 6.67. A captured volume of 0.9 at d = 300 gives about
            // 284, which is out of range, so it falls through to the attenuation path.
            float derived = 2f * capturedVolume * d / (1f + capturedVolume);
            if (derived >= MinRelayVolume && derived <= MaxDerivedMinDistance)
            {
                volume = 1f;
                minDistance = derived;
                return;
            }
            float attenuation = audio.CalculateVolume(d, DefaultMinDistance, 2f);
            // The captured volume is divided by the engine's attenuation at d to restore it. A
            // near-zero attenuation falls back to 1 rather than dividing.
            volume = attenuation > 0.0001f ? capturedVolume / attenuation : 1f;
            volume = MathUtils.Clamp(volume, 0f, RemoteSoundPolicy.MaxVolume);
            minDistance = DefaultMinDistance;
        }

        /// <summary>
        /// Uses squared distances and takes a single square root at the end. An empty snapshot
        /// yields the root of float.MaxValue, but EndCapture does not reach EffectiveEmission when
        /// no listeners were captured.
        /// </summary>
        private float NearestListenerDistance(Vector3 position)
        {
            float best = float.MaxValue;
            for (int i = 0; i < m_listeners.Count; i++)
            {
                float squared = Vector3.DistanceSquared(m_listeners[i], position);
                if (squared < best)
                {
                    best = squared;
                }
            }
            return MathUtils.Sqrt(best);
        }

        // ---------------------------------------------------------- 声学伴侣

        public bool TryCollectPeers(List<RemoteSoundPeer> target, out string reason)
        {
            // Every client id is added, including those without an avatar position, which go in
            // with positional false. It returns false only when no clients exist.
            reason = null;
            if (target == null)
            {
                reason = "target-null";
                return false;
            }
            target.Clear();
            m_peerCollects++;
            int count = 0;
            foreach (int id in m_spawner.ClientIds)
            {
                bool positional = m_spawner.TryGetAvatarCell(id, out Vector3 position, out _);
                if (!positional)
                {
                    m_peerNoPosition++; // 仍加入（无位置）
                }
                target.Add(new RemoteSoundPeer(id, positional, position));
                count++;
            }
            if (count == 0)
            {
                reason = "no-avatars";
            }
            return count > 0;
        }

        // ------------------------------------------------------- 本地角色定位

        public bool TryGetLocalListenerPosition(out Vector3 position, out string reason)
        {
            position = Vector3.Zero;
            reason = null;
            m_localListeners.Clear();
            if (!TryGetLocalListenerPositions(m_localListeners, out reason))
            {
                return false;
            }
            position = m_localListeners[0];
            return true;
        }

        /// <summary>收集全部本机玩家（不含远端化身）的头部位置；一个都没有时
        /// 退到引擎监听者，再退到本机玩家身体位置，否则返回明确原因。</summary>
        public bool TryGetLocalListenerPositions(List<Vector3> target, out string reason)
        {
            reason = null;
            if (target == null)
            {
                reason = "target-null";
                return false;
            }
            target.Clear();
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "no-project";
                return false;
            }
            if (project.FindSubsystem<SubsystemPlayers>(false) is { } players)
            {
                string firstProblem = null;
                foreach (PlayerData data in players.PlayersData)
                {
                    // Avatars spawned for remote clients also appear in PlayersData, so they are
                    // skipped here.
                    if (data == null || m_spawner.Contains(data))
                    {
                        continue; // 远端化身不是本机监听者
                    }
                    ComponentBody componentBody = data.ComponentPlayer?.ComponentBody;
                    if (componentBody == null)
                    {
                        firstProblem ??= "local-player-body-missing:index=" + data.PlayerIndex;
                        continue;
                    }
                    // Local player heads are placed 1.6 above the body position, as in
                    // AfterAudioUpdate.
                    Vector3 position = componentBody.Position + Vector3.UnitY * 1.6f;
                    if (!IsFinite(position))
                    {
                        firstProblem ??= "local-player-position-invalid:index=" + data.PlayerIndex;
                        continue;
                    }
                    target.Add(position);
                }
                if (target.Count > 0)
                {
                    return true;
                }
                // The first per-player problem is kept as the reason, but the fallbacks below are
                // still tried.
                if (firstProblem != null)
                {
                    reason = firstProblem;
                }
            }
            // First fallback: the engine's first listener, if it is finite.
            if (project.FindSubsystem<SubsystemAudio>(false) is SubsystemAudio audio)
            {
                ReadOnlyList<Vector3> listeners = audio.ListenerPositions;
                if (listeners.Count > 0 && IsFinite(listeners[0]))
                {
                    target.Add(listeners[0]);
                    return true;
                }
            }
            // Last fallback: the spawner's local player body position, without a head offset.
            // reason ??= keeps an earlier per-player problem ahead of the spawner's explanation.
            if (m_spawner.TryGetLocalPlayer(project, out PlayerData localData, out string why))
            {
                ComponentPlayer componentPlayer = localData.ComponentPlayer;
                if (componentPlayer?.ComponentBody != null && IsFinite(componentPlayer.ComponentBody.Position))
                {
                    target.Add(componentPlayer.ComponentBody.Position);
                    return true;
                }
                reason = "local-player-body-missing";
                return false;
            }
            reason ??= why;
            return false;
        }

        /// <summary>消费一条匹配的本地回音登记（窗口 0.4 s）→ 调用方跳过重复重放。</summary>
        public bool TryConsumeLocalEcho(string sound)
        {
            // Only a client replica records local echoes, so on a host this always returns false.
            if (!m_clientReplica || string.IsNullOrEmpty(sound))
            {
                return false;
            }
            bool consumed = m_localEcho.TryConsume(sound, NowMs(), LocalEchoWindowMs);
            if (consumed)
            {
                m_localEchoSkipped++;
            }
            return consumed;
        }

        // ----------------------------------------------------------- 客户端播放

        public int Present(RemoteSoundClipData[] sounds, out string reason)
        {
            reason = null;
            m_presentCalls++;
            if (sounds == null || sounds.Length == 0)
            {
                reason = "no-sounds";
                return 0;
            }
            // Checked fresh through IsClientReplica, so a host never plays its own relayed sounds.
            if (!IsClientReplica)
            {
                m_presentFailures++;
                reason = "not-client-replica";
                return 0;
            }
            Project project = GameManager.Project;
            SubsystemAudio audio = project?.FindSubsystem<SubsystemAudio>(false);
            if (audio == null)
            {
                m_presentNoAudio++;
                reason = "no-subsystem-audio";
                return 0;
            }
            int played = 0;
            int failed = 0;
            string firstProblem = null;
            long presentNowMs = NowMs();
            for (int i = 0; i < sounds.Length; i++)
            {
                RemoteSoundClipData clip = sounds[i];
                if (!RemoteSoundPolicy.IsValidSoundName(clip.Sound)
                    || float.IsNaN(clip.Volume) || float.IsInfinity(clip.Volume)
                    || float.IsNaN(clip.Pitch) || float.IsInfinity(clip.Pitch)
                    || float.IsNaN(clip.MinDistance) || float.IsInfinity(clip.MinDistance))
                {
                    failed++;
                    if (firstProblem == null)
                    {
                        firstProblem = "clip-" + i + "-invalid";
                    }
                    continue;
                }
                // 登记已回放的名字 → 之后进入本地队列时不当作本机声音捕获。
                m_presentedNames.Add(clip.Sound, false, 0f, float.MaxValue, 1, presentNowMs, PresentedNameTtlMs);
                try
                {
                    // A positive explicit delay is passed through unchanged. Otherwise the clip's
                    // AutoDelay flag lets the engine choose the delay.
                    if (clip.Delay > 0.0001f)
                    {
                        audio.PlaySound(clip.Sound, clip.Volume, clip.Pitch, clip.Position, clip.MinDistance, clip.Delay);
                    }
                    else
                    {
                        audio.PlaySound(clip.Sound, clip.Volume, clip.Pitch, clip.Position, clip.MinDistance, clip.AutoDelay);
                    }
                    played++;
                }
                catch (Exception exception)
                {
                    failed++;
                    if (firstProblem == null)
                    {
                        firstProblem = "clip-" + i + "-" + exception.GetType().Name;
                    }
                }
            }
            m_presented += played;
            if (failed > 0)
            {
                m_presentFailures += failed;
                reason = firstProblem + " failed=" + failed;
            }
            return played;
        }

        /// <summary>
        /// Single-line dump of every counter and ledger size, grouped into remote-action capture,
        /// global capture, slot windows, client playback and peers.
        /// </summary>
        public string Describe()
        {
            return "engine capture windows=" + m_captureWindows + " sounds=" + m_captureSounds
                + " empty=" + m_captureEmpty + " failed=" + m_captureFailures + " queueLost=" + m_captureQueueLost
                + " overflow=" + m_captureOverflow + " invalid=" + m_captureInvalid + " noListener=" + m_captureNoListener
                + " positionConfirmed=" + m_capturePositionConfirmed + " positionApprox=" + m_capturePositionApprox
                + " · global frames=" + m_globalFrames + " sounds=" + m_globalSounds
                + " seed=" + m_globalSeedEntries + " resync=" + m_globalResyncs + " faults=" + m_globalFaults
                + " inaudible=" + m_globalInaudible + " inactive=" + m_globalInactive + " noListener=" + m_globalNoListener
                + " uiSkipped=" + m_globalUiSkipped + " clamped=" + m_globalClamped
                + " positionDelay=" + m_globalPositionFromDelay + " positionVolume=" + m_globalPositionFromVolume + " nonPositional=" + m_globalPositionNonPositional + " multiListener=" + m_globalMultiListener
                + " slowReads=" + m_globalSlowReads + " disabledDropped=" + m_globalDisabledDropped
                + " virtualListenerFrames=" + m_virtualListenerFrames + " virtualListenerClients=" + m_virtualListenerClients
                + " virtualListenerEmpty=" + m_virtualListenerEmpty + " virtualListenerFaults=" + m_virtualListenerFailures
                + (string.IsNullOrEmpty(m_fastReaderProblem) ? string.Empty : " fastReaderFailed=" + m_fastReaderProblem)
                + " coveredSuppressed=" + m_globalCoveredSuppressed + " presentedNames=" + m_globalPresentedConsumed
                + " ring=" + m_capture.Count + "/" + m_capture.Capacity + " ringDropped=" + m_capture.DroppedCap
                + " coverAdded=" + m_covered.Added + " coverSuppressed=" + m_covered.Suppressed
                + " coverUnused=" + m_covered.ExpiredUnused + " coverOverflow=" + m_covered.Overflow
                + " · slot slots=" + m_slotPlayers + " windows=" + m_slotWindowsOpened
                + " withSounds=" + m_slotWindowsWithSounds + " sounds=" + m_slotSounds
                + " invalid=" + m_slotRejectedInvalid + " inaudible=" + m_slotRejectedInaudible
                + " inactive=" + m_slotRejectedInactive + " uiSkipped=" + m_slotRejectedUi
                + " noPosition=" + m_slotRejectedNoPosition + " noListener=" + m_slotRejectedNoListener
                + " faults=" + m_slotWindowFaults + " overlaps=" + m_slotWindowOverlaps
                + " globalSuppressed=" + m_slotGlobalSuppressed + " suppressCleared=" + m_slotSuppressCleared
                + " ledger=" + m_slotSuppress.Count + " ledgerOverflow=" + m_slotSuppress.Overflow
                + " · client presentCalls=" + m_presentCalls + " presented=" + m_presented
                + " failed=" + m_presentFailures + " noAudio=" + m_presentNoAudio
                + " localEchoSkipped=" + m_localEchoSkipped + " localEchoRecorded=" + m_localEcho.Recorded
                + " · peers noPosition=" + m_peerNoPosition + " collects=" + m_peerCollects
                + " coverRequests=" + m_coverRequests + " coverFailures=" + m_coverFailures;
        }

        /// <summary>
        /// Real-time milliseconds, the same clock LogProblem throttles by. It keeps advancing when
        /// game time is scaled or paused.
        /// </summary>
        private static long NowMs()
        {
            return (long)(Time.RealTime * 1000d);
        }

        /// <summary>
        /// Rejects NaN and infinity in any component.
        /// </summary>
        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.X) && !float.IsNaN(value.Y) && !float.IsNaN(value.Z)
                && !float.IsInfinity(value.X) && !float.IsInfinity(value.Y) && !float.IsInfinity(value.Z);
        }

        /// <summary>本机角色声音窗口的开窗快照。</summary>
        private struct LocalSlotWindow
        {
            public int Slot;
            public int PlayerIndex;
            public ComponentPlayer Player;
            public IList Queue;
            /// <summary>
            /// Queue length at open. Entries from this index up to the length at close belong to
            /// the window.
            /// </summary>
            public int StartIndex;
            public double GameTime;
            /// <summary>
            /// True when a remote-action window or another slot window was already open at open
            /// time.
            /// </summary>
            public bool Overlap;
            /// <summary>
            /// Value of m_captureWindowEpoch at open. A different value at close means a
            /// remote-action window ran inside this one.
            /// </summary>
            public long Epoch;
        }

        /// <summary>强类型直读委托（见 BuildFastReader）。</summary>
        private delegate void SoundEntryReader(object list, int index, out double time, out string name, out float volume, out float pitch, out float pan);
    }
}
