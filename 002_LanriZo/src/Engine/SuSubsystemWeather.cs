/*
 * Wraps the base weather subsystem so that its seasonal terrain work (freeze, thaw and snow
 * deposit) runs only where ReplicaGates allows weather mutations. On load, the base callbacks on
 * the blocks scanner's ScanningChunkCompleted and the terrain updater's ChunkInitialized are
 * swapped for wrappers. Each wrapper checks the gate and the world's environment mode, then
 * invokes the base private FreezeThawAndDepositSnow by reflection inside the terrain's
 * season-mutation scope. Each frame, a gated side runs the base Update. Otherwise it tries to
 * strip base callbacks from both events and eases rain and fog by writing the base's private
 * fields, using reflection handles resolved once into statics.
 */
using System;
using System.Reflection;
using Engine;
using Game;
using SuAPICore;
using LanriZo.Terrain;
using TemplatesDatabase;

namespace LanriZo.Engine;

public sealed class SuSubsystemWeather : SubsystemWeather, IUpdateable
{
    // Observe-only seasonal writes are allowed on the authoritative server; clients must not self-freeze/thaw.
    private static readonly MethodInfo s_freezeThawAndDepositSnow = typeof(SubsystemWeather).GetMethod(
        "FreezeThawAndDepositSnow",
        BindingFlags.Instance | BindingFlags.NonPublic)!;
    /// <summary>
    /// Becomes true only when both events were cleared of base callbacks; once set, later disable
    /// calls return immediately without touching the events.
    /// </summary>
    private bool m_clientPersistentTerrainHandlersDisabled;

    public bool ClientHandlersDisabled => m_clientPersistentTerrainHandlersDisabled;

    // Client visual advance — the authoritative evolution (EvolveClimate + fog triggers) stays gated;
    // we advance REFLECTED copies of the engine visual fields on the client so rain/fog easing reads
    // continuously instead of snapping once per 2 Hz snapshot. If a reflection binding vanishes (engine
    // rename) we fall back to the old snapshot apply and log ONCE.
    private static readonly FieldInfo s_clientPrecipRamp = typeof(SubsystemWeather).GetField("m_precipitationRampTime", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly FieldInfo s_clientFogRamp = typeof(SubsystemWeather).GetField("m_fogRampTime", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly FieldInfo s_clientFogStart = typeof(SubsystemWeather).GetField("m_fogStartTime", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly FieldInfo s_clientFogEnd = typeof(SubsystemWeather).GetField("m_fogEndTime", BindingFlags.Instance | BindingFlags.NonPublic)!;
    /// <summary>
    /// These name the backing fields of the base's auto-properties, so writing them changes what
    /// PrecipitationIntensity, FogIntensity, FogProgress and FogSeed return.
    /// </summary>
    private static readonly FieldInfo s_clientPrecipIntensity = typeof(SubsystemWeather).GetField("<PrecipitationIntensity>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly FieldInfo s_clientFogIntensity = typeof(SubsystemWeather).GetField("<FogIntensity>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly FieldInfo s_clientFogProgress = typeof(SubsystemWeather).GetField("<FogProgress>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly FieldInfo s_clientFogSeed = typeof(SubsystemWeather).GetField("<FogSeed>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!;
    /// <summary>
    /// Shared by the binding-failure path and the exception path, so each instance logs at most one
    /// warning in total.
    /// </summary>
    private bool m_clientRampFaultLogged;
    /// <summary>
    /// Real-time milliseconds of the last fog log. It starts at 0, so the first log fires once
    /// RealTime reaches 10 seconds.
    /// </summary>
    private long m_lastFogStatusLogMs;

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);
        // Runs after base.Load. ReplaceWeatherHandler throws when an event holds no handlers, so
        // the base callbacks must be present by now.
        ReplaceWeatherTerrainHandlers();
    }

    // Swap the base weather callbacks on the scanner and terrain updater for gated wrappers.
    private bool m_weatherTerrainHandlersReplaced;

    private void ReplaceWeatherTerrainHandlers()
    {
        // The flag is set only after both swaps succeed, so a throw leaves it false and a later
        // call retries.
        if (m_weatherTerrainHandlersReplaced)
        {
            return;
        }
        // The null-forgiving lookup can still yield null at runtime, so this fails loudly with the
        // expected signature.
        if (s_freezeThawAndDepositSnow == null)
        {
            throw new MissingMethodException(typeof(SubsystemWeather).FullName,
                "FreezeThawAndDepositSnow(TerrainChunk, Single, Single, Boolean)");
        }

        // If the scanner is null, ReplaceWeatherHandler throws rather than skipping the scan hook.
        var scanner = ReplicaGates.GetField(this, "m_subsystemBlocksScanner", typeof(SubsystemWeather));
        Delegate scanHandler = new Action<TerrainChunk>(OnWeatherScanCompleted);
        Delegate initHandler = new Action<TerrainChunk>(OnWeatherChunkInitialized);
        ReplaceWeatherHandler(scanner, "ScanningChunkCompleted", scanHandler);
        ReplaceWeatherHandler(SubsystemTerrain?.TerrainUpdater, "ChunkInitialized", initHandler);
        m_weatherTerrainHandlersReplaced = true;
    }

    /// <summary>
    /// Rebuilds the invocation list in its original order, substituting the replacement for the
    /// base callback. For example, [A, base, B] becomes [A, replacement, B]. It requires exactly
    /// one match; with zero or two matches it throws before writing the field.
    /// </summary>
    private static void ReplaceWeatherHandler(object? owner, string fieldName, Delegate replacement)
    {
        if (owner == null)
        {
            throw new InvalidOperationException($"Cannot bind SubsystemWeather.{fieldName} because its event owner is unavailable.");
        }
        // Walks base types because private fields declared on an ancestor are not returned by
        // GetField on the derived runtime type.
        var field = FindInstanceField(owner.GetType(), fieldName);
        if (field == null)
        {
            throw new MissingFieldException(owner.GetType().FullName, fieldName);
        }
        if (field.GetValue(owner) is not Delegate registered)
        {
            throw new InvalidOperationException($"SubsystemWeather.{fieldName} has no registered handlers.");
        }

        Delegate? safeHandlers = null;
        int replacements = 0;
        foreach (var handler in registered.GetInvocationList())
        {
            if (IsWeatherBaseHandler(handler))
            {
                // Delegate.Combine with a null first argument returns the second, so the first
                // entry starts the chain.
                safeHandlers = Delegate.Combine(safeHandlers, replacement);
                replacements++;
            }
            else
            {
                safeHandlers = Delegate.Combine(safeHandlers, handler);
            }
        }
        if (replacements != 1)
        {
            throw new InvalidOperationException($"Expected one SubsystemWeather callback in {fieldName}, found {replacements}.");
        }
        field.SetValue(owner, safeHandlers);
    }

    private static FieldInfo? FindInstanceField(Type type, string name)
    {
        for (Type? current = type; current != null; current = current.BaseType)
        {
            var field = current.GetField(name,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field != null)
            {
                return field;
            }
        }
        return null;
    }

    /// <summary>
    /// Matches methods declared on SubsystemWeather or on any type nested in it (names containing
    /// '+'). Methods of this derived class don't match, so the installed wrappers are never counted
    /// as base callbacks.
    /// </summary>
    private static bool IsWeatherBaseHandler(Delegate? handler)
    {
        var type = handler?.Method.DeclaringType;
        return type == typeof(SubsystemWeather)
            || type?.FullName?.StartsWith(typeof(SubsystemWeather).FullName + "+", StringComparison.Ordinal) == true;
    }

    /// <summary>
    /// Scan path: gate first, then act only in EnvironmentBehaviorMode.None, using 0.66 freeze and
    /// thaw probabilities without forcing snow.
    /// </summary>
    private void OnWeatherScanCompleted(TerrainChunk chunk)
    {
        if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Weather))
        {
            return;
        }
        // A missing SubsystemGameInfo is treated as an error, not a silent skip.
        var gameInfo = Project?.FindSubsystem<SubsystemGameInfo>(false) ?? throw new InvalidOperationException("SubsystemGameInfo is unavailable during weather chunk scan.");
        if (gameInfo.WorldSettings.EnvironmentBehaviorMode != EnvironmentBehaviorMode.None)
        {
            return;
        }
        RunWeatherMutation(chunk, 0.66f, 0.66f, false);
    }

    /// <summary>
    /// Initialization runs two passes: a certain (1.0) freeze and thaw, then the same 0.66 pass as
    /// scanning. Both force snow deposit when weather effects are enabled.
    /// </summary>
    private void OnWeatherChunkInitialized(TerrainChunk chunk)
    {
        if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Weather))
        {
            return;
        }
        var gameInfo = Project?.FindSubsystem<SubsystemGameInfo>(false) ?? throw new InvalidOperationException("SubsystemGameInfo is unavailable during weather chunk initialization.");
        if (gameInfo.WorldSettings.EnvironmentBehaviorMode != EnvironmentBehaviorMode.None)
        {
            return;
        }
        bool weatherEnabled = gameInfo.WorldSettings.AreWeatherEffectsEnabled;
        RunWeatherMutation(chunk, 1f, 1f, weatherEnabled);
        RunWeatherMutation(chunk, 0.66f, 0.66f, weatherEnabled);
    }

    /// <summary>
    /// Passes the probabilities and the snow flag through unchanged; the only added behavior is the
    /// mutation scope and the exception unwrapping.
    /// </summary>
    private void RunWeatherMutation(
        TerrainChunk chunk,
        float freezeProbability,
        float thawProbability,
        bool forceDepositSnow)
    {
        // Classify the full seasonal call so BlockAddRemove sees Weather rather than defaulting shoveling.
        var terrain = SubsystemTerrain as SuSubsystemTerrain
            ?? throw new InvalidOperationException("SuSubsystemWeather requires SuSubsystemTerrain for seasonal mutation classification.");
        terrain.RunSeasonMutation(chunk, () =>
        {
            try
            {
                // Reflection wraps callee failures in TargetInvocationException; rethrowing with
                // the inner exception keeps the real cause visible.
                s_freezeThawAndDepositSnow!.Invoke(this,
                    [chunk, freezeProbability, thawProbability, forceDepositSnow]);
            }
            catch (TargetInvocationException ex)
            {
                throw new InvalidOperationException("SubsystemWeather seasonal terrain callback failed.",
                    ex.InnerException ?? ex);
            }
        });
    }


    void IUpdateable.Update(float dt)
    {
        // Client has no authoritative null-climate steering: disable persistent climate/chunk paths and
        // instead advance reflected visual copies of the rain/fog easing every frame.
        if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Weather))
        {
            // Retried every frame until it reports success; after that the cached flag makes it a
            // no-op.
            DisableClientPersistentTerrainHandlers();
            UpdateClientVisualRamp(dt);
            return;
        }
        base.Update(dt);
    }

    // Mirrors SubsystemWeather.Update's `num3 = (raining or stopping) ? dt : -dt;
    // ramp = num3 / ramp; intensity = saturate(intensity + ramp)` and its fog progress advance, but
    // multiplies by the client's local dt so the frame-by-frame easing matches the server's march.
    // A weather-effects-disabled world zeroes the intensities (matching Update's gate).
    private void UpdateClientVisualRamp(float dt)
    {
        // Any reflection or cast failure lands in the catch, which skips the rest of that frame.
        // Later frames still try again; only the warning is suppressed.
        try
        {
            // Any unbound handle means no easing at all, so intensities stay at whatever the
            // snapshot wrote.
            if (s_clientPrecipRamp == null || s_clientFogRamp == null || s_clientFogStart == null
                || s_clientFogEnd == null || s_clientPrecipIntensity == null || s_clientFogIntensity == null
                || s_clientFogProgress == null || s_clientFogSeed == null)
            {
                if (!m_clientRampFaultLogged) { m_clientRampFaultLogged = true; ModLog.Warn("[ZalneRex] Client weather visuals: failed to bind fields by reflection (engine field renamed?) → 雨/雾过渡退回 2Hz 快照阶跃（只记录一次）"); }
                return;
            }
            var gameInfo = Project?.FindSubsystem<SubsystemGameInfo>(false);
            if (gameInfo == null)
            {
                return;
            }
            // Disabled weather forces both intensities to 0 every frame, overriding any snapshot
            // value.
            if (!gameInfo.WorldSettings.AreWeatherEffectsEnabled)
            {
                s_clientPrecipIntensity.SetValue(this, 0f);
                s_clientFogIntensity.SetValue(this, 0f);
                return;
            }
            float precipRamp = (float)s_clientPrecipRamp.GetValue(this)!;
            // A ramp of zero or less is skipped to avoid dividing by it. With ramp 4 and dt 0.02
            // while started, 0.5 becomes 0.505; Saturate keeps the result in [0, 1].
            if (precipRamp > 0f)
            {
                float target = PrecipitationIntensity + (IsPrecipitationStarted ? dt : -dt) / precipRamp;
                s_clientPrecipIntensity.SetValue(this, MathUtils.Saturate(target));
            }
            float fogRamp = (float)s_clientFogRamp.GetValue(this)!;
            if (fogRamp > 0f)
            {
                // Same easing as precipitation: rising by dt/ramp while fog is started, falling
                // otherwise, clamped to [0, 1].
                s_clientFogIntensity.SetValue(this, MathUtils.Saturate(FogIntensity + (IsFogStarted ? dt : -dt) / fogRamp));
                // Log the locally resolved fog state at a 10s cadence.
                long nowMs = (long)(Time.RealTime * 1000);
                // With the 10,000 ms threshold, fog state is logged at most once per ten real
                // seconds.
                if (nowMs - m_lastFogStatusLogMs >= 10_000)
                {
                    m_lastFogStatusLogMs = nowMs;
                    ModLog.VerboseInfo($"[ZalneRex][fog] Client fog state: intensity={FogIntensity:F2} progress={FogProgress:F3} started={IsFogStarted} ramp={fogRamp:F1}");
                }
                // Progress advances only while fog is started and only when the end lies after the
                // start, which avoids a zero or negative divisor. With start 100, end 160 and dt
                // 0.5, progress grows by about 0.0083; it is not clamped.
                if (IsFogStarted)
                {
                    double fogStart = (double)s_clientFogStart.GetValue(this)!;
                    double fogEnd = (double)s_clientFogEnd.GetValue(this)!;
                    if (fogEnd > fogStart)
                    {
                        s_clientFogProgress.SetValue(this, FogProgress + dt / (float)(fogEnd - fogStart));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (!m_clientRampFaultLogged) { m_clientRampFaultLogged = true; ModLog.Warn($"[ZalneRex] Client weather visuals advance threw ({ex.GetType().Name} {ex.Message}）→ 本会话退回 2Hz 快照阶跃（只记录一次）"); }
        }
    }


    /// <summary>
    /// Returns false on a non-client, or when an owner, a field, or a lingering base callback
    /// blocks removal; the next frame then retries.
    /// </summary>
    internal bool DisableClientPersistentTerrainHandlers()
    {
        if (m_clientPersistentTerrainHandlersDisabled)
        {
            return true;
        }
        if (!ReplicaGates.IsClient(SubsystemTerrain))
        {
            return false;
        }
        var scanner = ReplicaGates.GetField(this, "m_subsystemBlocksScanner", typeof(SubsystemWeather));
        // Both calls run before combining, so a failed scanner removal does not skip the updater.
        bool scanOk = RemoveHandlers(scanner, "ScanningChunkCompleted");
        bool initOk = RemoveHandlers(SubsystemTerrain?.TerrainUpdater, "ChunkInitialized");
        m_clientPersistentTerrainHandlersDisabled = scanOk && initOk;
        return m_clientPersistentTerrainHandlersDisabled;
    }

    /// <summary>
    /// Unlike FindInstanceField, this looks up the field only on the owner's runtime type. If the
    /// field isn't visible there, it returns false.
    /// </summary>
    private bool RemoveHandlers(object? owner, string fieldName)
    {
        if (owner == null)
        {
            return false;
        }
        var eventField = owner.GetType().GetField(fieldName,
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (eventField == null)
        {
            return false;
        }
        var handlers = eventField.GetValue(owner) as Delegate;
        // An empty event already counts as cleared.
        if (handlers == null)
        {
            return true;
        }
        foreach (var handler in handlers.GetInvocationList())
        {
            if (IsWeatherPersistentHandler(handler))
            {
                // Re-reads the current value for each removal, so earlier removals are not
                // overwritten.
                eventField.SetValue(owner, Delegate.Remove(eventField.GetValue(owner) as Delegate, handler));
            }
        }
        // Verification pass: success requires that no base callback remains after the removals.
        var remaining = eventField.GetValue(owner) as Delegate;
        if (remaining == null)
        {
            return true;
        }
        foreach (var handler in remaining.GetInvocationList())
        {
            if (IsWeatherPersistentHandler(handler))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Same test as IsWeatherBaseHandler, so the wrappers installed in Load stay registered and
    /// rely on their own ReplicaGates check.
    /// </summary>
    private bool IsWeatherPersistentHandler(Delegate? handler)
    {
        var type = handler?.Method.DeclaringType;
        return type == typeof(SubsystemWeather)
            || type?.FullName?.StartsWith(typeof(SubsystemWeather).FullName + "+", StringComparison.Ordinal) == true;
    }
}
