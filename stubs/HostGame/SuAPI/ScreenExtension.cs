// Stand-in for the mod loader's ScreenExtension<T> (members the mods override): runs around one screen's update each frame.
namespace SuAPI;

public abstract class ScreenExtension<T> : IExtensionLink where T : class
{
    protected ScreenExtension(T host) { Host = host; }

    public T Host { get; }

    /// <summary>The next link of the chain (the next extension, or the screen's own update); set by the loader each frame.</summary>
    internal Action? Next { get; set; }

    public virtual void Attached() { }
    public virtual void Detached() { }

    public virtual void Update() => Update(true);

    /// <summary>With true the rest of the chain and the screen's own update run; with false they are skipped this frame.</summary>
    public virtual void Update(bool runHost)
    {
        if (runHost) Next?.Invoke();
    }

    void IExtensionLink.SetNext(Action<float> next) => Next = () => next(0f);
    void IExtensionLink.Attached() => Attached();
    void IExtensionLink.Detached() => Detached();
    void IExtensionLink.Update(float dt) => Update();
    void IExtensionLink.AfterUpdate(float dt, InvocationResult result) { }
}
