// Stand-in for the mod loader's SuAPICore.Entities namespace: the mods only name it in a using, so it holds no loader type.
namespace SuAPICore.Entities;

/// <summary>Exists only so that the namespace exists.</summary>
public static class EntitiesNamespace
{
}
