// Stand-in for the mod loader's UpdateExtensionRegistry (members the mods call): suspends hosts' own updates and wraps them in scopes.
using Game;

namespace SuAPI;

public sealed class UpdateExtensionRegistry
{
    private sealed class Scope
    {
        public required string Owner;
        public required Func<float, IDisposable> Enter;
        public required EventPriority Priority;
        public required int Order;
    }

    private readonly Dictionary<IUpdateable, HashSet<string>> m_suspended = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<IUpdateable, List<Scope>> m_scopes = new(ReferenceEqualityComparer.Instance);
    private int m_nextOrder;

    public static UpdateExtensionRegistry For(IModEventBus bus) => ((ModEventBus)bus).Registry;

    /// <summary>The host's own update is skipped while any owner keeps it suspended.</summary>
    public void SuspendHostUpdates(string owner, IUpdateable host)
    {
        if (!m_suspended.TryGetValue(host, out HashSet<string>? owners)) m_suspended[host] = owners = new HashSet<string>();
        owners.Add(owner);
    }

    public void ResumeHostUpdates(string owner, IUpdateable host)
    {
        if (m_suspended.TryGetValue(host, out HashSet<string>? owners) && owners.Remove(owner) && owners.Count == 0) m_suspended.Remove(host);
    }

    /// <summary>Each time the host's own update runs, <paramref name="enter"/> is called first and its result disposed after; disposing the returned handle removes the scope.</summary>
    public IDisposable RegisterHostUpdateScope(string owner, IUpdateable host, Func<float, IDisposable> enter, EventPriority priority)
    {
        var scope = new Scope { Owner = owner, Enter = enter, Priority = priority, Order = m_nextOrder++ };
        if (!m_scopes.TryGetValue(host, out List<Scope>? list)) m_scopes[host] = list = new List<Scope>();
        list.Add(scope);
        return new UpdateExtensionToken(() =>
        {
            if (m_scopes.TryGetValue(host, out List<Scope>? l) && l.Remove(scope) && l.Count == 0) m_scopes.Remove(host);
        });
    }

    internal bool IsSuspended(IUpdateable host) => m_suspended.ContainsKey(host);

    internal List<IDisposable> EnterScopes(IUpdateable host, float dt)
    {
        var entered = new List<IDisposable>();
        if (!m_scopes.TryGetValue(host, out List<Scope>? list)) return entered;
        foreach (Scope scope in list.OrderBy(s => s.Priority).ThenBy(s => s.Order).ToList()) entered.Add(scope.Enter(dt));
        return entered;
    }
}
