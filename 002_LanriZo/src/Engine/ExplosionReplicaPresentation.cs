/*
 * Plays a host explosion event on the local client. TryPresent checks for a project and the needed
 * subsystems. It sends cosmetic or kind 4 events to PresentFirework and all others to
 * PresentExplosion. PresentExplosion adds a thinned sphere of explosion cells, debris in place of
 * sound for kind 7, a sound chosen by pressure tier, and distance-based shaking of nearby bodies.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Net;

namespace LanriZo.Engine;

/// <summary>
/// 爆炸复刻：本地客户端表现。
///
/// 按主机给的半径与压力播放爆炸粒子、音效、镜头抖动、闪电碎屑与烟花，不改动世界状态。
/// </summary>
internal sealed class ExplosionReplicaPresentation
{
    /// <summary>最多生成的爆炸粒子格数。</summary>
    private const int MaxParticleCells = 800;

    /// <returns>true：本地表现成功。false 时 <paramref name="reason"/> 说明跳过原因。</returns>
    public bool TryPresent(in ExplosionEventData explosion, out string reason)
    {
        Project project = GameManager.Project;
        if (project == null)
        {
            reason = "no-project";
            return false;
        }

        SubsystemParticles particles = project.FindSubsystem<SubsystemParticles>(false);
        if (particles == null)
        {
            reason = "no-particles";
            return false;
        }

        // Audio is optional: without it, sounds are skipped but the other effects still run.
        SubsystemAudio audio = project.FindSubsystem<SubsystemAudio>(false);

        // 闪电碎屑（Kind 7）需要地形子系统。
        if (explosion.Kind == 7
            && project.FindSubsystem<SubsystemTerrain>(false) == null)
        {
            reason = "no-terrain";
            return false;
        }

        // CosmeticOnly（烟花）走烟花分支。
        if (explosion.CosmeticOnly || explosion.Kind == 4)
        {
            if (!PresentFirework(in explosion, particles, audio, out reason))
            {
                return false;
            }

            reason = null;
            return true;
        }

        PresentExplosion(in explosion, project, particles, audio);

        reason = null;
        return true;
    }

    /// <summary>
    /// 爆炸表现：按主机给的半径生成爆炸粒子，按压力选择音效并抖动镜头。
    /// </summary>
    private static void PresentExplosion(in ExplosionEventData explosion, Project project,
        SubsystemParticles particles, SubsystemAudio audio)
    {
        float pressure = explosion.Pressure;
        // 半径裁剪，防止异常爆炸事件生成过多粒子格。
        float r = MathUtils.Clamp(explosion.Radius, 0.5f, 24f);
        var exPs = new ExplosionParticleSystem();

        // 1) 爆炸粒子：以爆炸中心为球心，按距离衰减，最多 MaxParticleCells 格。
        int rInt = (int)MathUtils.Ceiling(r);
        int cellCount = 0;
        int cx0 = Game.Terrain.ToCell(explosion.Position.X);
        int cy0 = Game.Terrain.ToCell(explosion.Position.Y);
        int cz0 = Game.Terrain.ToCell(explosion.Position.Z);
        // 球内格数（约 4π/3·r³，取 4.4 略偏大）超过上限时按比例等距抽取，使粒子均匀铺满整个球，而不是在负向边缘截成一片。
        float keep = MathUtils.Min(1f, MaxParticleCells / (4.4f * r * r * r));
        float kept = 0f;
        for (int dx = -rInt; dx <= rInt && cellCount < MaxParticleCells; dx++)
        {
            for (int dy = -rInt; dy <= rInt && cellCount < MaxParticleCells; dy++)
            {
                for (int dz = -rInt; dz <= rInt && cellCount < MaxParticleCells; dz++)
                {
                    float distance = MathUtils.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (distance > r)
                    {
                        continue;
                    }

                    // The fraction accumulates per in-sphere cell, and a cell is emitted each time
                    // the total reaches 1. With keep = 1, every cell is emitted.
                    kept += keep;
                    if (kept < 1f)
                    {
                        continue;
                    }
                    kept -= 1f;

                    // Lifetime falls from 1 at the centre toward 0.2. With r = 4, a cell at
                    // distance 4 gets 0.2 + 0.8 × 0.2 = 0.36.
                    float lifetime = MathUtils.Saturate(1f - distance / (r + 1f));
                    lifetime = 0.2f + 0.8f * lifetime;
                    exPs.SetExplosionCell(new Point3(cx0 + dx, cy0 + dy, cz0 + dz), lifetime);
                    cellCount++;
                }
            }
        }

        // 在爆炸中心至少放一格。
        if (cellCount == 0)
        {
            exPs.SetExplosionCell(new Point3(cx0, cy0, cz0), 1f);
        }

        particles.AddParticleSystem(exPs);

        // 2) 闪电碎屑（Kind 7），此时不播放爆炸音效。
        bool rocket = explosion.Kind == 7;
        if (rocket)
        {
            PresentLightningDebris(in explosion, project, particles);
        }

        // 3) 爆炸音效：按压力分档。
        if (audio != null && pressure > 0f && !rocket)
        {
            string path; float distance;
            // The tier is the first threshold the pressure exceeds. For example, pressure 200
            // plays Explosion3 with distance 27.
            if (pressure > 3000f) { path = "Audio/Explosion7"; distance = 53f; }
            else if (pressure > 1500f) { path = "Audio/Explosion6"; distance = 45f; }
            else if (pressure > 600f) { path = "Audio/Explosion5"; distance = 38f; }
            else if (pressure > 250f) { path = "Audio/Explosion4"; distance = 32f; }
            else if (pressure > 100f) { path = "Audio/Explosion3"; distance = 27f; }
            else if (pressure > 30f) { path = "Audio/Explosion2"; distance = 23f; }
            else { path = "Audio/Explosion1"; distance = 20f; }
            audio.PlaySound(path, 1f, 0f, explosion.Position, distance, true);
        }

        // 4) 镜头抖动：按距离衰减。
        SubsystemBodies bodies = project.FindSubsystem<SubsystemBodies>(false);
        if (bodies != null && pressure > 0f)
        {
            // For example, pressure 100 gives strength 50 and range 10, so a body 10 away is
            // shaken by 50 / 2 = 25. Values of 0.01 or below are ignored.
            float strength = 5f * MathUtils.Sqrt(pressure);
            float range = MathUtils.Max(1f * MathUtils.Sqrt(pressure), 0.1f);
            foreach (ComponentBody cb in bodies.Bodies)
            {
                float d = Vector3.Distance(cb.Position, explosion.Position);
                float shaking = strength / (d / range + 1f);
                if (shaking > 0.01f)
                {
                    cb.ApplyShaking(shaking);
                }
            }
        }
    }

    /// <summary>为事件里的方块生成一份碎屑粒子（寿命 2.5s）；方块值无效时跳过。</summary>
    private static void PresentLightningDebris(in ExplosionEventData explosion, Project project,
        SubsystemParticles particles)
    {
        int blockValue = (int)explosion.BlockValue;
        int contents = Game.Terrain.ExtractContents(blockValue);
        // If the contents are 0 or outside the block table, no debris is added.
        if (contents <= 0 || BlocksManager.Blocks == null || contents >= BlocksManager.Blocks.Length)
        {
            return;
        }

        SubsystemTerrain terrain = project.FindSubsystem<SubsystemTerrain>(false);
        Block block = BlocksManager.Blocks[contents];
        particles.AddParticleSystem(block.CreateDebrisParticleSystem(terrain, explosion.Position, blockValue, 2.5f));
    }

    private static bool PresentFirework(in ExplosionEventData explosion, SubsystemParticles particles,
        SubsystemAudio audio, out string reason)
    {
        // Shape, colour, flicker and altitude all come from the block value's data bits. A colour
        // index outside the colour table rejects the event with a reason naming the index. The
        // flicker flag maps to 0.66 or 0, and a positive altitude maps to 1.1 instead of 1.
        int metadata = Game.Terrain.ExtractData((int)explosion.BlockValue);
        var shape = FireworksBlock.GetShape(metadata);
        int colorIdx = FireworksBlock.GetColor(metadata);
        if (colorIdx < 0 || colorIdx >= FireworksBlock.FireworksColors.Length)
        {
            reason = "firework-color-" + colorIdx;
            return false;
        }
        float flickering = FireworksBlock.GetFlickering(metadata) ? 0.66f : 0f;
        float altitude = FireworksBlock.GetAltitude(metadata) > 0 ? 1.1f : 1f;

        var firework = new FireworksParticleSystem(explosion.Position, FireworksBlock.FireworksColors[colorIdx],
            shape, flickering, altitude);
        particles.AddParticleSystem(firework);
        if (audio != null)
        {
            audio.PlayRandomSound("Audio/FireworksPop", 1f, 0f, explosion.Position, 80f, true);
        }

        reason = null;
        return true;
    }
}
