using Google.Protobuf;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Voice;

namespace LanriZo.Modules;

/// <summary>
/// Realtime voice-chat module: 8 kHz mono VAD frames, selectable
/// 4/3/2-bit ADPCM or 1-bit CVSD payloads, host-owned relay/mute, and
/// jitter-buffered playback.
/// </summary>
/// <remarks>
/// <para><b>Direction &amp; identity rules</b>:
/// the host only trusts <c>MessageContext.ClientId</c> of the arrived message;
/// the payload <c>SourceClientId</c> is ignored there. A speaker only shows as
/// supported after it announces via <c>VoiceState</c>; an unsupported peer is
/// excluded from the roster broadcast and from relay fan-out.</para>
/// <para><b>Microphone rules</b>: voice input is OFF whenever a connection is
/// established; nothing is captured or sent until the local user turns voice ON,
/// and any connection change turns it OFF and stops the capture, releasing the
/// microphone.</para>
/// <para><b>Bounds</b>: mic ≤60 packets/s, capture ring capped at one second
/// with oldest-first eviction, ≤8 playback packets/speaker/tick, listener mute.
/// No idle silence transmission; the idle state beacon is 5 s with forced
/// sends on transitions.</para>
/// </remarks>
public sealed partial class VoiceChatModule : IMultiplayerModule, IZalneRexMessageModule
{
    // ==== construction & module identity ================================

    public VoiceChatModule(IVoiceAudioPort audio, VoiceOptions options, Func<string>? localName = null)
    {
        // Both dependencies are required; a null audio port or options fails construction instead
        // of surfacing later inside Tick.
        m_audio = audio ?? throw new ArgumentNullException(nameof(audio));
        m_options = options ?? throw new ArgumentNullException(nameof(options));
        m_localName = localName;
        // The detector is built once per module, and only the hangover count comes from options.
        // Changing VadHangoverFrames after construction has no effect until the module is
        // recreated.
        m_vad = new VoiceActivityDetector(
            350,
            180,
            options.VadHangoverFrames,
            0.3);
        // Seeds the counters with the starting profile so the first status line already reports
        // it. Tick re-syncs the counters whenever the option changes.
        m_counters.SetQuality(m_options.Quality);
        m_voiceOn = false;
        // Platforms that need no runtime authorization start as NotRequired, so status text never
        // shows them as pending or unknown.
        if (m_audio.IsPermissionRequired)
        {
            m_permissionState = VoicePermissionState.Unknown;
        }
        else
        {
            m_permissionState = VoicePermissionState.NotRequired;
        }

        // The descriptor declares a dependency on "transport". Attach still checks for each port
        // itself and stays unattached if one is missing.
        m_descriptor = new ModuleDescriptor(
            ModuleKey,
            "实时语音（VAD + 可配置 4/3/2-bit ADPCM / 1-bit CVSD）")
        {
            RequiresCapabilities = ["transport"],
            ProvidesCapabilities = ["voice.chat"],
            HotPluggable = true,
        };
    }

    private const string ModuleKey = "voice-chat";

    private readonly ModuleDescriptor m_descriptor;

    public ModuleDescriptor Descriptor => m_descriptor;

    public string ModuleId => m_descriptor.Id;

    public bool IsAttached => m_attached;

    public bool IsHosting => m_hosting;

    public int LocalClientId => m_localClientId;

    public VoiceOptions Options => m_options;

    public VoiceCounters Counters => m_counters;

    public VoicePeerRoster Roster => m_roster;

    public VoiceMuteTable MuteTable => m_muteTable;

    public string CaptureStatus => m_captureStatus;

    public string CaptureReason => m_captureReason;

    /// <summary>Local voice switch (off by default; U/<c>ToggleVoice</c>).</summary>
    public bool IsVoiceOn => m_voiceOn;

    /// <summary>Alias exposing <see cref="IsVoiceOn"/> for UI/reflection use.</summary>
    public bool IsMicEnabled => m_voiceOn;

    /// <summary>True while the Android record-permission prompt is pending.</summary>
    public bool IsPermissionPending => m_permissionPending;

    /// <summary>Last known Android record-permission state.</summary>
    public VoicePermissionState PermissionState => m_permissionState;

    /// <summary>Last platform permission detail string (empty when not probed).</summary>
    public string PermissionDetail => m_permissionDetail;

    /// <summary>Short user-facing note explaining why voice is not live (empty = normal).</summary>
    public string VoiceNotice => m_voiceNotice;

    public bool IsCapturing => m_captureActive;

    /// <summary>Push-to-talk mode (per <c>options.PushToTalk</c>).</summary>
    public bool IsPushToTalk => m_options.PushToTalk;

    /// <summary>Latched PTT hold (only meaningful when <see cref="IsPushToTalk"/>).</summary>
    public bool IsPttActive => m_pttLatch;

    public bool IsConnected => m_wasConnected;

    public bool IsTalking => m_talking;

    public bool IsMutedAll => m_muteAll;

    public bool SessionVoiceEnabled => m_sessionVoiceEnabled;

    public int MicLevel => m_micLevel;

    /// <summary>
    /// Last captured frame level normalized by the full-code VAD scale,
    /// <c>[0,1]</c>. HUD callers should consume this fraction/discrete bars,
    /// not the raw RMS value.
    /// </summary>
    public float MicLevelNormalized => m_micMeter.Level;

    /// <summary>
    /// Discrete meter bars; 5 is full. Returns <c>0</c> while voice is off or
    /// capture is not active.
    /// </summary>
    public int MicLevelBars =>
        m_voiceOn && m_captureActive ? m_micMeter.Bars : 0;

    public VoiceMicMeter MicMeter => m_micMeter;

    public VoiceMicMeterWindow MicWindow => m_micWindow;

    /// <summary>Observability: valid captured frames with no meter push.</summary>
    public long MeterFramesNotPushed => m_micWindow.FramesNotPushed;

    /// <summary>Observability: meter pushes with no capture movement.</summary>
    public long MeterPushedWithoutCapture => m_micWindow.PushedWithoutCapture;

    public int StreamCount => m_streams.Count;

    public IReadOnlyCollection<int> MutedSpeakers => m_mutedSpeakers;

    /// <summary>
    /// Roster, mute table and counters are created once and reused across connections. Connection
    /// changes and Detach clear them rather than replacing them.
    /// </summary>
    private readonly VoicePeerRoster m_roster = new();
    private readonly VoiceMuteTable m_muteTable = new();
    private readonly VoiceCounters m_counters = new();
    /// <summary>Bounded local mic-level observation (see <see cref="MicLevel"/>).</summary>
    private readonly VoiceMicMeter m_micMeter = new();
    private readonly VoiceMicMeterWindow m_micWindow = new();
    private readonly VoicePacketizer m_packetizer = new();
    /// <summary>
    /// Playback streams are keyed by speaker client id, with at most one device stream per speaker.
    /// </summary>
    private readonly Dictionary<int, SpeakerStream> m_streams = [];
    private readonly HashSet<int> m_mutedSpeakers = [];
    /// <summary>
    /// Holds the last accepted sequence per speaker. It is used on the host to drop stale or
    /// replayed packets before relay.
    /// </summary>
    private readonly Dictionary<int, uint> m_lastSequence = [];
    private readonly Dictionary<string, long> m_lastProblemMs = new(StringComparer.Ordinal);
    private readonly HashSet<int> m_acknowledgedStates = [];
    /// <summary>
    /// Clients whose announced format was unknown. A later valid VoiceState removes the entry and
    /// clears the acknowledgement, so a fresh VoiceControl is sent.
    /// </summary>
    private readonly HashSet<int> m_rejectedFormats = [];
    /// <summary>
    /// Reused key snapshot so PumpPlayback can remove streams while it iterates without allocating
    /// every tick.
    /// </summary>
    private readonly List<int> m_streamKeys = new(16);
    /// <summary>
    /// Scratch for one ReadSamples call: 1280 samples is 160 ms at 8 kHz.
    /// </summary>
    private readonly short[] m_captureScratch = new short[1280];
    /// <summary>
    /// 8000 samples at 8 kHz is one second. When full, PumpCapture evicts the oldest quarter.
    /// </summary>
    private readonly short[] m_captureRing = new short[8000];   // 1 s ceiling
    /// <summary>
    /// One 20 ms frame: 160 samples at 8 kHz.
    /// </summary>
    private readonly short[] m_frameScratch = new short[VoiceFormat.FrameSamples];
    /// <summary>
    /// Two frames (40 ms) of pre-roll, replayed when speech starts so the first syllable is not
    /// clipped.
    /// </summary>
    private readonly short[] m_preRoll = new short[320];
    /// <summary>
    /// Sized for the largest encoded packet. SendPacket rejects any encode whose length differs
    /// from the profile's expected size.
    /// </summary>
    private readonly byte[] m_encodeBuffer = new byte[VoiceFormat.MaxEncodedBytes];
    /// <summary>
    /// One decoded packet is 320 samples, or 40 ms. TryDecode returns this shared buffer, so
    /// callers must consume it before the next decode.
    /// </summary>
    private readonly short[] m_decodeScratch = new short[VoiceFormat.PacketSamples];

    private readonly IVoiceAudioPort m_audio;
    private readonly VoiceOptions m_options;
    private readonly Func<string>? m_localName;
    private readonly VoiceActivityDetector m_vad;

    /// <summary>
    /// All three ports stay null when Attach fails early. Code reached from Tick runs only after
    /// m_attached is set, and that only happens once every port is present.
    /// </summary>
    private LanriZo.Net.ITransportPort? m_transport;
    private ITransportControlPort? m_control;
    private LanriZo.Net.IMessageRegistryPort? m_messages;
    private bool m_attached;
    private bool m_hosting;
    private bool m_wasConnected;
    private bool m_voiceOn;
    private bool m_voiceRequested;
    private bool m_permissionPending;
    private bool m_permissionGranted;
    private int m_permissionRequestCount;
    private VoicePermissionState m_permissionState = VoicePermissionState.Unknown;
    private string m_permissionDetail = string.Empty;
    private string m_voiceNotice = string.Empty;
    private string m_captureStatus = "idle";
    private string m_captureReason = string.Empty;
    private string m_sessionVoiceReason = string.Empty;
    private bool m_sessionVoiceEnabled = true;
    private bool m_pttLatch;
    private bool m_talking;
    private bool m_packetStartPending;
    private bool m_muteAll;
    private bool m_captureActive;
    private bool m_rosterDirty;
    private uint m_rosterRevision;
    /// <summary>
    /// -1 means no client id has been assigned yet. It is replaced with the transport's id on
    /// connect and on each roster.
    /// </summary>
    private int m_localClientId = -1;
    /// <summary>
    /// Signed counter that wraps back to 1, never 0, before being cast to the uint wire sequence.
    /// </summary>
    private int m_sequence;
    private int m_captureRingCount;
    private int m_preRollCount;
    private int m_micLevel;
    /// <summary>
    /// -1 forces the first connected Tick to treat the profile as changed. OnConnectionChanged then
    /// sets it to the current profile so no duplicate state is sent.
    /// </summary>
    private int m_lastSentQuality = -1;
    private int m_sentInWindow;
    private long m_nowMs;
    /// <summary>
    /// 0 means no backoff is pending, so capture may be attempted immediately.
    /// </summary>
    private long m_nextCaptureAttemptMs;
    private long m_nextVoiceStateMs;
    private long m_lastSendWindowMs;
    private long m_lastSummaryMs;
    private long m_rateWindowStartMs;
    private long m_rateWindowSent;
    private long m_rateWindowRecv;
    private long m_rateWindowSentPackets;
    private long m_rateWindowRecvPackets;
    /// <summary>
    /// Fingerprint of the last VoiceState sent. Null forces the next unforced send to go out.
    /// </summary>
    private string? m_lastSentState;

    // ==== module lifecycle =============================================

    public void Attach(IModuleContext context)
    {
        // Every early return below leaves m_attached false, so Tick does nothing and the module is
        // inert.
        if (!context.TryGetPort<LanriZo.Net.ITransportPort>(out m_transport) || m_transport is null)
        {
            ModLog.Warn("[ZalneRex][voice] No transport port -> voice module disabled");
            return;
        }

        // The listener↔host decision comes ONLY from the authoritative
        // control port — never inferred from transport disposal.
        if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control is null)
        {
            ModLog.Warn("[ZalneRex][voice] No transport control port (ITransportControlPort) -> cannot decide主机/客户端，语音不启用（不猜方向）");
            return;
        }

        // Register through the per-module registry session.
        if (context.TryGetPort<LanriZo.Net.IMessageRegistryPort>(out m_messages) && m_messages is not null)
        {
            try
            {
                // Registration happens before the transport events are subscribed. A throw here
                // therefore leaves nothing to unhook.
                m_messages.Registry.RegisterModule(this);
            }
            catch (Exception ex)
            {
                global::Engine.Log.Error($"[ZalneRex][voice] 注册语音消息失败：{ex.GetType().Name} {ex.Message} → 语音不启用");
                return;
            }
        }
        else
        {
            ModLog.Warn("[ZalneRex][voice] No message registry (IMessageRegistryPort) -> 收不到任何语音消息，语音不启用");
            return;
        }

        // Subscribed only after every port and the registry are in place. Detach unsubscribes both
        // handlers.
        m_transport.ClientJoined += OnClientJoined;
        m_transport.ClientLeft += OnClientLeft;
        m_attached = true;

        // Not a failure at this point. Tick later turns session voice off with reason no-playback
        // if the context is still missing while connected as a client.
        if (!m_audio.IsPlaybackAvailable)
        {
            // Advisory only: playback is bound to a live multiplayer audio context that may
            // not exist until a session starts.
            ModLog.Info($"[ZalneRex][voice] playback context unavailable at attach (no multiplayer session): {m_audio.Describe()}");
        }

        ModLog.Info($"[ZalneRex][voice] Ready: {m_options.Describe()} · {VoiceFormat.SampleRate} Hz mono16 · "
            + $"{VoiceProfiles.Describe(m_options.Quality)} · {m_audio.Describe()}");
    }

    public void Register(MessageRegistry registry)
    {
        if (registry is null)
        {
            throw new ArgumentNullException(nameof(registry));
        }

        // Idempotent: drop any stale subscription from this module before
        // (re)adding the fixed 85–90 VOICE_* range.
        registry.UnregisterOwner(ModuleId);
        registry.Register(
            85,
            LanriZo.Protocol.Voice.VoicePacket.Parser,
            new DelegateMessageHandler<LanriZo.Protocol.Voice.VoicePacket>(OnVoicePacket),
            ModuleId);
        registry.Register(
            86,
            LanriZo.Protocol.Voice.VoiceState.Parser,
            new DelegateMessageHandler<LanriZo.Protocol.Voice.VoiceState>(OnVoiceState),
            ModuleId);
        registry.Register(
            87,
            LanriZo.Protocol.Voice.VoiceRoster.Parser,
            new DelegateMessageHandler<LanriZo.Protocol.Voice.VoiceRoster>(OnVoiceRoster),
            ModuleId);
        registry.Register(
            88,
            LanriZo.Protocol.Voice.VoiceMuteRequest.Parser,
            new DelegateMessageHandler<LanriZo.Protocol.Voice.VoiceMuteRequest>(OnVoiceMuteRequest),
            ModuleId);
        registry.Register(
            89,
            LanriZo.Protocol.Voice.VoiceMuteResult.Parser,
            new DelegateMessageHandler<LanriZo.Protocol.Voice.VoiceMuteResult>(OnVoiceMuteResult),
            ModuleId);
        registry.Register(
            90,
            LanriZo.Protocol.Voice.VoiceControl.Parser,
            new DelegateMessageHandler<LanriZo.Protocol.Voice.VoiceControl>(OnVoiceControl),
            ModuleId);
    }

    public void Detach(ModuleDetachReason reason)
    {
        // Captured before teardown so the offline log shows the state the module was in when it
        // detached.
        var before = StatusLine();
        // Releases the microphone and closes every device stream before the tables that reference
        // them are cleared.
        StopPipeline();
        m_voiceOn = false;
        m_voiceRequested = false;
        m_permissionPending = false;
        if (m_transport is not null)
        {
            m_transport.ClientJoined -= OnClientJoined;
            m_transport.ClientLeft -= OnClientLeft;
        }

        // Registry cleanup is idempotent and safe to repeat after a partial
        // attach failure.
        if (m_messages is not null)
        {
            try
            {
                // Runs even when Attach failed partway. An unregister that throws is ignored
                // because there is nothing left to remove.
                m_messages.Registry.UnregisterOwner(ModuleId);
            }
            catch (Exception)
            {
                // Already removed / never registered.
            }

            m_messages = null;
        }
        m_roster.Clear();
        m_muteTable.Clear();
        m_mutedSpeakers.Clear();
        m_lastSequence.Clear();
        m_rejectedFormats.Clear();
        m_streams.Clear();
        m_attached = false;
        ModLog.Info($"[ZalneRex][voice] Offline ({reason}）：{before}");
    }

    /// <summary>
    /// Per-tick entry.
    /// Drives capture/VAD into encode/send, pumps platform events, drains the
    /// ring, and reports a structured status line at a bounded log cadence.
    /// </summary>
    public void Tick(in ModuleTickContext tick)
    {
        if (!m_attached)
        {
            return;
        }

        // tick.Now is in seconds. For example, 12.3456 s becomes 12345 ms. Every timer in the
        // module compares against this value.
        m_nowMs = (long)(tick.Now * 1000.0);
        m_micMeter.Advance(m_nowMs);
        // Keeps the counters' quality label in step with live option changes, even while
        // disconnected.
        if (m_counters.Quality != m_options.Quality)
        {
            m_counters.SetQuality(m_options.Quality);
        }

        var connected = m_transport is not null && m_transport.IsConnected;
        var hosting = m_control is not null && m_control.IsHosting;
        // A change in either the link or the role resets all route state. A host that becomes a
        // client, or the reverse, is handled like a reconnect.
        if (connected != m_wasConnected || hosting != m_hosting)
        {
            OnConnectionChanged(connected, hosting);
        }

        if (!connected)
        {
            // Rates and periodic logs keep running while disconnected, so the summary can still
            // report an active permission prompt or voice state.
            UpdateRatesAndLogs();
            return;
        }

        // Quality can change while connected. Existing capture remains;
        // subsequent frames use the new codec and receivers decode by packet format.
        if (m_lastSentQuality != (int)m_options.Quality)
        {
            m_lastSentQuality = (int)m_options.Quality;
            SendVoiceState(force: true);
            ModLog.Info($"[ZalneRex][voice] Codec profile switched -> {VoiceProfiles.Describe(m_options.Quality)}");
        }

        // Drained every connected tick so a permission grant can turn voice on by the next
        // EnsureCapture.
        PumpPermissionResult();

        // A client without a playback context would otherwise just see a silent
        // "no audio" with voice stuck reported as active. Surface it as an explicit
        // state instead: stop the pipeline and keep a visible reason.
        if (!m_audio.IsPlaybackAvailable && !m_hosting && m_sessionVoiceEnabled)
        {
            m_sessionVoiceEnabled = false;
            m_sessionVoiceReason = "no-playback";
            m_counters.NoteNoPlayback();
            StopPipeline();
            SendVoiceState(force: true);
            global::Engine.Log.Error($"[ZalneRex][voice] 播放上下文不可用 → 本端语音关闭（reason=no-playback）；这不是静默降级：HUD 与日志都会一直显示该原因");
        }

        // Order matters. The port is pumped first, then capture is started or stopped, then frames
        // are drained, then playback is submitted. Nothing here runs while the session is
        // disabled.
        if (m_options.Enabled && m_sessionVoiceEnabled)
        {
            m_audio.Pump();
            EnsureCapture();
            PumpCapture();
            PumpPlayback();
        }
        else
        {
            EnsureCapture();
        }

        // The host's own mic row mirrors local capture state.
        if (m_hosting && m_roster.TryGet(0, out var self) && self.MicEnabled != m_captureActive)
        {
            m_roster.SetHostMic(m_captureActive);
            m_rosterDirty = true;
        }

        if (m_hosting && m_roster.TryGet(0, out var hostSelf)
            && hostSelf.Format != (int)m_options.Quality)
        {
            m_roster.SetHostFormat((int)m_options.Quality);
            m_rosterDirty = true;
        }

        // Unforced: a state goes out only when its fingerprint changes or the 5 s beacon is due.
        // The call returns immediately on the host.
        SendVoiceState(force: false);
        // At most one roster broadcast per tick, however many changes set the dirty flag.
        if (m_hosting && m_rosterDirty)
        {
            m_rosterDirty = false;
            BroadcastRoster();
        }

        UpdateRatesAndLogs();
    }

    /// <summary>One structured, additive status line for HUD/debug.</summary>
    public string StatusLine()
    {
        return $"voice: {(m_hosting ? "host" : "client")} connected={(m_wasConnected ? "yes" : "no")} "
            + $"session={(m_sessionVoiceEnabled ? "on" : $"off({m_sessionVoiceReason})")} "
            + $"voice={(m_voiceOn ? "on" : "off")} permission={m_permissionState}{(m_permissionPending ? "(pending)" : "")}"
            + $"{(m_permissionDetail.Length > 0 ? $"({m_permissionDetail})" : "")} "
            + $"capture={m_captureStatus}{(m_captureReason.Length > 0 ? $"({m_captureReason})" : "")} "
            + $"talking={(m_talking ? "yes" : "no")} streams={m_streams.Count} muted={m_mutedSpeakers.Count} "
            + $"bars={MicLevelBars}/{5} {m_micMeter.Describe()} "
            + $"meterFramesNotPushed={m_micWindow.FramesNotPushed} meterPushedWithoutCapture={m_micWindow.PushedWithoutCapture} "
            + $"{m_counters.Describe()} · {m_roster.Describe()}";
    }

    public string Describe() => StatusLine() + " · audio=" + m_audio.Describe();

    /// <summary>Reset route state on a connection change. The listener↔host
    /// decision comes from the authoritative control port ONLY. A lost link
    /// still turns voice OFF and releases the microphone.</summary>
    private void OnConnectionChanged(bool connected, bool hosting)
    {
        // Everything below is reset whether the link came up or went down. Voice is always OFF
        // afterwards and permission state is kept.
        m_wasConnected = connected;
        m_hosting = hosting;
        StopPipeline();
        m_roster.Clear();
        m_muteTable.Clear();
        m_mutedSpeakers.Clear();
        m_lastSequence.Clear();
        m_rejectedFormats.Clear();
        m_sequence = 0;
        m_packetStartPending = false;
        m_lastSentState = null;
        m_lastSentQuality = (int)m_options.Quality;
        m_nextVoiceStateMs = 0;
        m_acknowledgedStates.Clear();
        m_rosterDirty = false;
        m_muteAll = false;
        m_voiceOn = false;
        m_voiceRequested = false;
        m_permissionPending = false;
        m_voiceNotice = string.Empty;
        m_captureStatus = "off";
        m_captureReason = string.Empty;

        if (!connected)
        {
            ModLog.Info("[ZalneRex][voice] Connection lost -> voice auto-OFF, capture stopped / microphone released, 播放流与名册已清空");
            return;
        }

        // The transport is non-null here, because connected can only be true when m_transport
        // exists.
        m_localClientId = m_transport!.LocalClientId;
        m_sessionVoiceEnabled = m_options.Enabled;
        m_sessionVoiceReason = string.Empty;
        m_captureStatus = "off";
        m_captureReason = string.Empty;
        m_nextCaptureAttemptMs = 0;
        if (m_hosting)
        {
            // The host enters itself as client 0. If no name provider was given, it uses "Host".
            m_roster.SetHost(m_localName is not null ? m_localName() : "Host");
            m_roster.SetHostMic(false);
            m_roster.SetHostFormat((int)m_options.Quality);
            m_rosterDirty = true;
        }

        ModLog.Info($"[ZalneRex][voice] Connection established: role={(m_hosting ? "host" : "client")} localClientId={m_localClientId} · "
            + $"语音输入默认 OFF（按 U 或点 HUD 的 VOICE 打开）" + (m_permissionGranted ? " · 本会话录音权限已授权" : "") + $" · {m_roster.Describe()}");
    }

    private void OnClientJoined(int clientId, string name, string? identity, bool rejoin)
    {
        // Only the host tracks joins. Id 0 and negative ids are not real remote clients.
        if (!m_hosting || clientId <= 0)
        {
            return;
        }

        // Unsupported until the client announces itself via VoiceState.
        m_roster.Upsert(clientId, name, supported: false, micEnabled: false);
        // Clears any sequence left from an earlier session so a rejoining client's restarted
        // counter is not dropped as late.
        m_lastSequence.Remove(clientId);
        m_rosterDirty = true;
        ModLog.Info($"[ZalneRex][voice] Player client joined: {clientId} name=\"{name}\" → 等待 VoiceState（未声明支持前不会收到语音包）");
    }

    private void OnClientLeft(int clientId, string reason)
    {
        if (!m_hosting || clientId <= 0)
        {
            return;
        }

        m_roster.Remove(clientId);
        // The client is removed both as a listener and as a speaker, so no mute entry refers to it
        // any more.
        m_muteTable.RemoveListener(clientId);
        m_muteTable.RemoveSpeaker(clientId);
        m_lastSequence.Remove(clientId);
        RemoveStream(clientId);
        m_acknowledgedStates.Remove(clientId);
        m_rejectedFormats.Remove(clientId);
        m_rosterDirty = true;
        ModLog.Info($"[ZalneRex][voice] Player client left: {clientId} reason={reason} → 名册 / 静音表 / jitter 已清");
    }

    private void BroadcastRoster()
    {
        if (!m_hosting)
        {
            return;
        }

        var peers = m_roster.Snapshot();
        var roster = new LanriZo.Protocol.Voice.VoiceRoster
        {
            Revision = ++m_rosterRevision,
        };
        for (var i = 0; i < peers.Length; i++)
        {
            // Only the host row and supported clients are listed. Unsupported peers stay hidden.
            if (peers[i].ClientId == 0 || peers[i].Supported)
            {
                roster.Peers.Add(new LanriZo.Protocol.Voice.VoicePeer
                {
                    ClientId = peers[i].ClientId,
                    Name = peers[i].Name ?? string.Empty,
                    Supported = peers[i].Supported,
                    MicEnabled = peers[i].MicEnabled,
                });
            }
        }

        // Serialized once and reused for every recipient.
        var payload = roster.ToByteArray();
        var wire = VoicePacketPolicy.WireBytes(payload.Length);
        for (var i = 0; i < peers.Length; i++)
        {
            var peer = peers[i];
            // Sent only to supported remote clients. The host itself and unsupported joiners are
            // skipped.
            if (peer.ClientId <= 0 || !peer.Supported)
            {
                continue;
            }

            // The host owns the roster, but every supporting client must learn
            // about every other supporting client.
            if (m_transport!.TrySendTo(peer.ClientId, LanriZo.Protocol.MessageType.VoiceRoster, payload))
            {
                m_counters.NoteControl(wire);
            }
            else
            {
                m_counters.NoteSendFailure();
            }
        }
    }

    // ==== capture ======================================================

    private void EnsureCapture()
    {
        // Any of the three gates being off stops the hardware and blanks the meter. The status
        // reads "off" only when the user's switch is off, so a session or config reason is not
        // overwritten.
        if (!m_options.Enabled || !m_sessionVoiceEnabled || !m_voiceOn)
        {
            if (m_audio.IsCapturing)
            {
                m_audio.StopCapture();
            }

            m_captureActive = false;
            m_micMeter.Reset();
            if (!m_voiceOn)
            {
                m_captureStatus = "off";
            }

            return;
        }

        // Where the platform requires runtime authorization, voice stays OFF and
        // no microphone is touched before the permission is granted.
        if (m_audio.IsPermissionRequired && !m_permissionGranted)
        {
            if (m_audio.IsCapturing)
            {
                m_audio.StopCapture();
            }

            m_captureActive = false;
            m_micMeter.Reset();
            m_captureStatus = "permission-required";
            return;
        }

        // The hardware may already be running, for example after a reconnect with no stop. Adopt
        // it rather than reopening.
        if (m_audio.IsCapturing)
        {
            m_captureActive = true;
            if (m_captureStatus != "capturing")
            {
                m_captureStatus = "capturing";
            }

            return;
        }

        // Backoff after a failure. For example, a no-device failure at 20000 ms blocks retries
        // until 25000 ms.
        if (m_nextCaptureAttemptMs != 0 && m_nowMs < m_nextCaptureAttemptMs)
        {
            return;
        }

        if (!m_audio.TryStartCapture(out var failure, out var reason))
        {
            m_captureActive = false;
            m_captureReason = reason ?? "unknown";
            switch (failure)
            {
                case VoiceCaptureFailure.NoPermission:
                    m_captureStatus = "no-permission";
                    m_counters.NoteNoPermission();
                    m_voiceOn = false;
                    m_permissionGranted = false;
                    m_permissionState = VoicePermissionState.Denied;
                    m_voiceNotice = "mic permission lost — press U to retry";
                    // A denial also switches voice OFF, so a retry needs a new U press as well as
                    // this delay running out.
                    m_nextCaptureAttemptMs = m_nowMs + 15_000; // do not hammer a denied permission
                    LogProblem("capture-no-permission", $"语音采集没有权限（Android 需要 RECORD_AUDIO 声明 + 运行时授权）：{m_captureReason} → 语音保持关闭，再按 U 重新请求");
                    break;
                case VoiceCaptureFailure.NoDevice:
                    m_captureStatus = "no-device";
                    m_counters.NoteNoDevice();
                    m_nextCaptureAttemptMs = m_nowMs + 5_000;
                    LogProblem("capture-no-device", $"没有可用的录音设备：{m_captureReason} → 每 5 s 重试");
                    break;
                case VoiceCaptureFailure.Busy:
                    m_captureStatus = "busy";
                    m_nextCaptureAttemptMs = m_nowMs + 5_000;
                    LogProblem("capture-busy", $"录音设备打开失败：{m_captureReason}");
                    break;
                default:
                    m_captureStatus = "disabled";
                    m_nextCaptureAttemptMs = m_nowMs + 5_000;
                    LogProblem("capture-disabled", $"语音采集未启动：{m_captureReason}");
                    break;
            }

            // Forced, so the host roster learns straight away why this client's mic is not live.
            SendVoiceState(force: true);
            return;
        }

        m_captureActive = true;
        m_captureStatus = "capturing";
        m_captureReason = string.Empty;
        m_nextCaptureAttemptMs = 0;
        // Fresh capture starts with an empty ring, pre-roll, VAD and packetizer, so audio from
        // before the stop never leaks into the new session.
        m_captureRingCount = 0;
        m_preRollCount = 0;
        m_vad.Reset();
        m_micMeter.Reset();
        m_packetizer.Reset();
        m_talking = false;
        m_packetStartPending = false;
        if (m_hosting)
        {
            m_roster.SetHostMic(true);
            m_rosterDirty = true;
        }

        ModLog.Info($"[ZalneRex][voice] Capture started ({VoiceFormat.SampleRate} Hz mono16，VAD 挂起 {m_options.VadHangoverFrames * VoiceFormat.VadFrameMs} ms，档位 {VoiceProfiles.Name(m_options.Quality)}）");
        SendVoiceState(force: true);
    }

    /// <summary>Drain the capture ring into 20 ms VAD + codec frames.</summary>
    private void PumpCapture()
    {
        if (!m_captureActive)
        {
            return;
        }

        // At most 1280 samples are read per tick. Anything the platform holds beyond that is left
        // for later ticks.
        var read = m_audio.ReadSamples(m_captureScratch, 0, m_captureScratch.Length, out var failure);
        if (failure is not null)
        {
            // Explicit failure: stop sending and schedule one controlled retry;
            // capture is never left silently half-alive.
            m_captureActive = false;
            m_captureStatus = "read-failed";
            m_captureReason = failure;
            m_micMeter.Reset();
            m_audio.StopCapture();
            m_nextCaptureAttemptMs = m_nowMs + 5_000;
            LogProblem("capture-read", $"语音采集读取失败：{failure} → 5 s 后重开");
            SendVoiceState(force: true);
            return;
        }

        for (var i = 0; i < read; i++)
        {
            // Before each sample is appended, a full ring drops 2000 samples (250 ms) and shifts
            // the rest down. The ring never exceeds 8000.
            if (m_captureRingCount >= m_captureRing.Length)
            {
                // Bounded: drop the oldest quarter on pathological growth.
                var drop = m_captureRing.Length / 4;
                Array.Copy(m_captureRing, drop, m_captureRing, 0, m_captureRingCount - drop);
                m_captureRingCount -= drop;
                m_counters.NoteCaptureDropped(drop);
            }

            m_captureRing[m_captureRingCount++] = m_captureScratch[i];
        }

        // Bound per-tick work: the ring holds at most one second of frames.
        while (m_captureRingCount >= VoiceFormat.FrameSamples)
        {
            Array.Copy(m_captureRing, 0, m_frameScratch, 0, VoiceFormat.FrameSamples);
            Array.Copy(m_captureRing, VoiceFormat.FrameSamples, m_captureRing, 0, m_captureRingCount - VoiceFormat.FrameSamples);
            m_captureRingCount -= VoiceFormat.FrameSamples;
            m_counters.NoteCaptureFrame();
            ProcessCapturedFrame();
        }
    }

    private void ProcessCapturedFrame()
    {
        // Classified on every frame, even when gated, so the hangover state and mic level stay
        // current.
        var cls = m_vad.Classify(m_frameScratch, 0, VoiceFormat.FrameSamples);
        m_micLevel = m_vad.LastLevel;
        // Push only while the local mic is visibly live. Push-to-talk/VAD gates below still
        // own sending and channel state; this is a display-state guard only.
        if (m_voiceOn && m_captureActive)
        {
            // The window is credited only when the meter actually accepted the push. A rejected
            // push is left to Reconcile.
            var framesBeforePush = m_micMeter.Frames;
            m_micMeter.Push(m_micLevel, m_nowMs);
            if (m_micMeter.Frames > framesBeforePush)
            {
                m_micWindow.Add(m_micLevel, m_micMeter.Level, m_micMeter.Bars);
            }
        }
        else
        {
            m_micWindow.NoteSkipped();
        }

        // Open mic while voice is ON, unless push-to-talk gates it.
        var gated = m_options.PushToTalk && !IsPttActive;
        if (gated)
        {
            if (cls != VoiceFrameClass.Silence)
            {
                m_counters.NotePttBlocked();
            }

            EndTalkIfNeeded();
            // Gated and silent frames both feed pre-roll, so two frames (40 ms) are ready when
            // talking begins.
            StorePreRoll();
            return;
        }

        if (cls == VoiceFrameClass.Silence)
        {
            m_counters.NoteSilenceSkipped();
            EndTalkIfNeeded();
            StorePreRoll();
            return;
        }

        // Speech onset replays the buffered pre-roll before the current frame. The first packet
        // therefore carries the TALK_START flag and the lead-in audio.
        if (!m_talking)
        {
            m_talking = true;          // sustained by the hangover classifier
            m_packetStartPending = true;
            m_counters.NoteStartTalk();
            for (var i = 0; i < m_preRollCount; i++)
            {
                PushFrame(m_preRoll, i * VoiceFormat.FrameSamples);
            }

            m_preRollCount = 0;
        }

        PushFrame(m_frameScratch, 0);
    }

    private void StorePreRoll()
    {
        // With the buffer full, the older frame is dropped and the newer one shifted into slot 0.
        // The buffer keeps the last two frames.
        if (m_preRollCount >= VoiceFormat.VadPreRollFrames)
        {
            Array.Copy(m_preRoll, VoiceFormat.FrameSamples, m_preRoll, 0, VoiceFormat.FrameSamples);
            m_preRollCount = 1;
        }

        Array.Copy(m_frameScratch, 0, m_preRoll, m_preRollCount * VoiceFormat.FrameSamples, VoiceFormat.FrameSamples);
        m_preRollCount++;
    }

    private void PushFrame(short[] pcm, int offset)
    {
        // The packetizer signals a full 320-sample packet after two frames. Its buffer is sent and
        // then reset.
        if (m_packetizer.Push(pcm, offset, VoiceFormat.FrameSamples))
        {
            SendPacket(m_packetizer.Buffer, m_packetStartPending, talkEnd: false);
            // Only the first packet of a talk spurt carries TALK_START.
            m_packetStartPending = false;
            m_packetizer.Reset();
        }
    }

    private void EndTalkIfNeeded()
    {
        if (!m_talking)
        {
            return;
        }

        m_talking = false;
        // Flush a partial packet with TALK_END.
        if (m_packetizer.FlushPadded() > 0)
        {
            SendPacket(m_packetizer.Buffer, m_packetStartPending, talkEnd: true);
            m_counters.NoteEndTalk();
        }

        m_packetizer.Reset();
        m_packetStartPending = false;
    }

    private void SendPacket(short[] pcm, bool talkStart, bool talkEnd)
    {
        // 60 packets/s/client mic cap — excess is dropped here.
        if (m_nowMs - m_lastSendWindowMs >= 1000)
        {
            m_lastSendWindowMs = m_nowMs;
            m_sentInWindow = 0;
        }

        if (m_sentInWindow >= 60)
        {
            m_counters.NoteQueueDropped();
            return;
        }

        // The slot is used before encoding, so packets that fail to encode still count toward the
        // 60.
        m_sentInWindow++;
        var quality = m_options.Quality;
        var encodedExpected = VoiceFormat.EncodedBytes(quality);
        if (!VoiceCodec.TryEncode(
                quality,
                pcm,
                0,
                VoiceFormat.PacketSamples,
                m_encodeBuffer,
                0,
                out var written,
                out var reason)
            || written != encodedExpected)
        {
            m_counters.NoteEncodeFail();
            LogProblem("encode", $"语音编码失败（档位 {VoiceProfiles.Name(quality)}）：{reason ?? $"voice-encode-written-{written}/{encodedExpected}"}");
            return;
        }

        m_sequence++;
        // After the int wraps, the sequence restarts at 1 instead of 0 or a negative value.
        if (m_sequence <= 0)
        {
            m_sequence = 1;
        }

        var packet = new LanriZo.Protocol.Voice.VoicePacket
        {
            // Placeholder only: the host rebuilds relayed packets with the
            // transport-verified ClientId (see HandleHostPacket).
            SourceClientId = 0,
            Sequence = (uint)m_sequence,
            Flags = VoicePacketPolicy.BuildFlags(talkStart, talkEnd),
            Format = VoiceProfiles.WireId(quality),
            Data = Google.Protobuf.ByteString.CopyFrom(m_encodeBuffer, 0, written),
        };
        var payload = packet.ToByteArray();
        var wire = VoicePacketPolicy.WireBytes(payload.Length);
        // The host sends its own voice directly to listeners. A client sends to the host, which
        // relays it.
        if (m_hosting)
        {
            SendHostOwnPacket(payload, wire);
        }
        else
        {
            SendClientPacket(payload, wire);
        }
    }
}
