// Stand-in for the mod loader's SuAPICore namespace: the mods only name it in a using, so it holds no loader type.
namespace SuAPICore;

/// <summary>Exists only so that the namespace exists.</summary>
public static class SuAPICoreNamespace
{
}
