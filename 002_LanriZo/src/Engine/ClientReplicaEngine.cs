/*
 * Connects three ports to the game engine: cell edits, world-info replication and random-generator
 * state replication. Edit requests go to a ClientEditAuthority, which reads and writes cells
 * through a BridgeEditWorld wrapper around the same TerrainBridge that the direct read and apply
 * calls use. On the host, TryCaptureHost reads the clock, time of day, whitelisted world settings,
 * weather and the last lightning strike into a WorldInfoSnapshot. On the client, ApplyClient
 * writes a received snapshot back, using flip detection and drift tolerances so that weather is
 * not rewritten on every snapshot. Random states arrive through ApplyClientStates and are written
 * later by PumpApply, at most once for each Project. Private engine members are read and written
 * by reflection through Member and SetMember.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Game;
using GameEntitySystem;
using Engine;
using LanriZo.Modules;
using LanriZo.Terrain;
using LanriZo.Net;
using LanriZo.Protocol.Authority;

namespace LanriZo.Engine
{
    /// <summary>
    /// One instance serves both host and client roles. Which methods get called depends on the
    /// side: TryCaptureHost and CaptureHostStates run on the host, and ApplyClient,
    /// ApplyClientStates and PumpApply run on the client.
    /// </summary>
    public sealed class ClientReplicaEngine : IClientEditPort, IWorldInfoPort, IRandomStatePort
    {
        /// <summary>
        /// Returns false when the client's loaded area is unknown. In that case TryGetClientRange
        /// reports false with all outputs set to zero.
        /// </summary>
        public delegate bool ClientRangeResolver(int clientId, out int centerChunkX, out int centerChunkZ, out int radiusChunks);

        private readonly TerrainBridge m_bridge;
        private readonly ClientEditAuthority m_authority;
        private readonly InteractionReachGate m_reachGate;
        /// <summary>
        /// Never zero, because the constructor replaces a zero result with 1. ApplyClientStates
        /// treats seed 0 as "no data", so zero must not be used.
        /// </summary>
        private readonly int m_sessionSeed;
        private ClientRangeResolver m_rangeResolver;
        /// <summary>
        /// Latched on the host from the first capture that sees positive elapsed time. Every later
        /// snapshot then carries the same InitialGameTime.
        /// </summary>
        private double m_initialGameTime;
        /// <summary>
        /// Counts ApplyClient calls that got past the null checks, including calls where individual
        /// field writes failed.
        /// </summary>
        private long m_worldInfoApplied;
        private long m_lastHostWeatherLogMs;
        /// <summary>
        /// Counts failed reflective writes to weather fields, and also failed writes to
        /// GameTimeFactor.
        /// </summary>
        private long m_weatherFieldFailures;
        private long m_settingsFieldFailures;
        /// <summary>
        /// Shared by ApplyWeather and ReconcileWeatherDrift, so only one weather warning is logged
        /// for the whole lifetime of the engine.
        /// </summary>
        private bool m_weatherFailureLogged;
        /// <summary>
        /// The project whose weather was last initialised. When GameManager.Project changes,
        /// ApplyWeather does a full rewrite instead of edge handling.
        /// </summary>
        private GameEntitySystem.Project m_weatherProject;
        /// <summary>
        /// The host's started flags from the previous applied snapshot. A rising or falling edge is
        /// detected by comparing against these two values.
        /// </summary>
        private bool m_lastPrecipStarted;
        private bool m_lastFogStarted;
        /// <summary>
        /// Seed and states pushed by the host. PumpApply writes them into subsystems later, when a
        /// project exists.
        /// </summary>
        private int m_pendingRandomSeed;
        private Dictionary<string, long> m_pendingRandomStates;
        /// <summary>
        /// The project that last received the pending states. Setting it to null forces PumpApply
        /// to write again.
        /// </summary>
        private GameEntitySystem.Project m_randomAppliedProject;
        private long m_randomAppliedFields;
        private long m_randomMissingFields;
        private long m_randomApplyRuns;
        private bool m_randomApplyFailureLogged;
        /// <summary>
        /// The host-side revision. It starts at -1, so the first capture that reads a strike moves
        /// it to 0.
        /// </summary>
        private int m_lastLightningRevision = -1;
        /// <summary>
        /// The client-side revision of the last strike that was fully written. It also starts at
        /// -1, so the host's first revision 0 is always applied.
        /// </summary>
        private int m_lastAppliedLightningRevision = -1;
        /// <summary>
        /// Holds the host's "x,y,z|time" key while capturing, and the plain "x,y,z" of the last
        /// applied strike on the client.
        /// </summary>
        private string m_lastLightningPosition = string.Empty;
        /// <summary>
        /// Stays -1 until BlocksManager reports a positive block count. EnsureBlockCount then
        /// caches that count and passes it to the authority.
        /// </summary>
        private int m_blockCount = -1;

        public ClientReplicaEngine(TerrainBridge bridge, InteractionReachGate reachGate)
        {
            m_bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            m_reachGate = reachGate ?? throw new ArgumentNullException(nameof(reachGate));
            // The authority never holds the bridge directly. It only sees the narrow
            // IEditAuthorityWorld view, and it receives the same reach gate that this class was
            // given.
            m_authority = new ClientEditAuthority(new BridgeEditWorld(bridge));
            m_authority.ReachGate = m_reachGate;
            // Mixes the UTC tick count with the process tick count, so sessions started at
            // different moments get different seeds. The unchecked cast keeps only the low 32
            // bits.
            int seed = unchecked((int)(DateTime.UtcNow.Ticks ^ (Environment.TickCount * 2654435761L)));
            if (seed == 0) seed = 1;
            m_sessionSeed = seed;
        }

        // ----- reach -----

        public float LocalReach { get { return EngineReach.LocalReach(); } }

        /// <summary>
        /// Unlike the other setters here, this one rejects null. The authority needs player
        /// positions in order to check reach.
        /// </summary>
        public void SetPlayerPositionResolver(ClientEditAuthority.ClientEditPositionResolver resolver)
        {
            if (resolver == null) throw new ArgumentNullException(nameof(resolver));
            m_authority.PlayerPositions = resolver;
        }

        /// <summary>
        /// Null is allowed here. It makes every later TryGetClientRange call return false.
        /// </summary>
        public void SetRangeResolver(ClientRangeResolver resolver) { m_rangeResolver = resolver; }

        public void SetFurnitureValueValidator(Func<int, int, bool> validator) { m_authority.FurnitureValueValidator = validator; }

        public void SetToolLevelResolver(ClientEditAuthority.ClientToolLevelResolver resolver) { m_authority.ToolLevels = resolver; }

        public EditDropLedger DropLedger { get { return m_authority.Drops; } }

        /// <summary>
        /// Subscriptions are forwarded straight to the bridge's ClientCellEdited event. This class
        /// keeps no handler list of its own.
        /// </summary>
        public event Action<ClientCellEdit> LocalEditCaptured
        {
            add { m_bridge.ClientCellEdited += value; }
            remove { m_bridge.ClientCellEdited -= value; }
        }


        // ----- IClientEditPort view -----

        public bool IsClientReplica { get { return m_bridge.ClientReplica; } }

        public bool TryReadCell(int x, int y, int z, out int contents, out int data)
        { return m_bridge.TryReadCell(x, y, z, out contents, out data); }

        public bool IsChunkLoaded(int chunkX, int chunkZ) { return m_bridge.IsChunkLoaded(chunkX, chunkZ); }

        /// <summary>
        /// Host-originated edits skip ClientEditAuthority and its checks, and go straight to the
        /// bridge's TryApplyHostChange.
        /// </summary>
        public bool TryApplyHostEdit(int clientId, int x, int y, int z, int contents, int data, int toolLevel, bool hasToolLevel,
            out EditApplyOutcome outcome, out string reason)
        {
            return m_bridge.TryApplyHostChange(clientId, x, y, z, contents, data, toolLevel, hasToolLevel, out outcome, out reason);
        }

        public bool TryApplyReplicaValue(int x, int y, int z, int contents, int data)
        {
            return m_bridge.TryApplyReplicaValue(x, y, z, contents, data);
        }

        public bool TryGetClientRange(int clientId, out int centerChunkX, out int centerChunkZ, out int radiusChunks)
        {
            // The outputs are zeroed first because a null resolver short-circuits the && and would
            // otherwise leave them unassigned.
            centerChunkX = 0; centerChunkZ = 0; radiusChunks = 0;
            return m_rangeResolver != null && m_rangeResolver(clientId, out centerChunkX, out centerChunkZ, out radiusChunks);
        }

        public ClientEditDecision HandleEditRequest(int clientId, byte[] payload, bool isPlayerPeer,
            bool hasRange, int centerChunkX, int centerChunkZ, int radiusChunks)
        {
            // The block count and creative flag are refreshed before every request because Handle
            // reads them. Running them after Handle would judge the request against stale values.
            EnsureBlockCount();
            m_authority.HostWorldCreative = EngineReach.IsCreative(GameManager.Project);
            ClientEditDecision decision = m_authority.Handle(clientId, payload, isPlayerPeer,
                hasRange, centerChunkX, centerChunkZ, radiusChunks);
            MaybeLogDropSummary();
            return decision;
        }

        /// <summary>
        /// Same flow as the byte[] overload, for a request that has already been decoded.
        /// </summary>
        public ClientEditDecision HandleEditRequest(int clientId, CellEditRequest request, bool isPlayerPeer,
            bool hasRange, int centerChunkX, int centerChunkZ, int radiusChunks)
        {
            EnsureBlockCount();
            m_authority.HostWorldCreative = EngineReach.IsCreative(GameManager.Project);
            ClientEditDecision decision = m_authority.Handle(clientId, request, isPlayerPeer,
                hasRange, centerChunkX, centerChunkZ, radiusChunks);
            MaybeLogDropSummary();
            return decision;
        }

        private void MaybeLogDropSummary()
        {
            // The ledger is given the current tick and decides on its own whether a summary is
            // due. Nothing is logged when TryTakeSummary returns false.
            if (m_authority.Drops.TryTakeSummary(Environment.TickCount64, out string summary))
            {
                ModLog.VerboseInfo(summary);
            }
        }

        public string EditStats { get { return m_authority.Describe(); } }
        public string CaptureStats { get { return m_bridge.ClientCaptureStats; } }

        public void ResetEditClient(int clientId) { m_authority.ResetClient(clientId); }


        private void EnsureBlockCount()
        {
            // Once a positive count is cached the check returns at once. A zero count or an
            // exception leaves it at -1, so the next request tries again.
            if (m_blockCount > 0) return;
            try
            {
                int count = BlocksManager.Blocks == null ? 0 : BlocksManager.Blocks.Length;
                if (count > 0) { m_blockCount = count; m_authority.BlockCount = count; }
            }
            catch (Exception) { m_blockCount = -1; }  // Engine static may not be available.
        }

        // WorldInfo channel: the host captures a snapshot of the running world; the client writes a received
        // snapshot into its own project clock/settings/weather.
        public long AppliedCount { get { return m_worldInfoApplied; } }

        /// <summary>
        /// Returns false, with snapshot set to null, when there is no project or no
        /// SubsystemGameInfo. The other missing subsystems only cause default values.
        /// </summary>
        public bool TryCaptureHost(out WorldInfoSnapshot snapshot)
        {
            snapshot = null;
            GameEntitySystem.Project project = GameManager.Project;
            if (project == null) return false;
            SubsystemGameInfo info = project.FindSubsystem<SubsystemGameInfo>(false);
            if (info == null) return false;
            var result = new WorldInfoSnapshot();
            result.TotalElapsedGameTime = info.TotalElapsedGameTime;
            // Example: if the first capture sees 120.5, then InitialGameTime is 120.5 for the rest
            // of the session. A capture that sees 0 leaves the field unset, and the next capture
            // tries again.
            if (m_initialGameTime <= 0) m_initialGameTime = info.TotalElapsedGameTime;
            result.InitialGameTime = m_initialGameTime;
            SubsystemTimeOfDay timeOfDay = project.FindSubsystem<SubsystemTimeOfDay>(false);
            result.TimeOfDayOffset = timeOfDay != null ? timeOfDay.TimeOfDayOffset : 0.0;
            result.TimeOfDayMode = (int)info.WorldSettings.TimeOfDayMode;
            SubsystemTime time = project.FindSubsystem<SubsystemTime>(false);
            // The small margin keeps factors that are only slightly above 1 from counting as
            // accelerated. For example, 1.00005 gives false and 1.5 gives true.
            result.TimeAccelerated = time != null && time.GameTimeFactor > 1.0001f;
            result.TimeFactor = time != null ? time.GameTimeFactor : 1f;
            CaptureWeather(project, result);
            CaptureSettings(info.WorldSettings, result);
            CaptureLightning(project, result);
            snapshot = result;
            return true;
        }

        private void CaptureWeather(GameEntitySystem.Project project, WorldInfoSnapshot result)
        {
            SubsystemWeather weather = project.FindSubsystem<SubsystemWeather>(false);
            if (weather == null) return;
            result.PrecipitationStarted = weather.IsPrecipitationStarted;
            result.PrecipitationIntensity = weather.PrecipitationIntensity;
            result.FogStarted = weather.IsFogStarted;
            result.FogProgress = weather.FogProgress;
            result.FogIntensity = weather.FogIntensity;
            result.FogSeed = weather.FogSeed;
            // Host-side diagnostics, at most once every 10s.
            long hostNow = Environment.TickCount64;
            // Throttles this diagnostic to one line per 10,000 ms of process tick time, however
            // often snapshots are captured.
            if (hostNow - m_lastHostWeatherLogMs >= 10_000)
            {
                m_lastHostWeatherLogMs = hostNow;
                ModLog.VerboseInfo("[ZalneRex][fog] Host fog state: intensity=" + weather.FogIntensity.ToString("F2")
                    + " progress=" + weather.FogProgress.ToString("F3")
                    + " started=" + weather.IsFogStarted.ToString() + " seed=" + weather.FogSeed.ToString());
            }
            // Ramp durations are read from private fields; clamped to ≥0.1, defaults 3s/1s when unreadable.
            result.FogRampTime = Math.Max(0.1f, Member(weather, "m_fogRampTime", typeof(SubsystemWeather)) is float f ? f : 3f);
            result.PrecipitationRampTime = Math.Max(0.1f, Member(weather, "m_precipitationRampTime", typeof(SubsystemWeather)) is float p ? p : 1f);
        }

        // Lightning channel: the host's last strike position and time are read from private sky fields;
        // the revision counter advances whenever position or strike time change.
        private void CaptureLightning(GameEntitySystem.Project project, WorldInfoSnapshot result)
        {
            SubsystemSky sky = project.FindSubsystem<SubsystemSky>(false);
            if (sky == null) return;
            try
            {
                // If ModManager or ModParentField is null, posValue is null and the method
                // returns. The snapshot then keeps HasLightning false.
                object posValue = Program.ModManager?.ModParentField?.GetParentField<object>(sky, "m_lightningStrikePosition", typeof(SubsystemSky));
                if (!(posValue is Vector3 pos)) return;
                object strikeTimeValue = Program.ModManager?.ModParentField?.GetParentField<object>(sky, "m_lastLightningStrikeTime", typeof(SubsystemSky));
                // A missing or non-double strike time counts as 0 in the key.
                double strikeTime = strikeTimeValue is double t ? t : 0;
                // The key combines the cell coordinates with the strike time to three decimals.
                // Example: a strike in cell 10,64,-3 at 512.25 gives "10,64,-3|512.250", so a
                // second strike in the same cell at a new time still changes the key.
                int lx = Game.Terrain.ToCell(pos.X), ly = Game.Terrain.ToCell(pos.Y), lz = Game.Terrain.ToCell(pos.Z);
                string positionKey = lx.ToString(CultureInfo.InvariantCulture) + "," + ly.ToString(CultureInfo.InvariantCulture) + "," + lz.ToString(CultureInfo.InvariantCulture) + "|"
                    + strikeTime.ToString("F3", CultureInfo.InvariantCulture);
                // HasLightning is set whenever a position can be read, even if nothing new has
                // struck. The client tells old strikes from new ones by the revision number.
                result.HasLightning = true;
                result.LightningX = lx; result.LightningY = ly; result.LightningZ = lz;
                // The revision only moves when the key differs from the previous capture. Repeated
                // snapshots of the same strike therefore carry the same revision.
                if (!string.Equals(positionKey, m_lastLightningPosition, StringComparison.Ordinal))
                {
                    m_lastLightningPosition = positionKey;
                    m_lastLightningRevision++;
                }
                result.LightningRevision = m_lastLightningRevision;
            }
            catch (Exception) { }  // Engine type/field did not match → lightning omitted from the snapshot.
        }

        // Allowed list of 15 world setting fields, read and written by reflection.
        private static readonly string[] s_settings =
        {
            "TimeOfDayMode", "EnvironmentBehaviorMode", "GameMode",
            "AreSeasonsChanging", "YearDays", "TimeOfYear", "AreWeatherEffectsEnabled",
            "StartingPositionMode", "IsAdventureRespawnAllowed", "AreAdventureSurvivalMechanicsEnabled",
            "AreSupernaturalCreaturesEnabled", "IsFriendlyFireEnabled",
            "TemperatureOffset", "HumidityOffset", "SeaLevelOffset"
        };

        /// <summary>
        /// GetField with default binding finds only public fields. A name that does not exist on
        /// WorldSettings is skipped without notice.
        /// </summary>
        private static void CaptureSettings(WorldSettings settings, WorldInfoSnapshot result)
        {
            if (settings == null) return;
            for (int i = 0; i < s_settings.Length; i++)
            {
                FieldInfo field = typeof(WorldSettings).GetField(s_settings[i]);
                if (field == null) continue;
                object value = field.GetValue(settings);
                result.SetSetting(field.Name, SerializeSetting(value));
            }
        }

        /// <summary>
        /// Examples: true becomes "1", an enum whose underlying value is 2 becomes "2", and 0.5f
        /// becomes "0.5". ApplySettings parses exactly these forms back.
        /// </summary>
        private static string SerializeSetting(object value)
        {
            if (value == null) return string.Empty;
            // bool→"0"/"1"; enum→underlying Int64 invariant; numeric→invariant string.
            if (value is bool b) return b ? "1" : "0";
            if (value is Enum) return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Returns without counting when the snapshot, project or game info is missing. After that
        /// the order is: clock, time of day, settings, time factor, weather, then lightning.
        /// </summary>
        public void ApplyClient(WorldInfoSnapshot snapshot)
        {
            if (snapshot == null) return;
            GameEntitySystem.Project project = GameManager.Project;
            if (project == null) return;
            SubsystemGameInfo info = project.FindSubsystem<SubsystemGameInfo>(false);
            if (info == null) return;
            // WorldClockPolicy.NeedsSnap gets the host time, the local time and 0.35, and decides
            // whether to overwrite the local elapsed time. Otherwise the local clock keeps running
            // on its own.
            if (WorldClockPolicy.NeedsSnap(snapshot.TotalElapsedGameTime, info.TotalElapsedGameTime, 0.35))
            {
                SetMember(info, "TotalElapsedGameTime", snapshot.TotalElapsedGameTime, typeof(SubsystemGameInfo));
            }
            SubsystemTimeOfDay timeOfDay = project.FindSubsystem<SubsystemTimeOfDay>(false);
            if (timeOfDay != null) timeOfDay.TimeOfDayOffset = snapshot.TimeOfDayOffset;
            // Only values 0 to 4 are accepted. Any other value leaves the current mode.
            // TimeOfDayMode is also in s_settings, so a settings entry applied just after this
            // overrides it.
            if (snapshot.TimeOfDayMode >= 0 && snapshot.TimeOfDayMode <= 4)
                info.WorldSettings.TimeOfDayMode = (TimeOfDayMode)snapshot.TimeOfDayMode;
            ApplySettings(info.WorldSettings, snapshot);
            SubsystemTime time = project.FindSubsystem<SubsystemTime>(false);
            if (time != null)
            {
                // A zero or negative factor from the host falls back to 1. A failed write is
                // counted with the weather failures.
                float factor = snapshot.TimeFactor > 0 ? snapshot.TimeFactor : 1f;
                if (!SetMember(time, "GameTimeFactor", factor, typeof(SubsystemTime))) m_weatherFieldFailures++;
            }
            // The elapsed time is read at this point, after the possible clock snap above, and
            // ApplyWeather uses it as "now" for the ramp timestamps.
            ApplyWeather(project, snapshot, info.TotalElapsedGameTime);
            ApplyLightning(project, snapshot);
            m_worldInfoApplied++;
        }

        /// <summary>
        /// Only keys in the s_settings whitelist are written. A bool field is set to true only for
        /// exactly "1". Field types other than bool, enum, float, double and int are skipped. A
        /// parse failure is counted, and the remaining entries are still applied.
        /// </summary>
        private void ApplySettings(WorldSettings settings, WorldInfoSnapshot snapshot)
        {
            if (settings == null) return;
            for (int i = 0; i < snapshot.WorldSettings.Count; i++)
            {
                WorldSettingEntry entry = snapshot.WorldSettings[i];
                if (Array.IndexOf(s_settings, entry.Key) < 0) continue;
                FieldInfo field = typeof(WorldSettings).GetField(entry.Key);
                if (field == null) continue;
                try
                {
                    if (field.FieldType == typeof(bool)) field.SetValue(settings, entry.Value == "1");
                    else if (field.FieldType.IsEnum) field.SetValue(settings, Enum.ToObject(field.FieldType, long.Parse(entry.Value, CultureInfo.InvariantCulture)));
                    else if (field.FieldType == typeof(float)) field.SetValue(settings, float.Parse(entry.Value, NumberStyles.Float, CultureInfo.InvariantCulture));
                    else if (field.FieldType == typeof(double)) field.SetValue(settings, double.Parse(entry.Value, NumberStyles.Float, CultureInfo.InvariantCulture));
                    else if (field.FieldType == typeof(int)) field.SetValue(settings, int.Parse(entry.Value, NumberStyles.Integer, CultureInfo.InvariantCulture));
                }
                catch (Exception) { m_settingsFieldFailures++; }  // Type mismatch/field renamed → counted.
            }
        }

        // Rising edge: StartTime=now, EndTime=+inf. Falling edge: EndTime=now+ramp.
        // Only written on a started flag flip (or a new project); otherwise drift is reconciled.
        private void ApplyWeather(GameEntitySystem.Project project, WorldInfoSnapshot snapshot, double totalElapsed)
        {
            SubsystemWeather weather = project.FindSubsystem<SubsystemWeather>(false);
            if (weather == null) return;
            // The first snapshot after the engine starts or the project changes counts as new.
            // Both weather branches below then run whatever the flags are.
            bool newProject = !ReferenceEquals(m_weatherProject, project);
            if (newProject)
            {
                m_weatherProject = project;
                ModLog.VerboseInfo("[ZalneRex][fog] Client first weather snapshot: started=" + snapshot.FogStarted
                    + " intensity=" + snapshot.FogIntensity.ToString("F2") + " progress=" + snapshot.FogProgress.ToString("F3")
                    + " ramp=" + snapshot.FogRampTime.ToString("F1") + " 本地 intensity=" + weather.FogIntensity.ToString("F2"));
            }
            bool preciStarted = snapshot.PrecipitationStarted;
            bool fogStarted = snapshot.FogStarted;
            // With no flip and the same project, nothing is reset. Only values that have drifted
            // are corrected, which avoids restarting the ramps.
            if (!newProject && preciStarted == m_lastPrecipStarted && fogStarted == m_lastFogStarted)
            {
                ReconcileWeatherDrift(weather, snapshot, fogStarted);
                return;
            }
            double now = totalElapsed;
            int failed = 0;
            // Example: the host flips precipitation on while the local elapsed time is 300, so the
            // start is set to 300 and the end to +infinity. The next flip to off, with a ramp of
            // 1, sets the end to 301 so the local ramp fades it out.
            if (newProject || preciStarted != m_lastPrecipStarted)
            {
                float pRamp = snapshot.PrecipitationRampTime > 0 ? snapshot.PrecipitationRampTime : 1f;
                if (!SetMember(weather, "m_precipitationRampTime", pRamp, typeof(SubsystemWeather))) failed++;
                if (preciStarted)
                {
                    if (!SetMember(weather, "m_precipitationStartTime", now, typeof(SubsystemWeather))) failed++;
                    if (!SetMember(weather, "m_precipitationEndTime", double.PositiveInfinity, typeof(SubsystemWeather))) failed++;
                }
                else if (!SetMember(weather, "m_precipitationEndTime", now + pRamp, typeof(SubsystemWeather))) failed++;
                // Intensity is copied only for a new project. After that, ReconcileWeatherDrift
                // keeps it close to the host.
                if (newProject && !SetMember(weather, "PrecipitationIntensity", snapshot.PrecipitationIntensity, typeof(SubsystemWeather))) failed++;
            }
            if (newProject || fogStarted != m_lastFogStarted)
            {
                float fRamp = snapshot.FogRampTime > 0 ? snapshot.FogRampTime : 3f;
                if (!SetMember(weather, "m_fogRampTime", fRamp, typeof(SubsystemWeather))) failed++;
                if (fogStarted)
                {
                    if (!SetMember(weather, "m_fogStartTime", now, typeof(SubsystemWeather))) failed++;
                    if (!SetMember(weather, "m_fogEndTime", double.PositiveInfinity, typeof(SubsystemWeather))) failed++;
                    // The fog seed is written on every rising edge, so the client's fog pattern
                    // matches the host's from the start.
                    if (!SetMember(weather, "FogSeed", snapshot.FogSeed, typeof(SubsystemWeather))) failed++;
                }
                else if (!SetMember(weather, "m_fogEndTime", now + fRamp, typeof(SubsystemWeather))) failed++;
                // On a new project also copy the host's current fog intensity, progress and seed.
                if (newProject)
                {
                    if (!SetMember(weather, "FogIntensity", snapshot.FogIntensity, typeof(SubsystemWeather))) failed++;
                    if (!SetMember(weather, "FogProgress", snapshot.FogProgress, typeof(SubsystemWeather))) failed++;
                    if (!SetMember(weather, "FogSeed", snapshot.FogSeed, typeof(SubsystemWeather))) failed++;
                }
            }
            // Clears any lightning flash left from a previous project.
            if (newProject && !SetMember(weather, "m_lightningIntensity", 0f, typeof(SubsystemWeather))) failed++;
            // The flags are stored even when some writes failed, so a failed edge is not written
            // again. Later drift reconciliation is what corrects the values.
            m_lastPrecipStarted = preciStarted;
            m_lastFogStarted = fogStarted;
            m_weatherFieldFailures += failed;
            // The warning is logged once. Every failure is still added to m_weatherFieldFailures.
            if (failed > 0 && !m_weatherFailureLogged)
            {
                m_weatherFailureLogged = true;
                ModLog.Warn("[ZalneRex] Client failed to write " + failed + " 个天气字段写入失败（引擎字段名变化？）→ 已计数，天气仍以主机下发为准");
            }
        }

        // Between flips, overwrite local fog/precipitation values that drifted beyond a tolerance from the host's.
        private void ReconcileWeatherDrift(SubsystemWeather weather, WorldInfoSnapshot snapshot, bool fog)
        {
            // Fog values are compared only while fog is started on the host. Precipitation
            // intensity is compared in every case.
            int failed = 0;
            if (fog)
            {
                float localIntensity = weather.FogIntensity;
                float localProgress = weather.FogProgress;
                // The tolerance is 0.01. Example: local 0.40 and host 0.42 differ by 0.02, so the
                // host value is written. Local 0.415 would be left as it is.
                if (Math.Abs(localIntensity - snapshot.FogIntensity) > 0.01f)
                {
                    if (!SetMember(weather, "FogIntensity", snapshot.FogIntensity, typeof(SubsystemWeather))) failed++;
                    else ModLog.VerboseInfo("[ZalneRex][fog] Client fog reconcile: local " + localIntensity.ToString("F2") + " → 主机 " + snapshot.FogIntensity.ToString("F2"));
                }
                // The seed must match exactly. It is written only when it differs.
                if (weather.FogSeed != snapshot.FogSeed && !SetMember(weather, "FogSeed", snapshot.FogSeed, typeof(SubsystemWeather))) failed++;
                // The progress tolerance is tighter, at 0.005. A local 0.500 against a host 0.506
                // is overwritten.
                if (Math.Abs(localProgress - snapshot.FogProgress) > 0.005f)
                {
                    if (!SetMember(weather, "FogProgress", snapshot.FogProgress, typeof(SubsystemWeather))) failed++;
                    else ModLog.VerboseInfo("[ZalneRex][fog] Client fog progress reconcile: local " + localProgress.ToString("F3") + " → 主机 " + snapshot.FogProgress.ToString("F3"));
                }
            }
            // Precipitation uses a looser tolerance of 0.05. A difference of 0.04 is left alone.
            if (Math.Abs(weather.PrecipitationIntensity - snapshot.PrecipitationIntensity) > 0.05f
                && !SetMember(weather, "PrecipitationIntensity", snapshot.PrecipitationIntensity, typeof(SubsystemWeather))) failed++;
            // Shares the one-time warning flag with ApplyWeather, so whichever path fails first
            // logs it and the other path stays quiet.
            if (failed > 0)
            {
                m_weatherFieldFailures += failed;
                if (!m_weatherFailureLogged)
                {
                    m_weatherFailureLogged = true;
                    ModLog.Warn("[ZalneRex] Client fog/precipitation reconcile has " + failed + " 个字段写入失败（引擎字段名变化？）→ 已计数");
                }
            }
        }

        // A strike is written once per revision: position, brightness 1 and strike time.
        private void ApplyLightning(GameEntitySystem.Project project, WorldInfoSnapshot snapshot)
        {
            // The strike is skipped when the host read none or the revision was already applied.
            // This is what keeps repeated snapshots of the same strike from flashing again.
            if (!snapshot.HasLightning) return;
            if (snapshot.LightningRevision == m_lastAppliedLightningRevision) return;
            string positionKey = snapshot.LightningX.ToString(CultureInfo.InvariantCulture) + "," + snapshot.LightningY.ToString(CultureInfo.InvariantCulture) + "," + snapshot.LightningZ.ToString(CultureInfo.InvariantCulture);
            SubsystemSky sky = project.FindSubsystem<SubsystemSky>(false);
            if (sky == null) return;
            SubsystemTime time = project.FindSubsystem<SubsystemTime>(false);
            // The strike time written is the client's own game time, not the host's. Real time is
            // used only when there is no SubsystemTime, so the flash starts now on the local
            // clock.
            double gameTime = time != null ? time.GameTime : Time.RealTime;
            // The || chain stops at the first failed write. Any writes that did succeed stay in
            // place, and the revision is left unchanged.
            if (!SetMember(sky, "m_lightningStrikePosition", new Vector3(snapshot.LightningX, snapshot.LightningY, snapshot.LightningZ), typeof(SubsystemSky))
                || !SetMember(sky, "m_lightningStrikeBrightness", 1f, typeof(SubsystemSky))
                || !SetMember(sky, "m_lastLightningStrikeTime", gameTime, typeof(SubsystemSky)))
                return;  // Write failed → retried on the next snapshot.
            // Counter advances only after the write succeeds.
            m_lastAppliedLightningRevision = snapshot.LightningRevision;
            // Records the applied cell as "x,y,z", without the strike time that the host-side key
            // carries.
            if (!string.Equals(positionKey, m_lastLightningPosition, StringComparison.Ordinal))
                m_lastLightningPosition = positionKey;
        }

        // Host-sent random-generator states; applied once per Project in PumpApply.
        public void ApplyClientStates(int seed, IReadOnlyDictionary<string, long> states)
        {
            // A zero seed or an empty table is rejected without changing any pending state. The
            // warning is logged only once.
            if (seed == 0 || states == null || states.Count == 0)
            {
                if (!m_randomApplyFailureLogged)
                {
                    m_randomApplyFailureLogged = true;
                    ModLog.Warn("[ZalneRex] Host sent empty random-state (seed=" + seed + "，states=" + (states == null ? -1 : states.Count) + "）→ 客户端不应用（不猜种子）");
                }
                return;
            }
            // Overwritten on each push: the host seed may change.
            m_pendingRandomSeed = seed;
            // The incoming table is copied, with an ordinal comparer, so later changes to the
            // caller's dictionary do not reach the pending data.
            m_pendingRandomStates = new Dictionary<string, long>(states, StringComparer.Ordinal);
            // New data clears the applied project, so the next PumpApply writes again even when
            // the project has not changed.
            m_randomAppliedProject = null;  // New data → allow reapply to the current Project.
        }

        /// <summary>
        /// Does nothing until states are pending and the current project differs from the last one
        /// written. It can be called repeatedly, and one push causes at most one write per project.
        /// </summary>
        public void PumpApply()
        {
            if (m_pendingRandomStates == null || m_pendingRandomStates.Count == 0) return;
            GameEntitySystem.Project project = GameManager.Project;
            if (project == null || ReferenceEquals(project, m_randomAppliedProject)) return;
            int applied;
            int missing;
            // RandomStateTable.Apply receives all subsystems, then returns how many fields it
            // wrote and, through missing, how many it could not write.
            applied = RandomStateTable.Apply(Subsystems(project), m_pendingRandomSeed, m_pendingRandomStates, out missing);
            m_randomAppliedProject = project;
            m_randomAppliedFields = applied;
            m_randomMissingFields = missing;
            m_randomApplyRuns++;
            ModLog.VerboseInfo("[ZalneRex] Random state applied (once per Project): seed=" + m_pendingRandomSeed
                + " · 字段 " + applied + " · 主机表 " + m_pendingRandomStates.Count
                + " · 缺失/只读 " + missing + " · 第 " + m_randomApplyRuns + " 次");
        }

        /// <summary>
        /// True only when states are pending and the current project is the one they were last
        /// written into. Replacing the project makes it false until PumpApply runs again.
        /// </summary>
        public bool AppliedForCurrentProject { get { return m_pendingRandomStates != null && m_pendingRandomStates.Count > 0 && ReferenceEquals(GameManager.Project, m_randomAppliedProject); } }
        public long AppliedFields { get { return m_randomAppliedFields; } }
        public long MissingFields { get { return m_randomMissingFields; } }

        /// <summary>
        /// With no project, returns an empty table with an ordinal comparer instead of null.
        /// </summary>
        public Dictionary<string, long> CaptureHostStates()
        {
            GameEntitySystem.Project project = GameManager.Project;
            if (project == null) return new Dictionary<string, long>(StringComparer.Ordinal);
            return RandomStateTable.Capture(Subsystems(project));
        }

        public int SessionSeed { get { return m_sessionSeed; } }

        /// <summary>
        /// Copies the project's subsystems into a plain object list for RandomStateTable. The
        /// capacity of 64 only pre-sizes the list.
        /// </summary>
        private static List<object> Subsystems(GameEntitySystem.Project project)
        {
            var list = new List<object>(64);
            foreach (GameEntitySystem.Subsystem sub in project.Subsystems) list.Add(sub);
            return list;
        }

        /// <summary>
        /// Reports the apply count, the host lightning revision and the result of the last
        /// random-state apply, using invariant formatting.
        /// </summary>
        public string DescribeWorldInfo()
        {
            return "applied=" + m_worldInfoApplied.ToString(CultureInfo.InvariantCulture) + " lightningRevisions=" + m_lastLightningRevision.ToString(CultureInfo.InvariantCulture)
                + " rngAppliedFields=" + m_randomAppliedFields.ToString(CultureInfo.InvariantCulture) + " rngMissing=" + m_randomMissingFields.ToString(CultureInfo.InvariantCulture);
        }

        // Reflection reads/writes of private engine members.
        private static object Member(object owner, string name, Type declaringType)
        {
            // A thrown exception, or a null ModManager or ModParentField, gives null. Callers
            // treat null as "unreadable" and use their defaults.
            try { return Program.ModManager?.ModParentField?.GetParentField<object>(owner, name, declaringType); } catch (Exception) { return null; }
        }

        /// <summary>
        /// True means no exception was thrown. When ModManager or ModParentField is null the call
        /// is skipped and true is still returned.
        /// </summary>
        private static bool SetMember(object owner, string name, object value, Type declaringType)
        {
            try { Program.ModManager?.ModParentField?.ModifyParentField(owner, name, value, declaringType); return true; }
            catch (Exception) { return false; }
        }

        // ----- BridgeEditWorld -----

        private sealed class BridgeEditWorld : IEditAuthorityWorld
        {
            /// <summary>
            /// Lets ClientEditAuthority read cells and apply changes through the bridge.
            /// TryApplyCell goes to the same TryApplyHostChange that TryApplyHostEdit uses, after
            /// the authority's checks have passed.
            /// </summary>
            private readonly TerrainBridge m_bridge;
            public BridgeEditWorld(TerrainBridge bridge) { m_bridge = bridge; }
            public bool HasContents(ChunkKey key) { return m_bridge.HasContents(key); }
            public bool TryReadCell(int x, int y, int z, out int contents, out int data)
            { return m_bridge.TryReadCell(x, y, z, out contents, out data); }
            public bool TryApplyCell(int clientId, int x, int y, int z, int contents, int data, int toolLevel, bool hasToolLevel,
                out EditApplyOutcome outcome, out string reason)
            {
                return m_bridge.TryApplyHostChange(clientId, x, y, z, contents, data, toolLevel, hasToolLevel, out outcome, out reason);
            }
        }
    }
}
