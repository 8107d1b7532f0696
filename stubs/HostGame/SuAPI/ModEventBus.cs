// Stand-in for the mod loader's event bus: keeps the registered update and screen extensions and runs them around their hosts each frame.
namespace SuAPI;

public sealed class ModEventBus : IModEventBus
{
    private sealed class Registration
    {
        public required Type HostType;
        public required string Name;
        public required EventPriority Priority;
        public required int Order;
        public required Func<object, IExtensionLink> Factory;
        public readonly Dictionary<object, IExtensionLink> Extensions = new(ReferenceEqualityComparer.Instance);
    }

    private readonly List<Registration> m_registrations = new();
    private int m_nextOrder;

    public UpdateExtensionRegistry Registry { get; } = new();

    public UpdateExtensionToken RegisterUpdateExtension<T>(string name, Func<T, UpdateExtension<T>> factory, EventPriority priority) where T : class =>
        Add(typeof(T), name, priority, host => factory((T)host));

    /// <summary>Creates one extension per screen of type <typeparamref name="T"/> and runs it around the screen's update each frame, until the token is disposed.</summary>
    public UpdateExtensionToken RegisterScreenExtension<T>(string name, Func<T, ScreenExtension<T>> factory, EventPriority priority) where T : class =>
        Add(typeof(T), name, priority, host => factory((T)host));

    private UpdateExtensionToken Add(Type hostType, string name, EventPriority priority, Func<object, IExtensionLink> factory)
    {
        var registration = new Registration { HostType = hostType, Name = name, Priority = priority, Order = m_nextOrder++, Factory = factory };
        m_registrations.Add(registration);
        return new UpdateExtensionToken(() =>
        {
            m_registrations.Remove(registration);
            DetachAll(registration);
        });
    }

    /// <summary>The extensions of one host in running order (priority, then registration), created and attached on first use.</summary>
    private List<IExtensionLink> LinksFor(object host)
    {
        var links = new List<IExtensionLink>();
        foreach (Registration registration in m_registrations.OrderBy(r => r.Priority).ThenBy(r => r.Order).ToList())
        {
            if (!registration.HostType.IsInstanceOfType(host)) continue;
            if (!registration.Extensions.TryGetValue(host, out IExtensionLink? link))
            {
                link = registration.Factory(host);
                if (link == null) continue;
                registration.Extensions[host] = link;
                link.Attached();
            }
            links.Add(link);
        }
        return links;
    }

    /// <summary>Runs a host's update: its extensions' Update chain ending in <paramref name="native"/> (unless suspended), then every extension's AfterUpdate.</summary>
    public void UpdateHost(object host, float dt, Action<float>? native)
    {
        bool executed = false;
        Action<float> end = d =>
        {
            if (native == null) { executed = true; return; }
            if (host is Game.IUpdateable updateable && Registry.IsSuspended(updateable)) return;
            var scopes = host is Game.IUpdateable u ? Registry.EnterScopes(u, d) : new List<IDisposable>();
            try { native(d); executed = true; }
            finally { for (int i = scopes.Count - 1; i >= 0; i--) scopes[i]?.Dispose(); }
        };
        List<IExtensionLink> links = LinksFor(host);
        if (links.Count == 0) { end(dt); return; }
        for (int i = links.Count - 1; i >= 0; i--)
        {
            IExtensionLink link = links[i];
            Action<float> next = end;
            link.SetNext(d => next(d));
            end = d => link.Update(d);
        }
        end(dt);
        foreach (IExtensionLink link in links) link.AfterUpdate(dt, new InvocationResult(executed));
    }

    /// <summary>Runs a screen's update through its screen extensions' chain.</summary>
    public void UpdateScreen(object screen, Action native)
    {
        List<IExtensionLink> links = LinksFor(screen);
        Action end = native;
        for (int i = links.Count - 1; i >= 0; i--)
        {
            IExtensionLink link = links[i];
            Action next = end;
            link.SetNext(_ => next());
            end = () => link.Update(0f);
        }
        end();
    }

    /// <summary>Detaches the extensions of a host that left the world.</summary>
    public void ForgetHost(object host)
    {
        foreach (Registration registration in m_registrations.ToList())
        {
            if (registration.Extensions.Remove(host, out IExtensionLink? link)) link.Detached();
        }
    }

    /// <summary>Detaches every extension (at exit, before the mods' OnUnload); returns how many were detached.</summary>
    public int DetachAll() => m_registrations.ToList().Sum(DetachAll);

    private static int DetachAll(Registration registration)
    {
        List<IExtensionLink> links = registration.Extensions.Values.ToList();
        registration.Extensions.Clear();
        foreach (IExtensionLink link in links) link.Detached();
        return links.Count;
    }
}

/// <summary>The loader's untyped view of an update or screen extension.</summary>
internal interface IExtensionLink
{
    void SetNext(Action<float> next);
    void Attached();
    void Detached();
    void Update(float dt);
    void AfterUpdate(float dt, InvocationResult result);
}
