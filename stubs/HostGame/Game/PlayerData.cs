// Stand-in for the host game's PlayerData (members the mods call): a player slot of a world (name, class, spawn point) and its entity once spawned.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class PlayerData : IDisposable
{
    public PlayerData(Project project)
    {
        Project = project;
    }

    public Project Project { get; }
    public int PlayerIndex { get; internal set; }
    public string Name { get; set; } = "";
    public PlayerClass PlayerClass { get; set; }
    public WidgetInputDevice InputDevice { get; set; }
    public string CharacterSkinName { get; set; } = "";
    public float Level { get; set; } = 1f;
    public Vector3 SpawnPosition { get; set; }
    public ComponentPlayer ComponentPlayer { get; internal set; } = null!;
    public GameWidget GameWidget { get; internal set; } = null!;
    public bool IsReadyForPlaying => ComponentPlayer != null;

    /// <summary>A name is 1 to 32 characters, letters, digits and spaces, not starting or ending with a space.</summary>
    public static bool VerifyName(string name) =>
        !string.IsNullOrEmpty(name) && name.Length <= 32 && name.Trim() == name && name.All(c => char.IsLetterOrDigit(c) || c == ' ');

    public string GetEntityTemplateName() => PlayerClass == PlayerClass.Female ? "FemalePlayer" : "MalePlayer";

    /// <summary>Creates and adds this player's entity at a position.</summary>
    internal Entity CreateEntity(Vector3 position)
    {
        var values = new ValuesDictionary { { "Player", new ValuesDictionary { { "PlayerIndex", PlayerIndex } } } };
        Entity entity = DatabaseManager.CreateEntity(Project, GetEntityTemplateName(), values, true);
        entity.FindComponent<ComponentBody>(true).Position = position;
        Project.AddEntity(entity);
        return entity;
    }

    // The spawning members below are private in the host; the mods reach them by name (reflection).
    private enum SpawnMode
    {
        InitialIntro,
        InitialNoIntro,
        Respawn
    }

    private readonly StateMachine m_stateMachine = new();
    private double? m_playerDeathTime;

    /// <summary>The stand-in has no intro: a first spawn lands where it is asked to.</summary>
    private Vector3 FindNoIntroSpawnPosition(Vector3 desiredSpawnPosition, bool respawn) => desiredSpawnPosition;

    /// <summary>Creates this player's entity at the position (every spawn mode alike in the stand-in).</summary>
    private void SpawnPlayer(Vector3 position, SpawnMode spawnMode) => CreateEntity(position);

    internal void Load(ValuesDictionary values)
    {
        PlayerIndex = values.GetValue("PlayerIndex", PlayerIndex);
        Name = values.GetValue("Name", Name);
        PlayerClass = (PlayerClass)values.GetValue("PlayerClass", (int)PlayerClass);
        CharacterSkinName = values.GetValue("CharacterSkinName", CharacterSkinName);
        Level = values.GetValue("Level", Level);
        SpawnPosition = values.GetValue("SpawnPosition", SpawnPosition);
    }

    internal void Save(ValuesDictionary values)
    {
        values.SetValue("PlayerIndex", PlayerIndex);
        values.SetValue("Name", Name);
        values.SetValue("PlayerClass", (int)PlayerClass);
        values.SetValue("CharacterSkinName", CharacterSkinName);
        values.SetValue("Level", Level);
        values.SetValue("SpawnPosition", SpawnPosition);
    }

    public void Dispose() { }
}
