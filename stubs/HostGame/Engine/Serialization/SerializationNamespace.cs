// Stand-in for the host game's Engine.Serialization namespace: the mods only name it in a using, so it holds no host type.
namespace Engine.Serialization;

/// <summary>Exists only so that the namespace exists.</summary>
public static class SerializationNamespace
{
}
