/*
 * Routes voice traffic and control messages for the voice module, and turns local user actions
 * into mic, permission and mute state. Incoming packets go through OnVoicePacket: the host
 * validates them against its roster, plays them and relays them to the other listeners, while a
 * client checks them and plays them. Playback goes through one jitter-buffered SpeakerStream per
 * speaker, which PumpPlayback drains on each tick. The control half carries VoiceState,
 * VoiceRoster, mute request/result and VoiceControl between client and host, with the host's
 * roster and mute table as the deciding copy. Every path reports into the shared counters, and
 * LogProblem throttles warnings per key.
 */
using Google.Protobuf;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Voice;

namespace LanriZo.Modules;

public sealed partial class VoiceChatModule
{
    /// <summary>
    /// Client-side send of an encoded mic packet: TrySend without a target goes to the host, and
    /// the wire size is counted only when the send succeeds.
    /// </summary>
    private void SendClientPacket(byte[] payload, int wire)
    {
        if (m_transport!.TrySend(LanriZo.Protocol.MessageType.VoicePacket, payload))
        {
            m_counters.NoteSent(wire);
        }
        else
        {
            m_counters.NoteSendFailure();
        }
    }

    /// <summary>Host's own microphone, fan-out to supported listeners.</summary>
    private void SendHostOwnPacket(byte[] payload, int wire)
    {
        // Reached only when hosting; the caller still counted the packet against the per-second
        // cap and encoded it, so only the fan-out is skipped.
        if (!m_options.RelayEnabled)
        {
            // Host's mic still works; only listener fan-out is off.
            return;
        }

        // Works on a snapshot of the roster, so the roster can change without touching this loop;
        // row 0 is the host itself and is skipped by the id check.
        var peers = m_roster.Snapshot();
        for (var i = 0; i < peers.Length; i++)
        {
            var peer = peers[i];
            if (peer.ClientId <= 0 || !peer.Supported)
            {
                continue;
            }

            // The mute table is keyed by (listener, speaker), and speaker 0 is the host, so this
            // honors a listener who asked not to hear the host.
            if (m_muteTable.IsMuted(peer.ClientId, 0))
            {
                m_counters.NoteRelayMuted();
                continue;
            }

            if (m_transport!.TrySendTo(peer.ClientId, LanriZo.Protocol.MessageType.VoicePacket, payload))
            {
                m_counters.NoteRelayed(wire);
            }
            else
            {
                m_counters.NoteSendFailure();
            }
        }
    }

    private void OnVoicePacket(LanriZo.Net.MessageContext context, LanriZo.Protocol.Voice.VoicePacket message)
    {
        // Every arriving packet is counted as received before any check, so the received bytes
        // include packets that are later dropped.
        m_counters.NoteReceived(VoicePacketPolicy.WireBytes(context.PayloadBytes));
        if (m_hosting)
        {
            HandleHostPacket(context, message);
        }
        else
        {
            HandleClientPacket(context, message);
        }
    }

    private void HandleHostPacket(LanriZo.Net.MessageContext context, LanriZo.Protocol.Voice.VoicePacket message)
    {
        // Voice completely off → drop all (no relay, no local playback).
        if (!m_options.Enabled)
        {
            // Host drops also cover relay: when voice is disabled in options nothing is played or
            // forwarded.
            m_counters.NoteRelayDisabled();
            return;
        }

        // Always use transport-verified id — ignore SourceClientId in payload.
        var speaker = context.ClientId;
        // The transport id is the only speaker identity on the host; ids of zero or below are not
        // clients (0 is the host's own row), so such a packet is counted as a direction error.
        if (speaker <= 0)
        {
            m_counters.NoteDirectionError();
            return;
        }

        // Format failures and other malformations go to separate counters, and both drop the whole
        // packet before any roster or sequence state is touched.
        if (!VoicePacketPolicy.TryValidate(message, fromClient: true, out var reason))
        {
            if (VoicePacketPolicy.IsFormatFailure(reason))
            {
                m_counters.NoteFormatRejected();
            }
            else
            {
                m_counters.NoteMalformed();
            }

            LogProblem("malformed", $"主机收到畸形语音包（clientId={speaker}）：{reason} → 整包丢弃");
            return;
        }

        // A speaker must have a roster row, which OnClientJoined creates, and CanAcceptSpeaker
        // must allow that row, which OnVoiceState sets once the client announces; until then its
        // packets are dropped.
        if (!m_roster.TryGet(speaker, out var announced))
        {
            m_counters.NoteRelayDisabled();
            LogProblem($"unknown-speaker-{speaker}", $"主机收到未在名册里的语音包（clientId={speaker}）→ 丢弃（先完成协商）");
            return;
        }

        if (!VoiceRelayPolicy.CanAcceptSpeaker(announced))
        {
            m_counters.NoteRelayDisabled();
            LogProblem($"speaker-disabled-{speaker}", $"主机丢弃 clientId={speaker} 的语音包：该端未声明支持或麦克风已关闭");
            return;
        }

        // The packet's wire format id must map to a known profile; there is no fallback profile,
        // so an unknown id is dropped instead of being decoded with a guess.
        if (!VoiceProfiles.TryFromWireId(message.Format, out var quality))
        {
            m_counters.NoteFormatRejected();
            LogProblem($"format-unknown-{speaker}", $"主机丢弃 clientId={speaker} 的语音包：未知档位 id={message.Format}（不猜默认档位）");
            return;
        }

        // A roster format of 0 means the client has not yet announced a profile in VoiceState, so
        // its packets cannot be checked against a declaration.
        if (announced.Format == 0)
        {
            m_counters.NoteFormatRejected();
            LogProblem($"format-unannounced-{speaker}", $"主机丢弃 clientId={speaker} 的语音包：该端还没在 VoiceState 里声明档位");
            return;
        }

        // The packet's format must match exactly the one the speaker announced; a client that
        // changes quality has to send a new VoiceState first.
        if (announced.Format != (int)message.Format)
        {
            m_counters.NoteFormatRejected();
            LogProblem($"format-mismatch-{speaker}", $"主机丢弃 clientId={speaker} 的语音包：声明档位={announced.Format} 包内档位={message.Format}（档位不一致）");
            return;
        }

        // A speaker with no entry reads as 0 here, and IsNewer decides whether the packet's
        // sequence is ahead of the last accepted one.
        m_lastSequence.TryGetValue(speaker, out var speakerLastSequence);
        if (!VoicePacketPolicy.IsNewer(message.Sequence, speakerLastSequence))
        {
            m_counters.NoteLateDropped();
            return;
        }

        // The sequence is stored before decoding, so a packet that then fails to decode still
        // moves the speaker's sequence forward and a resent copy would be dropped as late.
        m_lastSequence[speaker] = message.Sequence;

        // pcm points at the shared decode scratch buffer, so it has to be consumed (queued) before
        // the next decode.
        if (!TryDecode(message, quality, out var pcm, out reason))
        {
            m_counters.NoteDecodeFail();
            LogProblem("decode", $"主机语音解码失败（clientId={speaker}）：{reason}");
            return;
        }

        // Local playback comes before relay; if playback is off or the host has muted this
        // speaker, EnqueueForPlayback returns but relaying still goes on below.
        EnqueueForPlayback(speaker, message, pcm);
        if (!m_options.RelayEnabled)
        {
            return;
        }

        // Relay to every other supported listener, honoring listener mutes. The
        // relayed packet carries the transport-verified speaker id.
        var relay = new LanriZo.Protocol.Voice.VoicePacket
        {
            SourceClientId = speaker,
            Sequence = message.Sequence,
            Flags = message.Flags,
            Format = message.Format,
            Data = message.Data,
        };
        // The relay payload is serialized once and the same bytes go to every listener; the wire
        // size is worked out once for the counters.
        var payload = relay.ToByteArray();
        var wire = VoicePacketPolicy.WireBytes(payload.Length);
        var peers = m_roster.Snapshot();
        for (var i = 0; i < peers.Length; i++)
        {
                var listener = peers[i];
                // The speaker never gets its own voice back, and the host row (id 0) is skipped
                // because the host already played the packet locally.
                if (listener.ClientId <= 0 || listener.ClientId == speaker)
                {
                    continue;
                }

                if (!listener.Supported)
                {
                    m_counters.NoteRelayDisabled();
                    continue; // listener would drop it anyway
                }

                if (m_muteTable.IsMuted(listener.ClientId, speaker))
                {
                    m_counters.NoteRelayMuted();
                    continue;
                }

                // Each listener is sent to separately; a failure for one listener is counted and
                // the loop goes on to the others.
                if (m_transport!.TrySendTo(listener.ClientId, LanriZo.Protocol.MessageType.VoicePacket, payload))
                {
                    m_counters.NoteRelayed(wire);
                }
                else
                {
                    m_counters.NoteSendFailure();
                }
        }
    }

    /// <summary>
    /// Client side: the payload's SourceClientId is trusted here because only the host relays
    /// packets to clients.
    /// </summary>
    private void HandleClientPacket(LanriZo.Net.MessageContext context, LanriZo.Protocol.Voice.VoicePacket message)
    {
        // fromClient: false selects the host-to-client validation rules, which differ from those
        // the host applies to client packets.
        if (!VoicePacketPolicy.TryValidate(message, fromClient: false, out var reason))
        {
            if (VoicePacketPolicy.IsFormatFailure(reason))
            {
                m_counters.NoteFormatRejected();
            }
            else
            {
                m_counters.NoteMalformed();
            }

            LogProblem("malformed", $"客户端收到畸形语音包：{reason} → 整包丢弃");
            return;
        }

        if (!VoiceProfiles.TryFromWireId(message.Format, out var quality))
        {
            m_counters.NoteFormatRejected();
            LogProblem($"format-unknown-{message.Format}", $"客户端收到未知档位 id={message.Format} 的语音包 → 整包丢弃（不猜默认档位）");
            return;
        }

        var source = message.SourceClientId;
        // A packet naming this client as its source would be its own voice coming back, so it is
        // counted as a direction error and not played.
        if (source == m_localClientId)
        {
            m_counters.NoteDirectionError();
            return;
        }

        // Speakers this listener muted are dropped before decoding, which saves codec work;
        // EnqueueForPlayback checks again for the host path.
        if (m_mutedSpeakers.Contains(source))
        {
            m_counters.NoteMutedDropped();
            return;
        }

        // Source 0 is the host, which may have no roster row on a client. Any other unknown source
        // gets a placeholder row so the HUD can name it until the next VoiceRoster replaces the
        // whole roster.
        if (source != 0 && !m_roster.Contains(source))
        {
            // Not yet announced/absent: roster may update on the next control;
            // still decodable and bounded via the per-stream jitter buffer.
            m_roster.Upsert(source, $"Player {source}", supported: true, micEnabled: true);
        }

        if (!TryDecode(message, quality, out var pcm, out reason))
        {
            m_counters.NoteDecodeFail();
            LogProblem("decode", $"客户端语音解码失败（source={source}）：{reason}");
            return;
        }

        EnqueueForPlayback(source, message, pcm);
    }

    private bool TryDecode(LanriZo.Protocol.Voice.VoicePacket message, VoiceQuality quality, out short[] pcm, out string reason)
    {
        // The protobuf ByteString is copied into a fresh array on every packet, and the codec
        // decodes exactly VoiceFormat.PacketSamples samples into m_decodeScratch.
        var data = message.Data.ToByteArray();
        var ok = VoiceCodec.TryDecode(quality, data, 0, data.Length, m_decodeScratch, 0, VoiceFormat.PacketSamples, out reason);
        // pcm is set even when decoding fails; callers must check the return value before using
        // it.
        pcm = m_decodeScratch;
        return ok;
    }

    /// <summary>
    /// Shared by host and client paths: puts decoded PCM into the speaker's jitter buffer and
    /// records the result in the counters.
    /// </summary>
    private void EnqueueForPlayback(int speakerId, LanriZo.Protocol.Voice.VoicePacket message, short[] pcm)
    {
        // Without a playback context the packet is dropped here without a counter; the client-side
        // Tick turns session voice off for this case.
        if (!m_audio.IsPlaybackAvailable)
        {
            return;
        }

        // Listener-side mute of that speaker.
        if (m_mutedSpeakers.Contains(speakerId))
        {
            return;
        }

        // A stream is opened lazily on the first packet from a speaker; if the device refuses, the
        // packet is counted as no-playback and the next packet tries again.
        var stream = GetOrCreateStream(speakerId, out var reason);
        if (stream is null)
        {
            m_counters.NoteNoPlayback();
            LogProblem("open-stream", $"打开语音播放流失败（speaker={speakerId}）：{reason}");
            return;
        }

        // The lowest flag bit marks the start of a talk spurt; restarting the jitter buffer there
        // keeps a backlog from a previous spurt from delaying new speech.
        if ((message.Flags & 1u) != 0)
        {
            stream.Jitter.Restart(); // fresh talk spurt: stale backlog cannot block new audio
        }

        // Timing is measured with the module clock m_nowMs, which Tick sets from the tick time in
        // milliseconds.
        var result = stream.Jitter.Enqueue(message.Sequence, pcm, 0, VoiceFormat.PacketSamples, m_nowMs);
        switch (result)
        {
            case VoiceJitterResult.Queued:
                // Only queued packets refresh LastPacketMs, and PumpPlayback uses that field to
                // release idle streams after 5000 ms.
                stream.LastPacketMs = m_nowMs;
                stream.Level = ComputeLevel(pcm, VoiceFormat.PacketSamples);
                break;
            case VoiceJitterResult.Late:
                m_counters.NoteLateDropped();
                break;
            case VoiceJitterResult.Duplicate:
                m_counters.NoteDuplicate();
                break;
            case VoiceJitterResult.Overflow:
                m_counters.NoteOverflow();
                break;
            // Any result not handled above is counted as malformed, so a new jitter result kind
            // still shows up in the counters.
            default:
                m_counters.NoteMalformed();
                break;
        }
    }

    /// <summary>
    /// Returns the existing stream for a speaker or opens a device stream; reason is null on reuse
    /// and comes from OpenStream on failure.
    /// </summary>
    private SpeakerStream? GetOrCreateStream(int speakerId, out string? reason)
    {
        if (m_streams.TryGetValue(speakerId, out var existing))
        {
            reason = null;
            return existing;
        }

        var streamId = m_audio.OpenStream(out reason);
        // OpenStream reports failure with an id of zero or below, and then no stream is stored, so
        // nothing is cached for a failed open.
        if (streamId <= 0)
        {
            return null;
        }

        // The log line below reports the first and third jitter arguments as the prefill packet
        // count and the gap wait in ms. LastPlayedMs starts far in the past so SpeakingText does
        // not list a speaker before any audio plays, and LastPumpMs 0 sends the first pump down
        // the single-packet path.
        var stream = new SpeakerStream
        {
            ClientId = speakerId,
            StreamId = streamId,
            Jitter = new VoiceJitterBuffer(4, 8, 40, 80, 500, 40),
            LastPacketMs = m_nowMs,
            LastPlayedMs = -1_000_000,
            LastPumpMs = 0,
        };
        m_streams[speakerId] = stream;
        ModLog.Info($"[ZalneRex][voice] Playback stream opened speaker={speakerId} stream={streamId}（jitter 预灌 {4} 包 / 缺包等 {40} ms）");
        return stream;
    }

    /// <summary>
    /// Closes a speaker's device stream and forgets it; for an unknown speaker it does nothing, so
    /// repeated calls are harmless.
    /// </summary>
    private void RemoveStream(int speakerId)
    {
        if (!m_streams.TryGetValue(speakerId, out var stream))
        {
            return;
        }

        m_streams.Remove(speakerId);
        m_audio.CloseStream(stream.StreamId);
    }

    /// <summary>Drain jitter buffers at the packet cadence, capped per tick.</summary>
    private void PumpPlayback()
    {
        // The keys are copied into a reused list first because the loop below removes entries from
        // m_streams, which is not allowed while enumerating the dictionary.
        m_streamKeys.Clear();
        foreach (var key in m_streams.Keys)
        {
            m_streamKeys.Add(key);
        }

        for (var s = 0; s < m_streamKeys.Count; s++)
        {
            var speakerId = m_streamKeys[s];
            // The entry is fetched again because it may already have been removed from m_streams.
            if (!m_streams.TryGetValue(speakerId, out var stream))
            {
                continue;
            }

            // One packet per 40 ms elapsed since the last pump, capped at the
            // per-tick bound.
            int allowance;
            if (stream.LastPumpMs <= 0)
            {
                // First pump for a stream: exactly one packet.
                allowance = 1;
            }
            else
            {
                // If the clock runs backwards, elapsed is clamped to 0, which still allows one
                // packet.
                var elapsed = m_nowMs - stream.LastPumpMs;
                if (elapsed < 0)
                {
                    elapsed = 0;
                }

                // Example: last pump at 1000 ms, now 1130 ms, elapsed 130 gives 1 + 3 = 4 packets.
                // From 280 ms upward the count reaches the cap of 8 set below.
                allowance = 1 + (int)(elapsed / 40);
            }

            if (allowance > 8)
            {
                allowance = 8;
            }

            // The pump time is stored before draining, so the next allowance is measured from this
            // tick even if the buffer had nothing ready.
            stream.LastPumpMs = m_nowMs;

            // TryDequeue decides with the current time whether a packet is due; a false result
            // ends this speaker's drain for this tick.
            while (allowance-- > 0 && stream.Jitter.TryDequeue(m_nowMs, out var pcm, out var count))
            {
                // Volume is clamped to 0..1 for each packet, so a change to PlaybackVolume takes
                // effect at once; values above 1 do not amplify.
                var gain = Math.Max(0f, Math.Min(1f, m_options.PlaybackVolume));
                if (m_audio.TrySubmit(stream.StreamId, pcm, 0, count, gain, out var submitReason))
                {
                    m_counters.NotePlayed();
                    stream.LastPlayedMs = m_nowMs;
                    // The level shows the most recently submitted packet, replacing the level set
                    // when it was queued.
                    stream.Level = ComputeLevel(pcm, count);
                    continue;
                }

                // Queue/device/context failure mid-stream: count it and
                // reset the stream so the next packet reopens it cleanly.
                m_counters.NoteQueueDropped();
                LogProblem("submit", $"语音播放提交失败（speaker={speakerId}）：{submitReason} → 丢弃该流，下一包重开（上下文丢失 / 队列满）");
                // The stream is removed before CloseStream, so the next packet from this speaker
                // goes through GetOrCreateStream and opens a new device stream.
                m_streams.Remove(speakerId);
                m_audio.CloseStream(stream.StreamId);
                break;
            }

            // Runs even after a stream was dropped for a submit failure, so drops counted inside
            // its jitter buffer still reach the counters.
            SyncJitterCounters(stream);
            // Idle streams eventually release their device stream.
            if (m_nowMs - stream.LastPacketMs > 5000 && stream.Jitter.Count == 0)
            {
                m_streams.Remove(speakerId);
                m_audio.CloseStream(stream.StreamId);
            }
        }
    }

    /// <summary>
    /// The jitter buffer keeps running totals, and each Seen field remembers how much was already
    /// forwarded. Example: LateDropped 7 and SeenLate 4 adds 3 to the late counter and sets
    /// SeenLate to 7.
    /// </summary>
    private void SyncJitterCounters(SpeakerStream stream)
    {
        var late = stream.Jitter.LateDropped;
        if (late > stream.SeenLate)
        {
            m_counters.NoteLateDropped(late - stream.SeenLate);
            stream.SeenLate = late;
        }

        var gap = stream.Jitter.GapSkipped;
        if (gap > stream.SeenGap)
        {
            m_counters.NoteGapSkipped(gap - stream.SeenGap);
            stream.SeenGap = gap;
        }

        var overflow = stream.Jitter.OverflowDropped;
        if (overflow > stream.SeenOverflow)
        {
            m_counters.NoteOverflowBy(overflow - stream.SeenOverflow);
            stream.SeenOverflow = overflow;
        }

        var dup = stream.Jitter.DuplicateDropped;
        if (dup > stream.SeenDuplicate)
        {
            m_counters.NoteDuplicateBy(dup - stream.SeenDuplicate);
            stream.SeenDuplicate = dup;
        }
    }

    /// <summary>
    /// Playback state for one remote speaker: its device stream, its jitter buffer, the times used
    /// for pacing, idle release and the speaking indicator, and the last jitter totals already
    /// forwarded.
    /// </summary>
    private sealed class SpeakerStream
    {
        public int ClientId;
        public int StreamId;
        public VoiceJitterBuffer Jitter = null!;
        /// <summary>
        /// Time of the last packet queued for this speaker; the idle release compares it with the
        /// 5000 ms threshold.
        /// </summary>
        public long LastPacketMs;
        /// <summary>
        /// Time of the last successful device submit; SpeakingText counts a speaker as talking for
        /// 400 ms after it.
        /// </summary>
        public long LastPlayedMs;
        /// <summary>
        /// Time of the previous pump; 0 or below means the stream has not been pumped yet.
        /// </summary>
        public long LastPumpMs;
        public int Level;
        /// <summary>
        /// Jitter totals already added to the module counters, so only increases are forwarded.
        /// </summary>
        public long SeenLate;
        public long SeenGap;
        public long SeenOverflow;
        public long SeenDuplicate;
    }

    private static int ComputeLevel(short[] pcm, int count)
    {
        // A null buffer or a count of zero or below gives level 0, so the division below never
        // divides by zero.
        if (pcm is null || count <= 0)
        {
            return 0;
        }

        // Mean absolute amplitude, bounded 0..32768.
        long sum = 0;
        for (var i = 0; i < count; i++)
        {
            var value = pcm[i];
            // The value is widened to int before negation, so -32768 becomes 32768 without
            // overflowing a short.
            sum += value < 0 ? -value : value;
        }

        return (int)(sum / count);
    }

    // ==== control plane ================================================

    private void SendVoiceState(bool force)
    {
        // Only clients report VoiceState; the host's own state lives in roster row 0 and goes out
        // through BroadcastRoster.
        if (m_hosting || m_transport is null)
        {
            return;
        }

        // Clients only: the reason tells the host why the mic is not live.
        var liveCapture = m_options.Enabled && m_sessionVoiceEnabled && m_voiceOn && m_captureActive;
        // The reason is chosen in a fixed order: config disabled, then the host's session reason,
        // pending permission, voice off (the notice if there is one), live capture (empty), and
        // otherwise the capture status.
        string reason;
        if (!m_options.Enabled)
        {
            reason = "disabled";
        }
        else if (!m_sessionVoiceEnabled)
        {
            reason = m_sessionVoiceReason;
        }
        else if (m_permissionPending)
        {
            reason = "permission-pending";
        }
        else if (!m_voiceOn)
        {
            reason = m_voiceNotice.Length > 0 ? m_voiceNotice : "voice-off";
        }
        else if (liveCapture)
        {
            reason = string.Empty;
        }
        else
        {
            reason = m_captureStatus;
        }

        // The key joins six 0/1 flags, the quality number, "|" and the reason; for example
        // enabled, session on, voice on, capture off, no PTT, nothing pending, quality 2 and
        // reason "busy" gives "1110002|busy".
        var key = (m_options.Enabled ? "1" : "0")
            + (m_sessionVoiceEnabled ? "1" : "0")
            + (m_voiceOn ? "1" : "0")
            + (m_captureActive ? "1" : "0")
            + (m_options.PushToTalk ? "1" : "0")
            + (m_permissionPending ? "1" : "0")
            + ((int)m_options.Quality).ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + reason;
        // An unforced send is skipped only when the key is unchanged and the 5000 ms beacon has
        // not come due, so any state change goes out on the next call.
        if (!force && key == m_lastSentState && m_nowMs < m_nextVoiceStateMs)
        {
            return;
        }

        m_lastSentState = key;
        // The key and the next beacon time are set before sending, so a failed send is not retried
        // until the state changes or the beacon comes due again.
        m_nextVoiceStateMs = m_nowMs + 5000;
        // Supported tells the host whether this end can take voice at all; MicEnabled is true only
        // while capture is really running.
        var state = new LanriZo.Protocol.Voice.VoiceState
        {
            Supported = m_options.Enabled && m_sessionVoiceEnabled,
            MicEnabled = liveCapture,
            PushToTalk = m_options.PushToTalk,
            Reason = reason ?? string.Empty,
            Format = VoiceProfiles.WireId(m_options.Quality),
        };
        if (m_transport.TrySend(LanriZo.Protocol.MessageType.VoiceState, state.ToByteArray()))
        {
            // The message is serialized a second time only to measure its size for the control
            // counter.
            m_counters.NoteControl(VoicePacketPolicy.WireBytes(state.ToByteArray().Length));
        }
        else
        {
            m_counters.NoteSendFailure();
        }
    }

    private void OnVoiceState(LanriZo.Net.MessageContext context, LanriZo.Protocol.Voice.VoiceState message)
    {
        // Only the host accepts client voice state.
        if (!m_hosting)
        {
            m_counters.NoteDirectionError();
            return;
        }

        // The host takes the announcing client's id only from the transport, never from the
        // message.
        var clientId = context.ClientId;
        if (clientId <= 0)
        {
            m_counters.NoteDirectionError();
            return;
        }

        // The client's existing name is kept; VoiceState has no name field, so names come only
        // from OnClientJoined.
        m_roster.TryGet(clientId, out var previous);
        var previousName = previous.Name;

        // Desired format must be a known profile.
        if (!VoiceProfiles.TryFromWireId(message.Format, out var desiredProfile))
        {
            m_counters.NoteFormatRejected();
            // A rejected client is also marked acknowledged so the general VoiceControl below is
            // not sent; it gets only the decline message.
            m_rejectedFormats.Add(clientId);
            m_acknowledgedStates.Add(clientId);
            // The unknown format id is still stored, so HandleHostPacket rejects the client's
            // packets as a format mismatch and relay skips it as unsupported.
            m_roster.Upsert(clientId, previousName, supported: false, micEnabled: false, format: (int)message.Format);
            m_rosterDirty = true;
            LogProblem($"format-announce-{clientId}", $"VoiceState 的档位 id={message.Format} 未知（clientId={clientId}）→ 拒绝该端的语音；回 VoiceControl 说明原因");
            var declineRejected = new LanriZo.Protocol.Voice.VoiceControl
            {
                Enabled = false,
                Reason = $"voice-format-unsupported-{message.Format}",
            };
            SendToPeer(clientId, LanriZo.Protocol.MessageType.VoiceControl, declineRejected.ToByteArray());
            return;
        }

        // A client that was rejected earlier and now sends a known format is removed from both
        // sets, so it receives a fresh VoiceControl acknowledgment below.
        if (m_rejectedFormats.Remove(clientId))
        {
            m_acknowledgedStates.Remove(clientId);
        }

        // A row that was not supported before always counts as changed, so a client's first valid
        // announcement always marks the roster dirty and is logged.
        var changed = !previous.Supported
            || previous.MicEnabled != message.MicEnabled
            || message.Supported != previous.Supported
            || previous.Format != (int)message.Format;
        // The roster mic flag is true only if the client is supported and reports a live mic.
        m_roster.Upsert(clientId, previousName, message.Supported, message.Supported && message.MicEnabled, (int)message.Format);
        if (changed)
        {
            m_rosterDirty = true;
            ModLog.Info($"[ZalneRex][voice] VoiceState clientId={clientId} supported={message.Supported} mic={message.MicEnabled} ptt={message.PushToTalk} quality={VoiceProfiles.Name(desiredProfile)}{(string.IsNullOrEmpty(message.Reason) ? "" : $" reason={message.Reason}")}");
        }

        // HashSet.Add is true only the first time, so each client gets one VoiceControl decision
        // per acknowledgment cycle, not one per VoiceState beacon.
        if (m_acknowledgedStates.Add(clientId))
        {
            var decision = new LanriZo.Protocol.Voice.VoiceControl
            {
                Enabled = m_options.Enabled,
                Reason = m_options.Enabled ? string.Empty : "host-voice-disabled",
            };
            SendToPeer(clientId, LanriZo.Protocol.MessageType.VoiceControl, decision.ToByteArray());
        }
    }

    private void OnVoiceRoster(LanriZo.Net.MessageContext context, LanriZo.Protocol.Voice.VoiceRoster message)
    {
        // Only clients accept the host's authoritative roster.
        if (m_hosting)
        {
            m_counters.NoteDirectionError();
            return;
        }

        // The roster is replaced in full by the host's copy; negative ids are skipped and
        // everything else is taken as sent.
        m_roster.Clear();
        for (var i = 0; i < message.Peers.Count; i++)
        {
            var peer = message.Peers[i];
            if (peer.ClientId < 0)
            {
                continue;
            }

            m_roster.Upsert(peer.ClientId, peer.Name, peer.Supported, peer.MicEnabled);
        }

        m_rosterRevision = message.Revision;
        // The local client id is refreshed from the transport on each roster, since the id may
        // only be known after the connection was set up.
        m_localClientId = m_transport!.LocalClientId;

        // Drop local listener-mutes for speakers that no longer exist (defensive
        // against a stale mirror after a host reconnect).
        var purge = new List<int>(4);
        foreach (var clientId in m_mutedSpeakers)
        {
            if (!m_roster.Contains(clientId))
            {
                purge.Add(clientId);
            }
        }

        for (var i = 0; i < purge.Count; i++)
        {
            m_mutedSpeakers.Remove(purge[i]);
        }
    }

    private void OnVoiceMuteRequest(LanriZo.Net.MessageContext context, LanriZo.Protocol.Voice.VoiceMuteRequest message)
    {
        // "Mute for me" — host-only; the host applies it only if that speaker
        // is still in its roster.
        if (!m_hosting)
        {
            m_counters.NoteDirectionError();
            return;
        }

        m_counters.NoteMuteRequest();
        // The listener is the transport-verified sender, so a client can only change mute entries
        // for itself as listener.
        var listener = context.ClientId;
        var speaker = message.TargetClientId;
        bool accepted;
        string reason;
        // Muting a speaker that is not in the host's roster is refused with a reason naming that
        // id, and the mute table is not touched.
        if (!m_roster.Contains(speaker))
        {
            accepted = false;
            reason = $"voice-mute-unknown-{speaker}";
        }
        else
        {
            // The mute table itself can also refuse, and then it provides the reason.
            accepted = m_muteTable.Set(listener, speaker, message.Muted, out reason);
        }

        if (!accepted)
        {
            m_counters.NoteMuteRejected();
        }

        // Echo the RESOLVED decision so the client mirror advances ONLY on success — a
        // rejected speaker/listener must not stay logically muted locally.
        var result = new LanriZo.Protocol.Voice.VoiceMuteResult
        {
            TargetClientId = speaker,
            Muted = message.Muted,
            Accepted = accepted,
            Reason = reason ?? string.Empty,
        };
        // The result goes back to the requesting listener whether or not it was accepted, so its
        // local mirror can always settle.
        SendToPeer(listener, LanriZo.Protocol.MessageType.VoiceMuteResult, result.ToByteArray());
        if (accepted)
        {
            ModLog.Info($"[ZalneRex][voice] Mute table: listener={listener} speaker={speaker} muted={message.Muted}（{(message.Muted ? "不再中继" : "恢复中继")}）");
        }
    }

    /// <summary>Client: mirror the host's per-speaker decision verbatim.</summary>
    private void OnVoiceMuteResult(LanriZo.Net.MessageContext context, LanriZo.Protocol.Voice.VoiceMuteResult message)
    {
        if (m_hosting)
        {
            m_counters.NoteDirectionError();
            return;
        }

        // An accepted result confirms the local change SetMutePeer already made; adding to or
        // removing from the set is a no-op when it already agrees.
        if (message.Accepted)
        {
            if (message.Muted)
            {
                m_mutedSpeakers.Add(message.TargetClientId);
            }
            else
            {
                m_mutedSpeakers.Remove(message.TargetClientId);
            }
        }
        else
        {
            m_counters.NoteMuteRejected();
            // Host refused to persist the decision (unknown/expired peer):
            // restore the pre-request state so no local mute lingers silently.
            if (message.Muted)
            {
                m_mutedSpeakers.Remove(message.TargetClientId);
            }
            else
            {
                m_mutedSpeakers.Add(message.TargetClientId);
            }

            LogProblem("mute-rejected", $"主机拒绝了静音请求：target={message.TargetClientId} reason={message.Reason}");
        }
    }

    private void OnVoiceControl(LanriZo.Net.MessageContext context, LanriZo.Protocol.Voice.VoiceControl message)
    {
        // Host → client enable/disable decision.
        if (m_hosting)
        {
            m_counters.NoteDirectionError();
            return;
        }

        // Session voice needs both the host's permission and local config. Turning it back on does
        // not start capture here; EnsureCapture picks it up on the next Tick once voice is on.
        m_sessionVoiceEnabled = message.Enabled && m_options.Enabled;
        // An empty reason from the host becomes "host-disabled", so the HUD always has some text
        // to show after the host refuses.
        m_sessionVoiceReason = m_sessionVoiceEnabled ? string.Empty : (string.IsNullOrEmpty(message.Reason) ? "host-disabled" : message.Reason);
        if (!m_sessionVoiceEnabled)
        {
            // Capture and all playback streams are torn down first, so the forced VoiceState then
            // reports the mic as off.
            StopPipeline();
            SendVoiceState(force: true); // report mic-off so the host roster is true
            ModLog.Warn($"[ZalneRex][voice] Host disabled voice ({m_sessionVoiceReason}）→ 本端停止采集 / 播放");
        }
    }

    /// <summary>Send a control message to ONE known peer by client id.</summary>
    private void SendToPeer(int clientId, LanriZo.Protocol.MessageType type, byte[] payload)
    {
        // Sends to one client by id and records the size in the control counter, or a send
        // failure.
        if (m_transport!.TrySendTo(clientId, type, payload))
        {
            m_counters.NoteControl(VoicePacketPolicy.WireBytes(payload.Length));
        }
        else
        {
            m_counters.NoteSendFailure();
        }
    }

    // ==== user commands ================================================

    /// <summary>
    /// Local voice switch — "I want to talk". OFF by default; turning it ON
    /// is what requests the platform microphone permission.
    /// Never affects the host's relay of other people's voices.
    /// </summary>
    public void ToggleVoice()
    {
        // Before Attach succeeds there is no transport, so the toggle does nothing.
        if (!m_attached)
        {
            return;
        }

        if (!m_options.Enabled)
        {
            // User-visible refusal — voice off is policy, not a failure,
            // but it must not silently look like a broken toggle.
            LogProblem("voice-toggle-disabled", "语音在配置里关闭（voice=false）→ 语音开关不生效");
            return;
        }

        // Voice can only be turned on inside a connection; OnConnectionChanged turns it off again
        // on every connection change.
        if (!m_wasConnected)
        {
            LogProblem("voice-toggle-not-in-room", "语音开关忽略：当前不在联机房间内（进房间默认 OFF）");
            return;
        }

        if (m_voiceOn)
        {
            // User intent wins even while a permission prompt is pending.
            DisableVoice("user-off");
            return;
        }

        EnableVoice();
    }

    private void EnableVoice()
    {
        // While a system prompt is open, pressing again does nothing, so requests never stack;
        // ToggleVoice still lets the user turn voice off.
        if (m_permissionPending)
        {
            LogProblem("voice-permission-pending", "录音权限对话框还在等结果 → 本次按键不叠加请求（避免重复弹窗）");
            return;
        }

        // The platform is asked only when it needs runtime permission and no grant is cached for
        // this session; otherwise voice goes on at once.
        if (m_audio.IsPermissionRequired && !m_permissionGranted)
        {
            var state = m_audio.QueryPermission(out var detail);
            m_permissionDetail = detail ?? string.Empty;
            m_permissionState = state;
            if (state == VoicePermissionState.Granted)
            {
                // Platform already remembers a previous grant.
                m_permissionGranted = true;
            }
            else if (state == VoicePermissionState.PermanentlyDenied)
            {
                // Never open the mic without permission, and the system will
                // not re-prompt — steer to Settings instead of looping dialogs.
                m_counters.NotePermissionPermanentlyDenied();
                m_voiceNotice = "mic permission blocked — enable it in Settings";
                LogProblem("voice-permission-permanent", $"录音权限被永久拒绝（系统不会再弹窗；{m_permissionDetail}）→ 语音保持 OFF，打开应用设置页；开启后按 U 即可");
                OpenSettingsForPermission();
                SendVoiceState(force: true);
                return;
            }
            else if (state == VoicePermissionState.Unavailable)
            {
                m_counters.NotePermissionUnavailable();
                m_voiceNotice = $"mic permission unavailable — {m_permissionDetail}";
                LogProblem("voice-permission-unavailable", $"录音权限不可用（拿不到 Activity / 权限对象）：{m_permissionDetail} → 语音保持 OFF（明确失败，不假装能录音）");
                SendVoiceState(force: true);
                return;
            }
            else
            {
                // Unknown or previously denied states fall through to a new request; voice stays
                // off until PumpPermissionResult gets the answer.
                StartPermissionRequest();
                SendVoiceState(force: true);
                return;
            }
        }

        TurnVoiceOnNow(sendState: true);
    }

    private void StartPermissionRequest()
    {
        // If the request cannot even start, the state becomes Unavailable at once and nothing is
        // left pending.
        if (!m_audio.RequestPermission(out var failure))
        {
            m_permissionState = VoicePermissionState.Unavailable;
            m_permissionDetail = failure ?? "request-failed";
            m_counters.NotePermissionUnavailable();
            m_voiceNotice = $"mic permission unavailable — {m_permissionDetail}";
            LogProblem("voice-permission-request-failed", $"发起录音权限请求失败：{m_permissionDetail} → 语音保持 OFF");
            return;
        }

        m_permissionPending = true;
        // m_voiceRequested records that this request came from the user turning voice on; a grant
        // turns voice on only if the flag is still set.
        m_voiceRequested = true;
        m_permissionRequestCount++;
        m_captureStatus = "permission-required";
        m_voiceNotice = "requesting mic permission…";
        m_counters.NotePermissionRequested();
        ModLog.Info($"[ZalneRex][voice] Requested Android record permission (attempt {m_permissionRequestCount} 次）；授权前不会启动采集");
    }

    /// <summary>Drain the async platform permission result on the main thread.</summary>
    private void PumpPermissionResult()
    {
        // Called once per connected Tick; the platform result arrives asynchronously and is
        // applied here on the module's thread.
        if (!m_audio.TryTakePermissionResult(out var state, out var detail))
        {
            return;
        }

        m_permissionPending = false;
        m_permissionState = state;
        m_permissionDetail = detail ?? string.Empty;
        switch (state)
        {
            case VoicePermissionState.Granted:
                m_permissionGranted = true;   // no further prompts this session
                m_counters.NotePermissionGranted();
                m_voiceNotice = string.Empty;
                ModLog.Info("[ZalneRex][voice] Record permission granted (no further prompts this session)");
                if (m_voiceRequested)
                {
                    // sendState is false because the forced SendVoiceState at the end of this
                    // method already reports the new state.
                    TurnVoiceOnNow(sendState: false);
                }

                break;
            case VoicePermissionState.PermanentlyDenied:
                m_voiceRequested = false;
                m_counters.NotePermissionPermanentlyDenied();
                m_voiceNotice = "mic permission blocked — enable it in Settings";
                LogProblem("voice-permission-permanent", $"录音权限被永久拒绝（{m_permissionDetail}）→ 语音保持 OFF；打开应用设置页，开启麦克风权限后按 U 即可");
                OpenSettingsForPermission();
                break;
            // Plain denial and any other state clear the cached grant, so the next U press asks
            // again instead of staying locked.
            default:
                m_voiceRequested = false;
                m_permissionGranted = false;
                m_counters.NotePermissionDenied();
                m_voiceNotice = "mic permission denied — press U to retry";
                LogProblem("voice-permission-denied", $"录音权限被拒绝（{m_permissionDetail}）→ 语音保持 OFF，不启动采集；再按 U 会重新请求（不永久锁死）");
                break;
        }

        SendVoiceState(force: true);
    }

    /// <summary>
    /// Only flips the switch and clears the old capture status; capture itself starts in
    /// EnsureCapture on the next Tick, and resetting the retry time lets that happen without
    /// waiting.
    /// </summary>
    private void TurnVoiceOnNow(bool sendState = true)
    {
        m_voiceOn = true;
        m_voiceRequested = false;
        m_permissionPending = false;
        m_voiceNotice = string.Empty;
        m_captureStatus = "idle";
        m_captureReason = string.Empty;
        m_nextCaptureAttemptMs = 0;
        if (sendState)
        {
            SendVoiceState(force: true);
        }

        ModLog.Info($"[ZalneRex][voice] Voice input ON (permission={m_permissionState}）→ 下一拍启动采集");
    }

    /// <summary>Stop capture / release the mic (user-off).</summary>
    private void DisableVoice(string reason)
    {
        m_voiceOn = false;
        m_voiceRequested = false;
        m_voiceNotice = string.Empty;
        // A talk spurt in progress is flushed with its end flag before capture stops, so listeners
        // get the partial packet and the end of the spurt.
        EndTalkIfNeeded();
        if (m_audio.IsCapturing)
        {
            m_audio.StopCapture();
        }

        m_captureActive = false;
        m_captureStatus = "off";
        m_captureReason = string.Empty;
        m_nextCaptureAttemptMs = 0;
        // On the host the roster row 0 mic flag is cleared and marked dirty, so the next Tick
        // sends the change in a VoiceRoster.
        if (m_hosting)
        {
            m_roster.SetHostMic(false);
            m_rosterDirty = true;
        }

        SendVoiceState(force: true);
        ModLog.Info($"[ZalneRex][voice] Voice input OFF ({reason}）：采集已停止 / 麦克风已释放" + (m_permissionPending ? "（系统权限对话框仍由 Android 管理；结果返回后只记录状态，不会自动开麦）" : ""));
    }

    /// <summary>Send the user to OS app settings (permanent denial / re-grant).</summary>
    private void OpenSettingsForPermission()
    {
        // Opening settings is only counted and logged; the user has to press U again after
        // granting permission.
        if (m_audio.OpenAppSettings(out var failure))
        {
            m_counters.NotePermissionSettingsOpened();
            LogProblem("voice-permission-settings", "已打开应用设置页（ACTION_APPLICATION_DETAILS_SETTINGS）：开启麦克风权限后按 U 重新打开语音");
            return;
        }

        m_counters.NotePermissionUnavailable();
        LogProblem("voice-permission-settings-failed", $"打开应用设置页失败：{failure ?? "unknown"} → 只能让用户手动到系统设置里给本应用开启麦克风权限");
    }

    /// <summary>Push-to-talk latch (works with <see cref="VoiceOptions.PushToTalk"/>).</summary>
    public void TogglePttLatch()
    {
        // The latch flips on each call; turning it off ends a spurt in progress at once instead of
        // waiting for the next captured frame.
        m_pttLatch = !m_pttLatch;
        if (!IsPttActive)
        {
            EndTalkIfNeeded();
        }

        ModLog.Info($"[ZalneRex][voice] TALK {(m_pttLatch ? "开" : "关")}（PTT 模式={m_options.PushToTalk}）");
    }

    public void ToggleMuteAll()
    {
        // The mute-all flag flips and that value is applied to every peer, so peers muted one by
        // one before are unmuted together by the second toggle.
        m_muteAll = !m_muteAll;
        var peers = m_roster.Snapshot();
        for (var i = 0; i < peers.Length; i++)
        {
            // Skips this client's own row and, when hosting, row 0, which is the host itself.
            if (peers[i].ClientId != m_localClientId && (!m_hosting || peers[i].ClientId != 0))
            {
                SetMutePeer(peers[i].ClientId, m_muteAll);
            }
        }

        ModLog.Info($"[ZalneRex][voice] {(m_muteAll ? "静音所有远端" : "取消静音所有远端")}（muted={m_mutedSpeakers.Count}）");
    }

    public bool IsPeerMuted(int clientId) => m_mutedSpeakers.Contains(clientId);

    public void TogglePeerMute(int clientId)
    {
        // Toggles using the local set, which for a client is updated at once and then settled by
        // OnVoiceMuteResult.
        SetMutePeer(clientId, !m_mutedSpeakers.Contains(clientId));
    }

    /// <summary>Mute or unmute a speaker locally; a client also asks the host to stop relaying it.</summary>
    public void SetMutePeer(int clientId, bool muted)
    {
        // Negative ids, the local client and (when hosting) the host's own row 0 cannot be muted.
        if (clientId < 0 || clientId == m_localClientId || (m_hosting && clientId == 0))
        {
            return;
        }

        if (muted)
        {
            m_mutedSpeakers.Add(clientId);
            // Muting closes the speaker's playback stream at once, which drops anything still in
            // its jitter buffer.
            RemoveStream(clientId);
        }
        else
        {
            m_mutedSpeakers.Remove(clientId);
        }

        // Listener asks the host to persist the decision; the host validates
        // the speaker is in its roster before recording it.
        if (!m_hosting)
        {
            var request = new LanriZo.Protocol.Voice.VoiceMuteRequest
            {
                TargetClientId = clientId,
                Muted = muted,
            };
            m_counters.NoteMuteRequest();
            SendToHost(LanriZo.Protocol.MessageType.VoiceMuteRequest, request);
        }
    }

    private void SendToHost(LanriZo.Protocol.MessageType type, Google.Protobuf.IMessage message)
    {
        // Serializes a control message and sends it to the host, with the same counting as
        // SendToPeer.
        var payload = message.ToByteArray();
        if (m_transport!.TrySend(type, payload))
        {
            m_counters.NoteControl(VoicePacketPolicy.WireBytes(payload.Length));
        }
        else
        {
            m_counters.NoteSendFailure();
        }
    }

    // ==== HUD / debug text =============================================

    /// <summary>Compact, always-visible microphone state for the HUD.</summary>
    public string HudText()
    {
        // The checks go from the most basic to the most specific, so the HUD shows the first
        // reason voice is not live.
        if (!m_attached)
        {
            return "VOICE: off";
        }

        if (!m_wasConnected)
        {
            return "VOICE: offline";
        }

        if (!m_options.Enabled)
        {
            return "VOICE: disabled (config)";
        }

        if (!m_sessionVoiceEnabled)
        {
            return $"VOICE: off ({m_sessionVoiceReason})";
        }

        if (m_permissionPending)
        {
            return "VOICE: off · requesting mic permission…";
        }

        if (!m_voiceOn)
        {
            // Clearly OFF after connect (expected); after a permission denial the
            // notice tells the user what happened.
            return m_voiceNotice.Length > 0 ? $"VOICE: off · {m_voiceNotice}" : "VOICE: off · press U";
        }

        // While capture is active, a dot is added during a talk spurt; otherwise the capture
        // status, such as "busy" or "no-device", is shown after MIC.
        var capture = m_captureActive ? "MIC ON" + (m_talking ? " ●" : "") : $"MIC {m_captureStatus}";
        // One roster row is this end itself, so it is subtracted, with a floor of zero for an
        // empty roster.
        var peers = Math.Max(0, m_roster.Count - 1);
        return $"VOICE: on · {capture} · {(m_hosting ? "host" : "client")} · peers {peers}{(m_muteAll ? " · ALL MUTED" : "")}";
    }

    /// <summary>Who is speaking right now (own talk + fresh remote streams).</summary>
    public string SpeakingText(long nowMs)
    {
        var sb = string.Empty;
        if (m_talking)
        {
            sb = "You";
        }

        foreach (var pair in m_streams)
        {
            // A stream counts as speaking for 400 ms after its last submitted packet; for example,
            // a stream last played at 10000 ms shows until 10400 ms. Muted speakers are never
            // listed.
            if (nowMs - pair.Value.LastPlayedMs > 400 || m_mutedSpeakers.Contains(pair.Key))
            {
                continue;
            }

            var name = NameOf(pair.Key);
            sb = sb.Length == 0 ? name : sb + ", " + name;
        }

        return sb.Length == 0 ? string.Empty : "SPEAKING: " + sb;
    }

    private string NameOf(int clientId)
    {
        if (m_roster.TryGet(clientId, out var state) && !string.IsNullOrEmpty(state.Name))
        {
            return state.Name;
        }

        // Without a roster name, id 0 is shown as Host and any other id as "Player <id>".
        return clientId == 0 ? "Host" : $"Player {clientId}";
    }

    // ==== telemetry ====================================================

    private void UpdateRatesAndLogs()
    {
        // Rate windows are updated on every tick, even while disconnected, through the window
        // fields passed by reference.
        m_counters.UpdateRates(m_nowMs, ref m_rateWindowStartMs, ref m_rateWindowSent, ref m_rateWindowRecv, ref m_rateWindowSentPackets, ref m_rateWindowRecvPackets);
        // The summary goes out at most every 10000 ms and only while connected, voice is on, or a
        // permission prompt is pending, so an idle module stays quiet.
        if (m_nowMs - m_lastSummaryMs >= 10000)
        {
            m_lastSummaryMs = m_nowMs;
            if (m_wasConnected || m_voiceOn || m_permissionPending)
            {
                ModLog.Info($"[ZalneRex][voice] {StatusLine()}");
                LogMicWindow();
            }
        }
    }

    /// <summary>
    /// Mic-level window for the 10 s summary: frames captured but not pushed to
    /// the meter, and meter pushes with no capture progress. Informational only.
    /// </summary>
    private void LogMicWindow()
    {
        // Reconcile is given running totals from the capture counter and the meter, and works out
        // the deltas for this window from them.
        m_micWindow.Reconcile(m_counters.CaptureFrames, m_micMeter.Frames, m_micMeter.Rejected);
        if (m_micWindow.HasSamples || m_micWindow.LastCaptureDelta != 0 || m_micWindow.LastMeterDelta != 0
            || m_micWindow.LastRejectedDelta != 0 || m_micWindow.LastSkippedDelta != 0)
        {
            ModLog.Info($"[ZalneRex][voice] Level window {m_micWindow.DescribeWindow()} "
                + $"captureDelta={m_micWindow.LastCaptureDelta} meterDelta={m_micWindow.LastMeterDelta} "
                + $"rejectedDelta={m_micWindow.LastRejectedDelta} gateSkipped={m_micWindow.LastSkippedDelta} "
                + $"meterFramesNotPushed={m_micWindow.FramesNotPushed} meterPushedWithoutCapture={m_micWindow.PushedWithoutCapture} "
                + $"floorDbfs={DbfsLabel(-50.0)} "
                + $"fullDbfs={DbfsLabel(-8.5)}");
        }

        // The window is reset after every summary, logged or not, so each log covers only the last
        // 10 seconds.
        m_micWindow.ResetWindow();
    }

    /// <summary>
    /// Formats with at most one decimal in invariant culture; for example -8.5 gives "-8.5" and
    /// -50.0 gives "-50".
    /// </summary>
    private static string DbfsLabel(double value) =>
        value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Disconnect cleanup: stop capture (mic released), drop streams+jitter.</summary>
    private void StopPipeline()
    {
        // Clears capture, packetizer, VAD, meter, PTT latch and all playback streams, but leaves
        // roster, mute state and sequence tracking to the callers.
        if (m_audio.IsCapturing)
        {
            m_audio.StopCapture();
        }

        m_captureActive = false;
        m_captureStatus = "off";
        m_captureRingCount = 0;
        m_preRollCount = 0;
        m_talking = false;
        m_packetStartPending = false;
        m_packetizer.Reset();
        m_vad.Reset();
        m_micMeter.Reset();
        m_pttLatch = false;
        m_streamKeys.Clear();
        // Every device stream is closed before the dictionary is cleared, so no stream is left
        // open.
        foreach (var pair in m_streams)
        {
            m_audio.CloseStream(pair.Value.StreamId);
        }

        m_streams.Clear();
    }

    /// <summary>Write a problem log at most once per key per 10 seconds.</summary>
    private void LogProblem(string key, string message)
    {
        // Throttled per key: a key logged at 1000 ms is silent at 9000 ms and logs again at 11000
        // ms. Keys that include a client id get their own throttle for each client.
        if (m_lastProblemMs.TryGetValue(key, out var last) && m_nowMs - last < 10_000)
        {
            return;
        }

        m_lastProblemMs[key] = m_nowMs;
        ModLog.Warn($"[ZalneRex][voice] {message}");
    }

    /// <summary>
    /// The interface Tick forwards to the public Tick, so the module host and direct callers run
    /// the same per-tick code.
    /// </summary>
    void IMultiplayerModule.Tick(in ModuleTickContext tick) => Tick(tick);
}
