// Stand-in for the host game's ComponentSpawn (members the mods call; backing fields written by name): when a creature is due to despawn.
using GameEntitySystem;

namespace Game;

public class ComponentSpawn : Component
{
    public double? DespawnTime { get; internal set; }
}
