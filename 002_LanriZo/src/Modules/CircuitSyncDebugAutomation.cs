/*
 * Exposes the circuit sync module's debug pause to automation callers. SetPaused forwards the
 * request to the module and turns a refused request into an exception with a machine-readable
 * code. Status packs the hosting flag, the pause state and the module's status line into a
 * dictionary. The request struct carries one interaction's cell position, mounting face, expected
 * cell value, and a ray with its reach.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Modules;

public readonly struct CircuitInteractionRequestData(
    long requestId,
    CircuitInteractionKind kind,
    int x,
    int y,
    int z,
    int mountingFace,
    int expectedCellValue,
    float rayX,
    float rayY,
    float rayZ,
    float directionX,
    float directionY,
    float directionZ,
    float reach)
{
    public long RequestId { get; } = requestId;
    public CircuitInteractionKind Kind { get; } = kind;
    public int X { get; } = x;
    public int Y { get; } = y;
    public int Z { get; } = z;
    public int MountingFace { get; } = mountingFace;
    public int ExpectedCellValue { get; } = expectedCellValue;
    public float RayX { get; } = rayX;
    public float RayY { get; } = rayY;
    public float RayZ { get; } = rayZ;
    public float DirectionX { get; } = directionX;
    public float DirectionY { get; } = directionY;
    public float DirectionZ { get; } = directionZ;
    public float Reach { get; } = reach;
}

public sealed class CircuitSyncDebugAutomationException : Exception
{
    public CircuitSyncDebugAutomationException(string code, string message)
        : base(message)
    {
        // A null or empty code falls back to circuit_debug_failed, so Code is never null or empty.
        Code = string.IsNullOrEmpty(code) ? "circuit_debug_failed" : code;
    }

    public string Code { get; }
}

public sealed class CircuitSyncDebugAutomation
{
    private readonly CircuitSyncModule m_module;

    internal CircuitSyncDebugAutomation(CircuitSyncModule module)
    {
        m_module = module ?? throw new ArgumentNullException(nameof(module));
    }

    public bool IsHosting => m_module.IsHosting;

    public bool IsPaused => m_module.DebugPauseRequested;

    public string StatusLine => m_module.StatusLine();

    public void SetPaused(bool paused)
    {
        if (!m_module.TrySetDebugPause(paused, out string? error))
        {
            // The code distinguishes a refusal while hosting from a call made when not hosting. A
            // blank error from the module is replaced with a generic message.
            throw new CircuitSyncDebugAutomationException(
                m_module.IsHosting ? "circuit_debug_unavailable" : "circuit_debug_host_only",
                string.IsNullOrEmpty(error) ? "Circuit debug pause request failed." : error);
        }
    }

    /// <summary>
    /// Builds a new dictionary on every call, reading the hosting flag, pause state and status line
    /// from the module at that moment.
    /// </summary>
    public Dictionary<string, object> Status() => new Dictionary<string, object>(StringComparer.Ordinal)
    {
        ["ok"] = true,
        ["hosting"] = IsHosting,
        ["paused"] = IsPaused,
        ["status"] = StatusLine,
        ["note"] = "debug pause only affects circuit synchronization; game time is unchanged"
    };
}
