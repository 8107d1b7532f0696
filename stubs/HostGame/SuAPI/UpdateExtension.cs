// Stand-in for the mod loader's UpdateExtension<T> (members the mods override): runs around one host's update each frame.
namespace SuAPI;

public abstract class UpdateExtension<T> : IExtensionLink where T : class
{
    protected UpdateExtension(T host) { Host = host; }

    public T Host { get; }

    /// <summary>The next link of the chain (the next extension, or the host's own update); set by the loader each frame.</summary>
    internal Action<float>? Next { get; set; }

    public virtual void Attached() { }
    public virtual void Detached() { }

    /// <summary>The base call runs the rest of the chain and, at its end, the host's own update; not calling it skips them.</summary>
    public virtual void Update(float dt) => Next?.Invoke(dt);

    public virtual void AfterUpdate(float dt, InvocationResult result) { }

    void IExtensionLink.SetNext(Action<float> next) => Next = next;
    void IExtensionLink.Attached() => Attached();
    void IExtensionLink.Detached() => Detached();
    void IExtensionLink.Update(float dt) => Update(dt);
    void IExtensionLink.AfterUpdate(float dt, InvocationResult result) => AfterUpdate(dt, result);
}
