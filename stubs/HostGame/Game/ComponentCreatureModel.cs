// Stand-in for the host game's ComponentCreatureModel (members the mods call; auto-property backing fields written by name): a creature's animation inputs and its eyes.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentCreatureModel : Component
{
    /// <summary>The red hurt flash (private in the host; the mods write it by name).</summary>
    private float m_injuryColorFactor;

    public ComponentBody ComponentBody { get; private set; } = null!;
    public bool AttackOrder { get; set; }
    public float AimHandAngleOrder { get; set; }
    public Vector3 InHandItemOffsetOrder { get; set; }
    public Vector3 InHandItemRotationOrder { get; set; }
    public bool RowLeftOrder { get; set; }
    public bool RowRightOrder { get; set; }
    public float DeathPhase { get; private set; }
    public Vector3 DeathCauseOffset { get; private set; }
    /// <summary>Eye height above the body's feet.</summary>
    public float EyeHeight { get; set; } = 1.6f;

    public Vector3 EyePosition => ComponentBody.Position + new Vector3(0f, EyeHeight, 0f);
    public Quaternion EyeRotation => ComponentBody.Rotation;

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        ComponentBody = Entity.FindComponent<ComponentBody>(true);
    }
}
