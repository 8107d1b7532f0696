/*
 * Replaces the stock ambient-sound update so that, when an attached source reports a client
 * replica, the fire, water and magma loop volumes are set from it before the stock update runs.
 * Per-frame counters record which path ran, and Describe reports them.
 */
using Game;
using LanriZo.Net;

namespace LanriZo.Engine;

/// <summary>
/// Ambient-sound subsystem used by the multiplayer runtime. On the host it behaves like the stock subsystem; on a client replica
/// it first overrides the three loop volumes with the values received from the host, or with zero when none are available.
/// </summary>
public sealed class SuSubsystemAmbientSounds : Game.SubsystemAmbientSounds, Game.IUpdateable
{
	const int ProblemLogMs = 10_000;

	LanriZo.Modules.IAmbientSoundVolumeSource? m_source;
	long m_appliedFrames;
	long m_zeroFrames;
	long m_hostFrames;
	long m_failures;
	long m_lastProblemMs;

	/// <summary>
	/// A null source is ignored and leaves any current source attached.
	/// </summary>
	public void AttachVolumeSource(LanriZo.Modules.IAmbientSoundVolumeSource source)
	{
		if (source is null)
		{
			return;
		}
		m_source = source;
	}

	public void DetachVolumeSource(LanriZo.Modules.IAmbientSoundVolumeSource? source)
	{
		// Detaches only the source that is currently attached, so a stale owner cannot remove a
		// newer one.
		if (ReferenceEquals(m_source, source))
		{
			m_source = null;
		}
	}

	void Game.IUpdateable.Update(float dt)
	{
		// Read once into a local, so a detach during this frame cannot switch source midway.
		LanriZo.Modules.IAmbientSoundVolumeSource? source = m_source;
		if (source is null)
		{
			base.Update(dt);
			return;
		}
		bool isClientReplica;
		try
		{
			isClientReplica = source.IsClientReplica;
		}
		catch (Exception e)
		{
			m_failures++;
			LogProblem("is-client: " + e.GetType().Name + " " + e.Message);
			base.Update(dt);
			return;
		}
		// Host frames are only counted before the stock update.
		if (!isClientReplica)
		{
			m_hostFrames++;
			base.Update(dt);
			return;
		}

		try
		{
			if (source.TryGetClientVolumes(out LanriZo.Net.AmbientVolumes volumes, out string? reason))
			{
				FireSoundVolume = volumes.EngineFire;
				WaterSoundVolume = volumes.Water;
				MagmaSoundVolume = volumes.Magma;
				m_appliedFrames++;
			}
			else
			{
				// Without host values the three loops are muted rather than left at the stock
				// volumes.
				FireSoundVolume = 0f;
				WaterSoundVolume = 0f;
				MagmaSoundVolume = 0f;
				m_zeroFrames++;
			}
		}
		catch (Exception e)
		{
			// A failing source also mutes the loops; the stock update still runs afterwards.
			m_failures++;
			FireSoundVolume = 0f;
			WaterSoundVolume = 0f;
			MagmaSoundVolume = 0f;
			LogProblem("apply: " + e.GetType().Name + " " + e.Message);
		}
		base.Update(dt);
	}

	public string Describe() => "ambientShell appliedFrames=" + m_appliedFrames + " zeroFrames=" + m_zeroFrames + " hostFrames=" + m_hostFrames + " failures=" + m_failures;

	void LogProblem(string message)
	{
		long now = (long)(global::Engine.Time.RealTime * 1000.0);
		// Warnings are limited to one per 10 s of real time; 0 means nothing has been logged yet.
		if (m_lastProblemMs is not 0 && now - m_lastProblemMs < ProblemLogMs)
		{
			return;
		}
		m_lastProblemMs = now;
		ModLog.Warn("[ZalneRex] ambientApply: failed to read the client ambient-sound volume (" + message + "）→ 本帧三条循环按 0 处理（累计 " + m_failures + " 次）");
	}
}
