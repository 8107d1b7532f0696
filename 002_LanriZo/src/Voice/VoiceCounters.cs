/*
 * Accumulates voice-pipeline event counts and byte totals through one-line Note methods, and
 * derives per-second rates from them in UpdateRates. UpdateRates uses a measurement window whose
 * state the caller keeps and passes by ref. Describe and DescribeDetail render the counters, the
 * current quality and the derived rates as space-separated key=value text, and the detail form
 * starts from the short form. Nothing here locks, so increments and reads must stay on one thread
 * or be guarded by the caller.
 */
using System.Text;

namespace LanriZo.Voice
{
    /// <summary>语音运行时计数（非主线程访问须外部加锁或单线程）。</summary>
    public sealed class VoiceCounters
    {
        /// <summary>
        /// These counters change only through the Note methods below, which add to them; nothing in
        /// this class clears them, so rates have to be taken from differences between snapshots, as
        /// UpdateRates does.
        /// </summary>
        public long CaptureFrames { get; private set; }
        public long CaptureDropped { get; private set; }
        public long Sent { get; private set; }
        public long Recv { get; private set; }
        public long Relayed { get; private set; }
        public long Played { get; private set; }
        public long SilenceSkipped { get; private set; }
        public long LateDropped { get; private set; }
        public long EncodeFail { get; private set; }
        public long DecodeFail { get; private set; }
        public long Malformed { get; private set; }
        public long SendFailures { get; private set; }
        public long QueueDropped { get; private set; }
        public long NoDevice { get; private set; }
        public long NoPermission { get; private set; }
        public long NoPlayback { get; private set; }
        public long PermissionRequested { get; private set; }
        public long PermissionGranted { get; private set; }
        public long PermissionDenied { get; private set; }
        public long PermissionPermanentlyDenied { get; private set; }
        public long PermissionSettingsOpened { get; private set; }
        public long PermissionUnavailable { get; private set; }
        public long StartTalk { get; private set; }
        public long EndTalk { get; private set; }
        public long DuplicateDropped { get; private set; }
        public long MutedDropped { get; private set; }
        public long GapSkipped { get; private set; }
        public long OverflowDropped { get; private set; }
        public long RelaySkippedMuted { get; private set; }
        public long RelaySkippedDisabled { get; private set; }
        public long ControlSent { get; private set; }
        public long PttBlocked { get; private set; }
        public long MuteRequests { get; private set; }
        public long MuteRejected { get; private set; }
        public long DirectionErrors { get; private set; }
        /// <summary>
        /// BytesSentTotal takes the wire bytes of original sends, relays and control messages
        /// alike, while BytesRecvTotal takes only received voice packets.
        /// </summary>
        public long BytesSentTotal { get; private set; }
        public long BytesRecvTotal { get; private set; }
        /// <summary>
        /// The rate properties stay at zero until UpdateRates completes a window of at least one
        /// second, and between windows they keep the last computed value.
        /// </summary>
        public long PacketsSentLastSecond { get; private set; }
        public long PacketsRecvLastSecond { get; private set; }
        public long BytesPerSecond { get; private set; }
        /// <summary>最近 1 秒的发送字节（bytes/s），默认近似按压缩包长。</summary>
        public long SentBytesPerSecond { get; private set; }
        /// <summary>最近 1 秒的接收字节（bytes/s）。</summary>
        public long RecvBytesPerSecond { get; private set; }
        public long FormatRejected { get; private set; }

        /// <summary>由客户端/测试注入当前语音档位；默认 Standard。</summary>
        public VoiceQuality Quality { get; private set; } = VoiceQuality.Standard;

        public void NoteCaptureFrame() { CaptureFrames++; }
        /// <summary>
        /// Adds the given count rather than one, so a single call records a batch of dropped
        /// frames.
        /// </summary>
        public void NoteCaptureDropped(int count) { CaptureDropped += count; }
        /// <summary>
        /// Each send counts once as a packet and adds its wire size to the outgoing total; three
        /// sends of 43 bytes leave Sent at 3 and BytesSentTotal at 129.
        /// </summary>
        public void NoteSent(int wireBytes) { Sent++; BytesSentTotal += wireBytes; }
        public void NoteReceived(int wireBytes) { Recv++; BytesRecvTotal += wireBytes; }
        /// <summary>
        /// Relays add to outgoing bytes exactly like original sends, and UpdateRates also counts
        /// them as sent packets.
        /// </summary>
        public void NoteRelayed(int wireBytes) { Relayed++; BytesSentTotal += wireBytes; }
        /// <summary>
        /// Control messages add to outgoing bytes but not to Sent or Relayed, so they raise
        /// SentBytesPerSecond without raising PacketsSentLastSecond.
        /// </summary>
        public void NoteControl(int wireBytes) { ControlSent++; BytesSentTotal += wireBytes; }
        public void NotePlayed() { Played++; }
        public void NoteSilenceSkipped() { SilenceSkipped++; }
        public void NotePttBlocked() { PttBlocked++; }
        public void NoteLateDropped() { LateDropped++; }
        /// <summary>
        /// Batch overload that adds count to the same LateDropped total as the single-step form.
        /// </summary>
        public void NoteLateDropped(long count) { LateDropped += count; }
        public void NoteMutedDropped() { MutedDropped++; }
        /// <summary>
        /// OverflowDropped and DuplicateDropped each have a batch form here and a single-step form
        /// further down, and both forms feed the same total.
        /// </summary>
        public void NoteOverflowBy(long count) { OverflowDropped += count; }
        public void NoteDuplicateBy(long count) { DuplicateDropped += count; }
        public void NoteEncodeFail() { EncodeFail++; }
        public void NoteDecodeFail() { DecodeFail++; }
        public void NoteMalformed() { Malformed++; }
        public void NoteSendFailure() { SendFailures++; }
        public void NoteQueueDropped() { QueueDropped++; }
        public void NoteNoDevice() { NoDevice++; }
        public void NoteNoPermission() { NoPermission++; }
        public void NoteNoPlayback() { NoPlayback++; }
        public void NotePermissionRequested() { PermissionRequested++; }
        public void NotePermissionGranted() { PermissionGranted++; }
        public void NotePermissionDenied() { PermissionDenied++; }
        public void NotePermissionPermanentlyDenied() { PermissionPermanentlyDenied++; }
        public void NotePermissionSettingsOpened() { PermissionSettingsOpened++; }
        public void NotePermissionUnavailable() { PermissionUnavailable++; }
        public void NoteStartTalk() { StartTalk++; }
        public void NoteEndTalk() { EndTalk++; }
        public void NoteDuplicate() { DuplicateDropped++; }
        public void NoteGapSkipped(long count) { GapSkipped += count; }
        public void NoteOverflow() { OverflowDropped++; }
        public void NoteRelayMuted() { RelaySkippedMuted++; }
        public void NoteRelayDisabled() { RelaySkippedDisabled++; }
        public void NoteMuteRequest() { MuteRequests++; }
        public void NoteMuteRejected() { MuteRejected++; }
        public void NoteDirectionError() { DirectionErrors++; }
        public void NoteFormatRejected() { FormatRejected++; }

        /// <summary>记录当前语音档位（DevToolkit 或客户端切档后调用）。</summary>
        public void SetQuality(VoiceQuality quality) { Quality = quality; }

        /// <summary>
        /// Converts counter growth into per-second rates over a window of at least one second. The
        /// caller owns the window start and the counter snapshots and must pass the same five
        /// variables on every call; a windowStartMs of 0 means no window is open yet.
        /// </summary>
        public void UpdateRates(long nowMs, ref long windowStartMs, ref long windowSent, ref long windowRecv, ref long windowSentPackets, ref long windowRecvPackets)
        {
            if (windowStartMs == 0)
            {
                // The first call only takes the snapshot and leaves the rates unchanged. Sent
                // packets are snapshotted as Sent plus Relayed, so the later delta uses the same
                // sum.
                windowStartMs = nowMs;
                windowSent = BytesSentTotal;
                windowRecv = BytesRecvTotal;
                windowSentPackets = Sent + Relayed;
                windowRecvPackets = Recv;
                return;
            }
            long elapsed = nowMs - windowStartMs;
            // A window shorter than one second stays open and keeps accumulating, so elapsed can
            // exceed 1000 and the rates are scaled by the real length.
            if (elapsed < 1000) return;
            long sentDelta = BytesSentTotal - windowSent;
            long recvDelta = BytesRecvTotal - windowRecv;
            long packetsSent = Sent + Relayed;
            long packetsRecv = Recv;
            long packetsSentDelta = packetsSent - windowSentPackets;
            long packetsRecvDelta = packetsRecv - windowRecvPackets;
            // Multiplying by 1000 before the integer division keeps precision, and any remainder
            // is truncated: 50 packets over 1250 ms give 50 * 1000 / 1250 = 40 per second.
            PacketsSentLastSecond = packetsSentDelta * 1000L / elapsed;
            PacketsRecvLastSecond = packetsRecvDelta * 1000L / elapsed;
            SentBytesPerSecond = sentDelta * 1000L / elapsed;
            RecvBytesPerSecond = recvDelta * 1000L / elapsed;
            // Combined rate for both directions: 5000 sent plus 3000 received bytes over 1250 ms
            // give 8000 * 1000 / 1250 = 6400 bytes per second.
            BytesPerSecond = (sentDelta + recvDelta) * 1000L / elapsed;
            // The window restarts here with fresh snapshots, so each rate covers only the span
            // since the previous completed window.
            windowStartMs = nowMs;
            windowSent = BytesSentTotal;
            windowRecv = BytesRecvTotal;
            windowSentPackets = packetsSent;
            windowRecvPackets = packetsRecv;
        }

        /// <summary>启动 Summary / 开发 HUD 简版（stable format）。</summary>
        public string Describe()
        {
            // DescribeDetail begins with this exact string, so renaming or reordering a key here
            // also changes the detail output.
            var sb = new StringBuilder(256);
            sb.Append("voiceCaptureFrames=").Append(CaptureFrames);
            sb.Append(" voiceSent=").Append(Sent);
            sb.Append(" voiceRecv=").Append(Recv);
            sb.Append(" voiceRelayed=").Append(Relayed);
            sb.Append(" voicePlayed=").Append(Played);
            sb.Append(" voiceSilenceSkipped=").Append(SilenceSkipped);
            sb.Append(" voiceLateDropped=").Append(LateDropped);
            // 档位 + 当前档单包字节数，HUD/Summary 可直接读
            sb.Append(" voiceQuality=").Append(VoiceProfiles.Name(Quality));
            // The packet size is the encoded size reported for the stored Quality, not a measured
            // value. voiceBytesPs is the last combined rate from UpdateRates.
            sb.Append(" voicePacketBytes=").Append(VoiceFormat.EncodedBytes(Quality));
            sb.Append(" voiceBytesPs=").Append(BytesPerSecond);
            sb.Append(" voiceEncodeFail=").Append(EncodeFail);
            sb.Append(" voiceNoDevice=").Append(NoDevice);
            sb.Append(" voiceNoPermission=").Append(NoPermission);
            sb.Append(" voicePermissionRequested=").Append(PermissionRequested);
            sb.Append(" voicePermissionGranted=").Append(PermissionGranted);
            sb.Append(" voicePermissionDenied=").Append(PermissionDenied);
            sb.Append(" voicePermissionPermanentlyDenied=").Append(PermissionPermanentlyDenied);
            sb.Append(" voicePermissionSettingsOpened=").Append(PermissionSettingsOpened);
            sb.Append(" voicePermissionUnavailable=").Append(PermissionUnavailable);
            return sb.ToString();
        }

        /// <summary>HUD 详情版：在 <see cref="Describe"/> 基础上追加比特率与错误拆分计数。</summary>
        public string DescribeDetail()
        {
            var sb = new StringBuilder(384);
            // Starts from the short summary, then appends the directional rates, the raw byte
            // totals, and the error and drop counters that the short form leaves out.
            sb.Append(Describe());
            sb.Append(" sentBytesPs=").Append(SentBytesPerSecond);
            sb.Append(" recvBytesPs=").Append(RecvBytesPerSecond);
            sb.Append(" bytesSent=").Append(BytesSentTotal);
            sb.Append(" bytesRecv=").Append(BytesRecvTotal);
            sb.Append(" sentPacketsPs=").Append(PacketsSentLastSecond);
            sb.Append(" recvPacketsPs=").Append(PacketsRecvLastSecond);
            sb.Append(" malformed=").Append(Malformed);
            sb.Append(" formatRejected=").Append(FormatRejected);
            sb.Append(" decodeFail=").Append(DecodeFail);
            sb.Append(" sendFailures=").Append(SendFailures);
            sb.Append(" mutedDropped=").Append(MutedDropped);
            sb.Append(" queueDropped=").Append(QueueDropped);
            sb.Append(" duplicate=").Append(DuplicateDropped);
            sb.Append(" gapSkipped=").Append(GapSkipped);
            sb.Append(" overflow=").Append(OverflowDropped);
            sb.Append(" relayMuted=").Append(RelaySkippedMuted);
            sb.Append(" relayDisabled=").Append(RelaySkippedDisabled);
            sb.Append(" controlSent=").Append(ControlSent);
            sb.Append(" pttBlocked=").Append(PttBlocked);
            sb.Append(" muteReq=").Append(MuteRequests);
            sb.Append(" muteRejected=").Append(MuteRejected);
            sb.Append(" startTalk=").Append(StartTalk);
            sb.Append(" endTalk=").Append(EndTalk);
            sb.Append(" directionErrors=").Append(DirectionErrors);
            sb.Append(" noPlayback=").Append(NoPlayback);
            return sb.ToString();
        }
    }
}
