/*
 * Extends the game's audio subsystem so an optional capture sink sees each audio update. Before
 * the base update drains queued sounds, the sink's CaptureBeforeDrain runs; afterwards
 * AfterAudioUpdate runs inside a finally. On a client replica, queued sounds whose names start
 * with "Audio/SoundGenerator/" are removed before the base update can play them. Sink exceptions
 * are routed to NoteCaptureFault and never escape the update.
 */
using System;
using System.Reflection;
using Game;

namespace LanriZo.Engine;

public sealed class SuSubsystemAudio : SubsystemAudio, IUpdateable
{
    /// <summary>
    /// Holds at most one sink; a later Attach replaces the earlier one.
    /// </summary>
    private IHostAudioCaptureSink? m_sink;

    public void AttachCaptureSink(IHostAudioCaptureSink sink)
    {
        m_sink = sink;
    }

    public void DetachCaptureSink(IHostAudioCaptureSink sink)
    {
        // Clears only when the same instance is passed, so a late detach from a replaced sink
        // cannot remove its successor.
        if (ReferenceEquals(m_sink, sink))
        {
            m_sink = null;
        }
    }

    void IUpdateable.Update(float dt)
    {
        // A local copy keeps the same sink for both the before and after calls, even if attach or
        // detach happens meanwhile.
        IHostAudioCaptureSink? sink = m_sink;
        if (sink != null)
        {
            try
            {
                sink.CaptureBeforeDrain(this);
            }
            catch (Exception ex)
            {
                try { sink.NoteCaptureFault(ex); }
                catch (Exception) { /* status probe must not fault the host tick */ }
            }
        }

        try
        {
            if (ReplicaGates.IsClient(Project?.FindSubsystem<SubsystemTerrain>(throwOnError: false)))
            {
                SuppressClientSoundGeneratorSounds();
            }
            // Still runs when the capture call threw, because that exception was caught above.
            base.Update(dt);
        }
        finally
        {
            // The finally clause gives AfterAudioUpdate a chance to run even if base.Update
            // throws; that exception still propagates afterwards.
            if (sink != null)
            {
                try { sink.AfterAudioUpdate(this); }
                catch (Exception ex)
                {
                    try { sink.NoteCaptureFault(ex); }
                    catch (Exception) { /* status probe must not fault the host tick */ }
                }
            }
        }
    }

    private void SuppressClientSoundGeneratorSounds()
    {
        // If either reflected field was not found, nothing is suppressed.
        System.Collections.IList? queue = s_queueField?.GetValue(this) as System.Collections.IList;
        if (queue == null || s_nameField == null) return;
        // Iterating backwards keeps RemoveAt from shifting entries that have not been visited yet.
        for (int i = queue.Count - 1; i >= 0; i--)
        {
            object? entry = queue[i];
            if (s_nameField.GetValue(entry) is not string name) continue;
            if (name.StartsWith("Audio/SoundGenerator/", StringComparison.Ordinal))
            {
                queue.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Both fields are resolved once, when the type initializes.
    /// </summary>
    private static readonly FieldInfo? s_queueField = typeof(SubsystemAudio).GetField(
        "m_queuedSounds",
        BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly FieldInfo? s_nameField = typeof(SubsystemAudio)
        .GetNestedType("SoundInfo", BindingFlags.NonPublic)?
        .GetField("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
}
