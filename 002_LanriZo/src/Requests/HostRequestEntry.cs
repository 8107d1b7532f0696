using System;

namespace LanriZo.Requests;

/// <summary>One pending request in <see cref="HostRequestQueue"/>; immutable once queued.</summary>
public sealed class HostRequestEntry
{
    public HostRequestEntry(long id, int kind, int clientId, string name, string identity, double createdSeconds,
        Action<bool, string> decided)
    {
        Id = id;
        Kind = kind;
        ClientId = clientId;
        Name = name ?? string.Empty;
        Identity = identity ?? string.Empty;
        CreatedSeconds = createdSeconds;
        Decided = decided;
    }

    public long Id { get; }
    /// <summary>One of the <see cref="HostRequestKind"/> constants.</summary>
    public int Kind { get; }
    public int ClientId { get; }
    public string Name { get; }
    public string Identity { get; }
    /// <summary>Real time (seconds) when the request arrived.</summary>
    public double CreatedSeconds { get; }
    /// <summary>Called once with (approved, note) when the host decides.</summary>
    public Action<bool, string> Decided { get; }
}
