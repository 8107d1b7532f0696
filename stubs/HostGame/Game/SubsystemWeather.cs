// Stand-in for the host game's SubsystemWeather (members the mods call; private fields read and written by name): rain and fog that start and end over a ramp time, lightning strikes, and the seasonal pass on scanned chunks.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class SubsystemWeather : Subsystem, IUpdateable
{
    private SubsystemGameInfo m_subsystemGameInfo = null!;
    private SubsystemBlocksScanner m_subsystemBlocksScanner = null!;
    private float m_precipitationRampTime = 1f;
    private float m_fogRampTime = 3f;
    private double m_precipitationStartTime = double.PositiveInfinity;
    private double m_precipitationEndTime = double.PositiveInfinity;
    private double m_fogStartTime = double.PositiveInfinity;
    private double m_fogEndTime = double.PositiveInfinity;
    private float m_lightningIntensity;

    public SubsystemTerrain SubsystemTerrain { get; private set; } = null!;
    public float PrecipitationIntensity { get; private set; }
    public float FogIntensity { get; private set; }
    public float FogProgress { get; private set; }
    public int FogSeed { get; private set; }

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    private double Now => m_subsystemGameInfo?.TotalElapsedGameTime ?? 0.0;

    public bool IsPrecipitationStarted => Now >= m_precipitationStartTime && Now < m_precipitationEndTime;
    public bool IsFogStarted => Now >= m_fogStartTime && Now < m_fogEndTime;

    public void ManualPrecipitationStart()
    {
        m_precipitationStartTime = Now;
        m_precipitationEndTime = double.PositiveInfinity;
    }

    public void ManualPrecipitationEnd() => m_precipitationEndTime = Now;

    public void ManualFogStart()
    {
        m_fogStartTime = Now;
        m_fogEndTime = double.PositiveInfinity;
        FogSeed = new Engine.Random().Int();
        FogProgress = 0f;
    }

    public void ManualFogEnd() => m_fogEndTime = Now;

    /// <summary>Strikes lightning along the ray from the eye: at the first solid cell within 100 units (or at the ray's end), which the sky shows.</summary>
    public void ManualLightingStrike(Vector3 position, Vector3 direction)
    {
        Vector3 end = position + Vector3.Normalize(direction) * 100f;
        TerrainRaycastResult? hit = SubsystemTerrain.Raycast(position, end, false, true, null!);
        Vector3 target = hit.HasValue ? hit.Value.Ray.Position + hit.Value.Ray.Direction * hit.Value.Distance : end;
        Project.FindSubsystem<SubsystemSky>(false)?.MakeLightningStrike(target);
        m_lightningIntensity = 1f;
    }

    /// <summary>Eases the rain and fog intensities toward their started state over the ramp times.</summary>
    public virtual void Update(float dt)
    {
        PrecipitationIntensity = MathUtils.Saturate(PrecipitationIntensity + (IsPrecipitationStarted ? dt : -dt) / MathF.Max(m_precipitationRampTime, 0.01f));
        FogIntensity = MathUtils.Saturate(FogIntensity + (IsFogStarted ? dt : -dt) / MathF.Max(m_fogRampTime, 0.01f));
        if (IsFogStarted) FogProgress = MathUtils.Saturate(FogProgress + dt / 60f);
        m_lightningIntensity = MathF.Max(m_lightningIntensity - dt, 0f);
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        m_subsystemGameInfo = Project.FindSubsystem<SubsystemGameInfo>(true);
        SubsystemTerrain = Project.FindSubsystem<SubsystemTerrain>(true);
        m_subsystemBlocksScanner = Project.FindSubsystem<SubsystemBlocksScanner>(true);
        m_subsystemBlocksScanner.ScanningChunkCompleted += delegate(TerrainChunk chunk) { FreezeThawAndDepositSnow(chunk, 0.66f, 0.66f, false); };
        SubsystemTerrain.TerrainUpdater.ChunkInitialized += delegate(TerrainChunk chunk) { FreezeThawAndDepositSnow(chunk, 1f, 1f, false); };
    }

    /// <summary>The seasonal pass over a chunk (no freezing or snow is simulated here).</summary>
    private void FreezeThawAndDepositSnow(TerrainChunk chunk, float freezeProbability, float thawProbability, bool forceDepositSnow)
    {
    }
}
