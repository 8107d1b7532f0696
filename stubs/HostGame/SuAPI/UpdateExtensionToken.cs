// Stand-in for the mod loader's UpdateExtensionToken (members the mods call): disposing it removes the registration.
namespace SuAPI;

public sealed class UpdateExtensionToken : IDisposable
{
    private Action? m_dispose;

    internal UpdateExtensionToken(Action dispose) { m_dispose = dispose; }

    public void Dispose()
    {
        Action? dispose = m_dispose;
        m_dispose = null;
        dispose?.Invoke();
    }
}
