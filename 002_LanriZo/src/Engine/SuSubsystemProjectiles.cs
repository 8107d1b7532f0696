/*
 * Replaces the projectiles subsystem's per-frame update. On a client the native update is skipped:
 * Replica culls foreign projectiles, and each trail particle system is registered and moved to
 * follow its projectile. On the host the base update runs between Begin and End calls on the
 * optional splash and hit sinks, with the End calls in a finally block.
 */
using System.Runtime.InteropServices;
using Engine;
using Game;
using LanriZo.Modules;

namespace LanriZo.Engine;

/// <summary>
/// Projectiles 替换系统（替代原版 SubsystemProjectiles）。主机侧 base.Update 外包水花与命中捕获；
/// 客户端侧跳过原生 Update，只清理外来投射物并推动拖尾粒子。
/// </summary>
public sealed class SuSubsystemProjectiles : SubsystemProjectiles, IUpdateable
{
    /// <summary>
    /// Makes the client-skip message log once per instance.
    /// </summary>
    private bool m_loggedClientSkip;

    /// <summary>联机拾取复制引擎。</summary>
    public PickableReplicaEngine? Replica { get; set; }

    /// <summary>主机命中侧信道：包住主机 base.Update。</summary>
    internal IProjectileHitHostSink? HitSink { get; set; }

    /// <summary>主机水花侧信道：包住主机 base.Update。</summary>
    internal IWaterSplashHostSink? SplashSink { get; set; }

    void IUpdateable.Update(float dt)
    {
        SubsystemTerrain? terrain = Project?.FindSubsystem<SubsystemTerrain>(false);
        if (ReplicaGates.IsClient(terrain))
        {
            // ---- 客户端：跳过 native Update，只做表现 ----
            if (!m_loggedClientSkip)
            {
                m_loggedClientSkip = true;
                ModLog.Info("[ZalneRex] Client projectile subsystem: native Update is skipped (no terrain writes / no damage / 不生成掉落物 / 不触发爆炸），位置由主机快照插值；客户端武器本地预测的投射物会被清除（开火必须由主机创建）");
            }
            Replica?.CullForeignClientProjectiles();
            DriveClientProjectileTrails(terrain);
            return;
        }
        IWaterSplashHostSink? splashSink = SplashSink;
        // Splash capture is ended only if BeginSplashCapture returned true; the hit sink is ended
        // whenever it exists.
        bool bound = splashSink != null && splashSink.BeginSplashCapture(out _);
        IProjectileHitHostSink? hitSink = HitSink;
        if (hitSink != null) { hitSink.BeginHostHitCapture(dt); }
        try { base.Update(dt); }
        finally
        {
            if (bound) { splashSink!.EndSplashCapture(); }
            if (hitSink != null) { hitSink.EndHostHitCapture(); }
        }
    }

    /// <summary>客户端没有 native Projectile.Update：拖尾粒子系统按需加入
    /// <see cref="SubsystemParticles"/>（幂等），并每帧把位置推到投射物位置加旋转后的拖尾偏移。</summary>
    private void DriveClientProjectileTrails(SubsystemTerrain? terrain)
    {
        if (terrain?.Project == null) { return; }
        SubsystemParticles? particles = terrain.Project.FindSubsystem<SubsystemParticles>(false);
        if (particles == null) { return; }
        foreach (Projectile projectile in Projectiles)
        {
            if (projectile == null || projectile.TrailParticleSystem == null) { continue; }
            // Only trails that are ParticleSystemBase can be registered, and the contains check
            // keeps later frames from adding the same system twice.
            if (projectile.TrailParticleSystem is ParticleSystemBase trailBase
                && !particles.ContainsParticleSystem(trailBase))
            {
                particles.AddParticleSystem(trailBase);
            }
            // 拖尾偏移按投射物的旋转向量（轴 * 角度）旋转
            Vector3 trailOffset = projectile.TrailOffset;
            if (trailOffset != Vector3.Zero)
            {
                // Rotation is treated as axis times angle: its length is the angle, and dividing
                // by it gives a unit axis. Example: Rotation (0, π/2, 0) gives angle π/2 about
                // axis (0, 1, 0), turning the offset a quarter turn about Y. Below 1e-5 the offset
                // is used unrotated, which avoids dividing by a near-zero length.
                float angle = projectile.Rotation.Length();
                if (angle > 1e-05f)
                {
                    trailOffset = Vector3.TransformNormal(trailOffset,
                        Matrix.CreateFromAxisAngle(projectile.Rotation / angle, angle));
                }
            }
            projectile.TrailParticleSystem.Position = projectile.Position + trailOffset;
        }
    }

}
