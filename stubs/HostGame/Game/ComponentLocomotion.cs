// Stand-in for the host game's ComponentLocomotion (members the mods call; private fields written by name): the walk, turn and jump orders and creative flight.
using Engine;
using GameEntitySystem;

namespace Game;

public class ComponentLocomotion : Component
{
    private Vector2 m_lookAngles;

    public bool IsCreativeFlyEnabled { get; set; }
    public int? LadderValue { get; set; }
    public float CreativeFlySpeed { get; set; } = 10f;
    public Vector2? LastWalkOrder { get; set; }
    public Vector2 LastTurnOrder { get; set; }
    public float LastJumpOrder { get; set; }
    public Vector2 LookAngles { get => m_lookAngles; set => m_lookAngles = value; }
}
