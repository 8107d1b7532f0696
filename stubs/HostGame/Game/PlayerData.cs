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
        m_stateMachine.AddState("Playing", null, UpdatePlaying, null);
        m_stateMachine.AddState("PlayerDead", EnterPlayerDead, UpdatePlayerDead, null);
        m_stateMachine.AddState("PrepareSpawn", null, UpdatePrepareSpawn, null);
        m_stateMachine.TransitionTo("Playing");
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

    /// <summary>One frame of the player slot (run by SubsystemPlayers): playing, dead, or spawning again.</summary>
    public void Update() => m_stateMachine.Update();

    /// <summary>A player whose health reached zero is dead; one whose entity is gone spawns again.</summary>
    private void UpdatePlaying()
    {
        if (ComponentPlayer == null) m_stateMachine.TransitionTo("PrepareSpawn");
        else if (ComponentPlayer.ComponentHealth != null && ComponentPlayer.ComponentHealth.Health <= 0f) m_stateMachine.TransitionTo("PlayerDead");
    }

    private void EnterPlayerDead()
    {
        m_playerDeathTime = Time.RealTime;
        GameWidget.ActiveCamera = GameWidget.FindCamera<DeathCamera>();
    }

    /// <summary>The death screen: 1.5 s after the death, a tap with no dialog open ends it: the game menu in Cruel mode,
    /// otherwise the entity is removed and spawns again.</summary>
    private void UpdatePlayerDead()
    {
        if (ComponentPlayer == null) { m_stateMachine.TransitionTo("PrepareSpawn"); return; }
        if (Time.RealTime - m_playerDeathTime < 1.5 || !GameWidget.Input.Any || DialogsManager.HasDialogs(GameWidget.GuiWidget)) return;
        if (Project.FindSubsystem<SubsystemGameInfo>(true).WorldSettings.GameMode == GameMode.Cruel) DialogsManager.ShowDialog(GameWidget.GuiWidget, new GameMenuDialog(ComponentPlayer));
        else Project.RemoveEntity(ComponentPlayer.Entity, true);
    }

    /// <summary>The stand-in spawns again at once at the spawn position (no spawn dialog, the terrain is there).</summary>
    private void UpdatePrepareSpawn()
    {
        if (ComponentPlayer == null) SpawnPlayer(SpawnPosition, SpawnMode.Respawn);
        m_playerDeathTime = null;
        GameWidget.ActiveCamera = GameWidget.FindCamera<FppCamera>();
        m_stateMachine.TransitionTo("Playing");
    }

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
