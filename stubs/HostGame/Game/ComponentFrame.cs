// Stand-in for the host game's ComponentFrame (members the mods call): an entity's position and rotation.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentFrame : Component
{
    public Vector3 Position { get; set; }
    public Quaternion Rotation { get; set; } = Quaternion.Identity;

    /// <summary>Rotation then translation.</summary>
    public Matrix Matrix
    {
        get
        {
            Matrix m = Matrix.CreateFromQuaternion(Rotation);
            m.Translation = Position;
            return m;
        }
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        Position = valuesDictionary.GetValue("Position", Position);
        Rotation = valuesDictionary.GetValue("Rotation", Rotation);
    }
}
