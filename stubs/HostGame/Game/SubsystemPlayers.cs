// Stand-in for the host game's SubsystemPlayers (members the mods call): the world's player slots and the player entities in it.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class SubsystemPlayers : Subsystem, IUpdateable
{
    private List<PlayerData> m_playersData = new();
    private List<ComponentPlayer> m_componentPlayers = new();
    private int m_nextPlayerIndex;

    public const int MaxPlayers = 4;

    public ReadOnlyList<PlayerData> PlayersData => new(m_playersData);
    public ReadOnlyList<ComponentPlayer> ComponentPlayers => new(m_componentPlayers);
    public Vector3 GlobalSpawnPosition { get; set; }

    public event Action<PlayerData>? PlayerAdded;
    public event Action<PlayerData>? PlayerRemoved;

    /// <summary>Gives the player the next free index and its game widget.</summary>
    public void AddPlayerData(PlayerData playerData)
    {
        if (m_playersData.Count >= MaxPlayers) throw new InvalidOperationException("Too many players.");
        if (m_playersData.Contains(playerData)) throw new InvalidOperationException("Player already added.");
        playerData.PlayerIndex = m_nextPlayerIndex++;
        playerData.GameWidget = new GameWidget(playerData, m_playersData.Count);
        m_playersData.Add(playerData);
        PlayerAdded?.Invoke(playerData);
    }

    public void RemovePlayerData(PlayerData playerData)
    {
        if (!m_playersData.Remove(playerData)) throw new InvalidOperationException("Player not found.");
        if (playerData.ComponentPlayer != null) Project.RemoveEntity(playerData.ComponentPlayer.Entity, true);
        PlayerRemoved?.Invoke(playerData);
        playerData.Dispose();
    }

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>Each player slot's frame (its death and respawn).</summary>
    public void Update(float dt)
    {
        foreach (PlayerData playerData in m_playersData.ToList()) playerData.Update();
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        m_nextPlayerIndex = valuesDictionary.GetValue("NextPlayerIndex", 0);
        GlobalSpawnPosition = valuesDictionary.GetValue("GlobalSpawnPosition", Vector3.Zero);
        foreach (KeyValuePair<string, object> pair in valuesDictionary.GetValue("Players", new ValuesDictionary()).OrderBy(p => int.Parse(p.Key)))
        {
            var playerData = new PlayerData(Project);
            playerData.Load((ValuesDictionary)pair.Value);
            playerData.GameWidget = new GameWidget(playerData, m_playersData.Count);
            m_playersData.Add(playerData);
        }
    }

    protected override void Save(ValuesDictionary valuesDictionary)
    {
        valuesDictionary.SetValue("NextPlayerIndex", m_nextPlayerIndex);
        valuesDictionary.SetValue("GlobalSpawnPosition", GlobalSpawnPosition);
        var players = new ValuesDictionary();
        for (int i = 0; i < m_playersData.Count; i++)
        {
            var values = new ValuesDictionary();
            m_playersData[i].Save(values);
            if (m_playersData[i].ComponentPlayer != null) values.SetValue("SpawnPosition", m_playersData[i].ComponentPlayer.ComponentBody.Position);
            players.SetValue(i.ToString(), values);
        }
        valuesDictionary.SetValue("Players", players);
    }

    /// <summary>A player entity joins its PlayerData (by its "Player" value PlayerIndex) and its GUI.</summary>
    protected override void OnEntityAdded(Entity entity)
    {
        ComponentPlayer? componentPlayer = entity.FindComponent<ComponentPlayer>();
        if (componentPlayer == null) return;
        int index = componentPlayer.ValuesDictionary.GetValue("PlayerIndex", -1);
        PlayerData? playerData = m_playersData.FirstOrDefault(p => p.PlayerIndex == index);
        if (playerData != null)
        {
            componentPlayer.PlayerData = playerData;
            playerData.ComponentPlayer = componentPlayer;
            componentPlayer.ComponentGui.AttachGui(playerData.GameWidget.GuiWidget);
        }
        m_componentPlayers.Add(componentPlayer);
    }

    protected override void OnEntityRemoved(Entity entity)
    {
        ComponentPlayer? componentPlayer = entity.FindComponent<ComponentPlayer>();
        if (componentPlayer == null) return;
        m_componentPlayers.Remove(componentPlayer);
        componentPlayer.ComponentGui.DetachGui();
        if (componentPlayer.PlayerData != null && componentPlayer.PlayerData.ComponentPlayer == componentPlayer) componentPlayer.PlayerData.ComponentPlayer = null!;
    }
}
