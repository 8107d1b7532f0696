/*
 * Holds the small building blocks of voice chat: microphone meter statistics, the per-player mute
 * table and its dialog rules, the peer roster, 320-sample packet assembly, quality profiles with
 * their wire sizes, and edge gates for clicks and toggle keys. Most types keep their own state in
 * memory and neither lock nor raise events, so owners must call them in a consistent order.
 * VoiceMuteTableRules.BuildRows reads VoicePeerRoster snapshots and a mute lookup to make dialog
 * rows. VoiceOptions takes its default quality from VoiceProfiles, and VoiceProfiles derives each
 * quality's packet and bandwidth sizes from the 320-sample packet length that VoicePacketizer also
 * uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanriZo.Voice
{
    /// <summary>
    /// Two kinds of state live here. The min, max and sum fields cover one window of Add calls and
    /// are cleared by ResetWindow. The frame baselines and the FramesNotPushed and
    /// PushedWithoutCapture totals carry across windows and change only in Reconcile.
    /// </summary>
    public sealed class VoiceMicMeterWindow
    {
        private long m_count;
        /// <summary>
        /// The extremes start at the opposite limits so the first Add sets both min and max; the
        /// getters return 0 until then.
        /// </summary>
        private int m_meanMin = int.MaxValue;
        private int m_meanMax = int.MinValue;
        private long m_meanSum;
        private float m_levelMin = float.MaxValue;
        private float m_levelMax = float.MinValue;
        private double m_levelSum;
        private int m_barsMin = int.MaxValue;
        private int m_barsMax = int.MinValue;
        private long m_lastCaptureFrames;
        private long m_lastMeterFrames;
        private long m_lastRejectedFrames;
        private long m_skippedFrames;

        public long Count { get { return m_count; } }
        public bool HasSamples { get { return m_count > 0; } }

        public int MeanMin { get { return m_count <= 0 ? 0 : m_meanMin; } }
        public int MeanMax { get { return m_count <= 0 ? 0 : m_meanMax; } }
        /// <summary>
        /// Rounds to the nearest integer, with halves going up for non-negative sums: a sum of 7
        /// over 2 samples gives (7 + 1) / 2 = 4.
        /// </summary>
        public int MeanAvg { get { return m_count <= 0 ? 0 : (int)((m_meanSum + (m_count / 2)) / m_count); } }
        public float LevelMin { get { return m_count <= 0 ? 0f : m_levelMin; } }
        public float LevelMax { get { return m_count <= 0 ? 0f : m_levelMax; } }
        public float LevelAvg { get { return m_count <= 0 ? 0f : (float)(m_levelSum / m_count); } }
        public int BarsMin { get { return m_count <= 0 ? 0 : m_barsMin; } }
        public int BarsMax { get { return m_count <= 0 ? 0 : m_barsMax; } }
        public long FramesNotPushed { get; private set; }
        public long PushedWithoutCapture { get; private set; }
        public long LastCaptureDelta { get; private set; }
        public long LastMeterDelta { get; private set; }
        public long LastRejectedDelta { get; private set; }
        public long LastSkippedDelta { get; private set; }

        public void Add(int meanAbs, float level, int bars)
        {
            m_count++;
            if (meanAbs < m_meanMin) m_meanMin = meanAbs;
            if (meanAbs > m_meanMax) m_meanMax = meanAbs;
            m_meanSum += meanAbs;
            if (level < m_levelMin) m_levelMin = level;
            if (level > m_levelMax) m_levelMax = level;
            m_levelSum += level;
            if (bars < m_barsMin) m_barsMin = bars;
            if (bars > m_barsMax) m_barsMax = bars;
        }

        public void NoteSkipped()
        {
            m_skippedFrames++;
        }

        /// <summary>
        /// Takes cumulative counters and works on the change since the previous call. Net frames
        /// not pushed equals captured minus rejected minus skipped minus metered. For example, a
        /// capture delta of 50, rejected 2, skipped 3 and metered 40 gives 5, which is added to
        /// FramesNotPushed; a negative net goes to PushedWithoutCapture instead.
        /// </summary>
        public long Reconcile(long captureFrames, long meterFrames, long rejectedFrames)
        {
            long captureDelta = captureFrames - m_lastCaptureFrames;
            long meterDelta = meterFrames - m_lastMeterFrames;
            long rejectedDelta = rejectedFrames - m_lastRejectedFrames;
            // Skipped frames are counted locally rather than passed in, so the whole count is this
            // period's delta, and it is zeroed below.
            long skippedDelta = m_skippedFrames;
            long netNotPushed = captureDelta - rejectedDelta - skippedDelta - meterDelta;
            if (netNotPushed > 0) FramesNotPushed += netNotPushed;
            else if (netNotPushed < 0) PushedWithoutCapture += -netNotPushed;
            LastCaptureDelta = captureDelta;
            LastMeterDelta = meterDelta;
            LastRejectedDelta = rejectedDelta;
            LastSkippedDelta = skippedDelta;
            m_skippedFrames = 0;
            m_lastCaptureFrames = captureFrames;
            m_lastMeterFrames = meterFrames;
            m_lastRejectedFrames = rejectedFrames;
            return netNotPushed;
        }

        /// <summary>
        /// Clears only the per-window statistics; the Reconcile baselines, the skipped count and
        /// the accumulated totals are kept.
        /// </summary>
        public void ResetWindow()
        {
            m_count = 0;
            m_meanMin = int.MaxValue; m_meanMax = int.MinValue; m_meanSum = 0;
            m_levelMin = float.MaxValue; m_levelMax = float.MinValue; m_levelSum = 0;
            m_barsMin = int.MaxValue; m_barsMax = int.MinValue;
        }

        public string DescribeWindow()
        {
            // With no samples the min and max fields still hold their starting limits, so they are
            // not printed.
            if (m_count == 0) return "micWin(n=0)";
            return "micWin(n=" + m_count
                + " mean(min/avg/max)=" + MeanMin + "/" + MeanAvg + "/" + MeanMax
                + " level(min/avg/max)=" + m_levelMin.ToString("0.00", CultureInfo.InvariantCulture)
                + "/" + LevelAvg.ToString("0.00", CultureInfo.InvariantCulture)
                + "/" + m_levelMax.ToString("0.00", CultureInfo.InvariantCulture)
                + " bars(min/max)=" + m_barsMin + "/" + m_barsMax + ")";
        }
    }

    public struct VoiceMuteRow
    {
        public int ClientId;
        public string Name;
        public bool Muted;

        public VoiceMuteRow(int clientId, string name, bool muted)
        {
            ClientId = clientId;
            Name = name;
            Muted = muted;
        }
    }

    /// <summary>
    /// Fixed texts and row colours for the voice mute dialog. Each pair of helpers picks the muted
    /// or unmuted variant.
    /// </summary>
    public static class VoiceMuteTableRules
    {
        public const string DialogTitle = "VOICE";
        public const string MuteText = "MUTE";
        public const string UnmuteText = "UNMUTE";
        public const string MuteAllText = "MUTE ALL";
        public const string UnmuteAllText = "UNMUTE ALL";
        public const string CloseText = "CLOSE";
        public const string MutedSuffix = " *";

        public const uint RowCenterRgb = 0x3C5A6EU;
        public const uint RowMutedCenterRgb = 0x823C3CU;
        public const uint MuteAllCenterRgb = 0x3C5A6EU;
        public const uint MuteAllMutedCenterRgb = 0x823C3CU;

        public static string ActionText(bool muted)
        {
            return muted ? UnmuteText : MuteText;
        }

        public static string MuteAllActionText(bool mutedAll)
        {
            return mutedAll ? UnmuteAllText : MuteAllText;
        }

        public static uint RowCenter(bool muted)
        {
            return muted ? RowMutedCenterRgb : RowCenterRgb;
        }

        public static uint MuteAllCenter(bool mutedAll)
        {
            return mutedAll ? MuteAllMutedCenterRgb : MuteAllCenterRgb;
        }

        /// <summary>
        /// A blank name falls back to "Player &lt;id&gt;", so client 7 with no name shows "Player
        /// 7", or "Player 7 *" when muted.
        /// </summary>
        public static string RowLabel(string name, int clientId, bool muted)
        {
            string display = string.IsNullOrWhiteSpace(name)
                ? "Player " + clientId
                : name.Trim();
            return muted ? display + MutedSuffix : display;
        }

        /// <summary>
        /// Leaves out the local player. When hosting it also leaves out client 0, the host entry.
        /// Rows keep the order of peers, and isMuted is called once for each row that is kept. A
        /// null peers list gives an empty array, but a null isMuted always throws.
        /// </summary>
        public static VoiceMuteRow[] BuildRows(
            IReadOnlyList<VoicePeerState> peers,
            int localClientId,
            bool hosting,
            Func<int, bool> isMuted)
        {
            if (isMuted == null) throw new ArgumentNullException("isMuted");
            if (peers == null) return Array.Empty<VoiceMuteRow>();
            List<VoiceMuteRow> rows = new List<VoiceMuteRow>(peers.Count);
            for (int i = 0; i < peers.Count; i++)
            {
                VoicePeerState peer = peers[i];
                if (peer.ClientId == localClientId) continue;
                if (hosting && peer.ClientId == 0) continue;
                bool muted = isMuted(peer.ClientId);
                rows.Add(new VoiceMuteRow(peer.ClientId, RowLabel(peer.Name, peer.ClientId, muted), muted));
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Joins each row as id:name:flag; with, for example "3:Ann *:1;". Since the name already
        /// carries the muted suffix, equal row lists give equal strings and any change to id, label
        /// or mute state changes the result.
        /// </summary>
        public static string Signature(IReadOnlyList<VoiceMuteRow> rows)
        {
            if (rows == null || rows.Count == 0) return string.Empty;
            System.Text.StringBuilder builder = new System.Text.StringBuilder(rows.Count * 24);
            for (int i = 0; i < rows.Count; i++)
            {
                builder.Append(rows[i].ClientId).Append(':').Append(rows[i].Name).Append(':').Append(rows[i].Muted ? '1' : '0').Append(';');
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Reports a click once per press: the first clicked report for a key returns true, later
    /// clicked reports return false, and a report that the key is not clicked re-arms it.
    /// </summary>
    public sealed class VoiceClickEdgeGate
    {
        private readonly HashSet<object> m_consumed = new HashSet<object>();

        public int ConsumedCount { get { return m_consumed.Count; } }

        public bool TryConsume(object key, bool isClicked)
        {
            if (key == null) throw new ArgumentNullException("key");
            if (!isClicked)
            {
                m_consumed.Remove(key);
                return false;
            }
            if (m_consumed.Contains(key)) return false;
            m_consumed.Add(key);
            return true;
        }

        /// <summary>
        /// Drops consumed keys the predicate rejects. They are collected first because a HashSet
        /// cannot be changed while it is being enumerated.
        /// </summary>
        public void Prune(Func<object, bool> keep)
        {
            if (keep == null) throw new ArgumentNullException("keep");
            List<object> remove = new List<object>();
            foreach (object key in m_consumed)
            {
                if (!keep(key)) remove.Add(key);
            }
            for (int i = 0; i < remove.Count; i++) m_consumed.Remove(remove[i]);
        }

        public void Clear()
        {
            m_consumed.Clear();
        }
    }

    /// <summary>
    /// Plain counters for the mute button and dialog, written out as one line by Describe.
    /// </summary>
    public sealed class VoiceMuteTableCounters
    {
        public long ButtonCreates;
        public long ButtonCreateFailures;
        public long ButtonRemovals;
        public long MoreContentsMisses;
        public long TickFailures;
        public long TableOpens;
        public long TableFailures;
        public long AlreadyOpen;
        public long DialogBuildFailures;
        public long RowsRebuilt;
        public long RowClicks;
        public long MuteAllClicks;
        public long CloseClicks;
        public long UpdateFailures;

        public string Describe()
        {
            return "voButtons=" + ButtonCreates
                + " voButtonCreateFailures=" + ButtonCreateFailures
                + " voButtonRemovals=" + ButtonRemovals
                + " voMoreContentsMissing=" + MoreContentsMisses
                + " voTickFailures=" + TickFailures
                + " voTableOpens=" + TableOpens
                + " voTableFailures=" + TableFailures
                + " voTableAlreadyOpen=" + AlreadyOpen
                + " voDialogBuildFailures=" + DialogBuildFailures
                + " voRowsRebuilt=" + RowsRebuilt
                + " voRowClicks=" + RowClicks
                + " voMuteAllClicks=" + MuteAllClicks
                + " voCloseClicks=" + CloseClicks
                + " voTableUpdateFailures=" + UpdateFailures;
        }
    }

    public sealed class VoiceOptions
    {
        public bool Enabled = true;
        public bool PushToTalk;
        public float PlaybackVolume = 1f;
        public bool RelayEnabled = true;
        public VoiceQuality Quality = VoiceProfiles.Default;
        public int VadHangoverMs = VoiceFormat.VadHangoverDefaultMs;

        public int VadHangoverFrames
        {
            get { return VoiceFormat.HangoverMsToFrames(VadHangoverMs); }
        }

        /// <summary>
        /// Every field is a value type or an enum, so the copy shares no state with the original.
        /// </summary>
        public VoiceOptions Clone()
        {
            return new VoiceOptions
            {
                Enabled = Enabled,
                PushToTalk = PushToTalk,
                PlaybackVolume = PlaybackVolume,
                RelayEnabled = RelayEnabled,
                Quality = Quality,
                VadHangoverMs = VadHangoverMs
            };
        }

        public string Describe()
        {
            return "enabled=" + Enabled + " ptt=" + PushToTalk
                + " volume=" + PlaybackVolume.ToString("0.##", CultureInfo.InvariantCulture)
                + " relay=" + RelayEnabled + " quality=" + VoiceProfiles.Name(Quality)
                + " vadHangover=" + (VadHangoverFrames * 20) + "ms";
        }
    }

    /// <summary>
    /// Collects PCM samples into one fixed 320-sample packet. Buffer exposes the internal array, so
    /// the caller must finish using it before calling Reset and pushing again.
    /// </summary>
    public sealed class VoicePacketizer
    {
        private readonly short[] m_buffer = new short[320];
        private int m_fill;

        public int Fill { get { return m_fill; } }
        public bool IsEmpty { get { return m_fill == 0; } }
        public bool IsFull { get { return m_fill >= 320; } }
        public short[] Buffer { get { return m_buffer; } }

        public void Reset()
        {
            m_fill = 0;
        }

        /// <summary>
        /// Throws instead of splitting input that would overfill the packet, so callers must not
        /// push more than 320 minus Fill samples. Returns true once the packet is full.
        /// </summary>
        public bool Push(short[] pcm, int offset, int count)
        {
            if (pcm == null) throw new ArgumentNullException("pcm");
            if (count <= 0 || offset < 0 || offset + count > pcm.Length) throw new ArgumentOutOfRangeException("count");
            if (m_fill + count > 320)
                throw new InvalidOperationException("VoicePacketizer 溢出：fill=" + m_fill + " count=" + count);
            Array.Copy(pcm, offset, m_buffer, m_fill, count);
            m_fill += count;
            return m_fill >= 320;
        }

        /// <summary>
        /// Pads a partial packet with zeros up to 320 and marks it full. It returns the number of
        /// real samples, for example 200 when Fill was 200, or 0 with no change when empty.
        /// </summary>
        public int FlushPadded()
        {
            int real = m_fill;
            if (real <= 0) return 0;
            for (int i = real; i < 320; i++) m_buffer[i] = 0;
            m_fill = 320;
            return real;
        }
    }

    public struct VoicePeerState
    {
        public int ClientId;
        public string Name;
        public bool Supported;
        public bool MicEnabled;
        public int Format;

        /// <summary>
        /// Client id 0 always stands for the host, both here and in the roster and mute rules.
        /// </summary>
        public bool IsHost { get { return ClientId == 0; } }
    }

    /// <summary>
    /// Peer states keyed by client id, with the host stored under id 0. Each update writes a fresh
    /// struct back into the dictionary, because changing a copy of a struct does not change the
    /// stored one.
    /// </summary>
    public sealed class VoicePeerRoster
    {
        private readonly Dictionary<int, VoicePeerState> m_byId = new Dictionary<int, VoicePeerState>();

        public int Count { get { return m_byId.Count; } }
        public bool Contains(int clientId) { return m_byId.ContainsKey(clientId); }
        public bool TryGet(int clientId, out VoicePeerState peer) { return m_byId.TryGetValue(clientId, out peer); }
        public void Clear() { m_byId.Clear(); }

        /// <summary>
        /// Renames the host, or creates its entry, while keeping an existing entry's mic state and
        /// format. Supported is always true for the host.
        /// </summary>
        public void SetHost(string name)
        {
            VoicePeerState previous;
            bool micEnabled = m_byId.TryGetValue(0, out previous) && previous.MicEnabled;
            VoicePeerState previousHost;
            m_byId[0] = new VoicePeerState
            {
                ClientId = 0,
                Name = string.IsNullOrWhiteSpace(name) ? "Host" : name,
                Supported = true,
                MicEnabled = micEnabled,
                Format = m_byId.TryGetValue(0, out previousHost)
                    ? previousHost.Format : 0
            };
        }

        /// <summary>
        /// This overload keeps the format of an existing entry, and uses 0 for a new one.
        /// </summary>
        public void Upsert(int clientId, string name, bool supported, bool micEnabled)
        {
            int format = 0;
            VoicePeerState previous;
            if (m_byId.TryGetValue(clientId, out previous)) format = previous.Format;
            Upsert(clientId, name, supported, micEnabled, format);
        }

        /// <summary>
        /// Replaces the whole entry. Negative ids throw, and a blank name becomes "Player
        /// &lt;id&gt;".
        /// </summary>
        public void Upsert(int clientId, string name, bool supported, bool micEnabled, int format)
        {
            if (clientId < 0) throw new ArgumentOutOfRangeException("clientId");
            m_byId[clientId] = new VoicePeerState
            {
                ClientId = clientId,
                Name = string.IsNullOrWhiteSpace(name) ? "Player " + clientId : name,
                Supported = supported,
                MicEnabled = micEnabled,
                Format = format
            };
        }

        /// <summary>
        /// The state setters do nothing and return false for unknown ids, so they never add a peer.
        /// </summary>
        public bool SetState(int clientId, bool supported, bool micEnabled)
        {
            VoicePeerState peer;
            if (!m_byId.TryGetValue(clientId, out peer)) return false;
            peer.Supported = supported;
            peer.MicEnabled = micEnabled;
            m_byId[clientId] = peer;
            return true;
        }

        public bool SetFormat(int clientId, int format)
        {
            VoicePeerState peer;
            if (!m_byId.TryGetValue(clientId, out peer)) return false;
            peer.Format = format;
            m_byId[clientId] = peer;
            return true;
        }

        public bool SetHostFormat(int format)
        {
            return SetFormat(0, format);
        }

        public bool SetHostMic(bool micEnabled)
        {
            VoicePeerState host;
            if (!m_byId.TryGetValue(0, out host)) return false;
            host.MicEnabled = micEnabled;
            host.Supported = true;
            m_byId[0] = host;
            return true;
        }

        public bool Remove(int clientId)
        {
            return m_byId.Remove(clientId);
        }

        /// <summary>
        /// Sorted by client id, so the host comes first and BuildRows gets a stable row order.
        /// </summary>
        public VoicePeerState[] Snapshot()
        {
            List<VoicePeerState> values = new List<VoicePeerState>(m_byId.Values);
            values.Sort(delegate(VoicePeerState left, VoicePeerState right)
            {
                return left.ClientId.CompareTo(right.ClientId);
            });
            return values.ToArray();
        }

        public int[] ClientIds()
        {
            int[] ids = new int[m_byId.Count];
            m_byId.Keys.CopyTo(ids, 0);
            Array.Sort(ids);
            return ids;
        }

        public string Describe()
        {
            VoicePeerState[] peers = Snapshot();
            string[] parts = new string[peers.Length];
            for (int i = 0; i < peers.Length; i++)
            {
                VoicePeerState peer = peers[i];
                parts[i] = peer.ClientId + ":" + peer.Name + (peer.Supported ? "" : "(off)") + (peer.MicEnabled ? "" : "(mute)");
            }
            return "peers=" + peers.Length + " [" + string.Join(",", parts) + "]";
        }
    }

    /// <summary>
    /// Maps each listener to the set of speakers that listener has muted. A listener is kept only
    /// while its set is non-empty, so ListenerCount counts listeners with at least one mute and
    /// Count counts the muted pairs.
    /// </summary>
    public sealed class VoiceMuteTable
    {
        private readonly Dictionary<int, HashSet<int>> m_byListener = new Dictionary<int, HashSet<int>>();

        public int Count
        {
            get
            {
                int count = 0;
                foreach (HashSet<int> speakers in m_byListener.Values) count += speakers.Count;
                return count;
            }
        }

        public int ListenerCount { get { return m_byListener.Count; } }

        public bool IsMuted(int listenerClientId, int speakerClientId)
        {
            HashSet<int> speakers;
            return m_byListener.TryGetValue(listenerClientId, out speakers) && speakers.Contains(speakerClientId);
        }

        /// <summary>
        /// Listener ids must be above 0, so the host id 0 cannot be a listener here, although it
        /// can be a muted speaker. Speaker ids must not be negative, and a client cannot mute
        /// itself. Unmuting always succeeds, even when nothing was muted.
        /// </summary>
        public bool Set(int listenerClientId, int speakerClientId, bool muted, out string reason)
        {
            reason = null;
            if (listenerClientId <= 0)
            {
                reason = "voice-mute-listener-" + listenerClientId;
                return false;
            }
            if (speakerClientId < 0)
            {
                reason = "voice-mute-target-" + speakerClientId;
                return false;
            }
            if (listenerClientId == speakerClientId)
            {
                reason = "voice-mute-self";
                return false;
            }
            if (!muted)
            {
                HashSet<int> current;
                if (m_byListener.TryGetValue(listenerClientId, out current))
                {
                    current.Remove(speakerClientId);
                    // Removing the empty set keeps ListenerCount accurate.
                    if (current.Count == 0) m_byListener.Remove(listenerClientId);
                }
                return true;
            }
            HashSet<int> speakers;
            if (!m_byListener.TryGetValue(listenerClientId, out speakers))
            {
                speakers = new HashSet<int>();
                m_byListener[listenerClientId] = speakers;
            }
            speakers.Add(speakerClientId);
            return true;
        }

        public void RemoveListener(int clientId)
        {
            m_byListener.Remove(clientId);
        }

        /// <summary>
        /// Removes the speaker from every listener, then drops listeners left with no mutes, in a
        /// second pass because the dictionary cannot change during the first.
        /// </summary>
        public void RemoveSpeaker(int clientId)
        {
            if (clientId < 0) return;
            foreach (HashSet<int> speakers in m_byListener.Values)
                speakers.Remove(clientId);
            List<int> empty = new List<int>();
            foreach (KeyValuePair<int, HashSet<int>> pair in m_byListener)
            {
                if (pair.Value.Count == 0) empty.Add(pair.Key);
            }
            for (int i = 0; i < empty.Count; i++) m_byListener.Remove(empty[i]);
        }

        public void Clear()
        {
            m_byListener.Clear();
        }
    }

    public static class VoiceProfiles
    {
        public const VoiceQuality Default = VoiceQuality.Standard;

        public static string Name(VoiceQuality quality)
        {
            // Any value outside the four named qualities, Unspecified included, is named
            // "unspecified".
            return quality == VoiceQuality.High ? "high"
                : quality == VoiceQuality.Standard ? "standard"
                : quality == VoiceQuality.Low ? "low"
                : quality == VoiceQuality.Ultra ? "ultra"
                : "unspecified";
        }

        /// <summary>
        /// Accepts the four names in any letter case, with surrounding whitespace ignored. On
        /// failure quality is left as Unspecified.
        /// </summary>
        public static bool TryParse(string text, out VoiceQuality quality)
        {
            quality = VoiceQuality.Unspecified;
            if (string.IsNullOrEmpty(text)) return false;
            string value = text.Trim();
            if (string.Equals(value, "high", StringComparison.OrdinalIgnoreCase))
            {
                quality = VoiceQuality.High;
                return true;
            }
            if (string.Equals(value, "standard", StringComparison.OrdinalIgnoreCase))
            {
                quality = VoiceQuality.Standard;
                return true;
            }
            if (string.Equals(value, "low", StringComparison.OrdinalIgnoreCase))
            {
                quality = VoiceQuality.Low;
                return true;
            }
            if (string.Equals(value, "ultra", StringComparison.OrdinalIgnoreCase))
            {
                quality = VoiceQuality.Ultra;
                return true;
            }
            return false;
        }

        public static bool IsDefined(VoiceQuality quality)
        {
            return quality == VoiceQuality.High || quality == VoiceQuality.Standard || quality == VoiceQuality.Low || quality == VoiceQuality.Ultra;
        }

        public static uint WireId(VoiceQuality quality)
        {
            return (uint)quality;
        }

        /// <summary>
        /// Accepts only wire ids 1 to 4. The IsDefined check also rejects any id in that range that
        /// is not one of the four named qualities.
        /// </summary>
        public static bool TryFromWireId(uint wireId, out VoiceQuality quality)
        {
            quality = VoiceQuality.Unspecified;
            if (wireId < 1U || wireId > 4U) return false;
            quality = (VoiceQuality)wireId;
            return IsDefined(quality);
        }

        public static readonly VoiceQuality[] All = new VoiceQuality[]
        {
            VoiceQuality.High, VoiceQuality.Standard, VoiceQuality.Low, VoiceQuality.Ultra
        };

        public static int BitsPerSample(VoiceQuality quality)
        {
            return quality == VoiceQuality.High ? 4
                : quality == VoiceQuality.Standard ? 3
                : quality == VoiceQuality.Low ? 2
                : quality == VoiceQuality.Ultra ? 1
                : 0;
        }

        /// <summary>
        /// A 3-byte header plus 320 samples at the profile's bits per sample: Standard at 3 bits
        /// gives 3 + 120 = 123 bytes, and Ultra at 1 bit gives 3 + 40 = 43.
        /// </summary>
        public static int PayloadBytes(VoiceQuality quality)
        {
            int bits = BitsPerSample(quality);
            return bits == 0 ? 0 : 3 + ((320 * bits) / 8);
        }

        public static int WireBytes(VoiceQuality quality)
        {
            int payload = PayloadBytes(quality);
            // Adds 16 bytes per packet, which Describe labels as TCP framing: Standard comes to
            // 139 bytes.
            return payload == 0 ? 0 : payload + 16;
        }

        public static int WireBytesPerSecond(VoiceQuality quality)
        {
            int wire = WireBytes(quality);
            // Assumes 25 packets per second: Standard gives 139 × 25 = 3475 bytes, shown by
            // Describe as 3.4 KiB/s.
            return wire == 0 ? 0 : wire * 25;
        }

        public static string Describe(VoiceQuality quality)
        {
            int bits = BitsPerSample(quality);
            if (bits == 0) return "unspecified";
            int payload = PayloadBytes(quality);
            int wireBytes = WireBytesPerSecond(quality);
            string codecFamily = quality == VoiceQuality.Ultra ? "1-bit CVSD" : bits + "-bit IMA ADPCM";
            return Name(quality) + " (" + codecFamily + ", " + payload + " B/packet, "
                + (wireBytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KiB/s with TCP framing)";
        }
    }

    /// <summary>
    /// Fires on the press edge of a key. A press that arrives while suppressed is still recorded as
    /// down, so lifting the suppression while the key is held does not fire; the key must be
    /// released and pressed again.
    /// </summary>
    public sealed class VoiceToggleGate
    {
        private bool m_down;

        public bool IsDown { get { return m_down; } }

        public bool Update(bool down, bool suppressed)
        {
            bool rise = down && !m_down;
            m_down = down;
            return rise && !suppressed;
        }

        public void Reset()
        {
            m_down = false;
        }
    }
}
