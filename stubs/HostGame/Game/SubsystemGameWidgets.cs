// Stand-in for the host game's SubsystemGameWidgets (members the mods call): the game widgets (one per local player's view) of the open world.
using Engine;
using GameEntitySystem;

namespace Game;

public class SubsystemGameWidgets : Subsystem
{
    private readonly HashSet<GameWidget> m_removedGameWidgets = new();

    /// <summary>The game widgets of the world's players, in player order.</summary>
    public ReadOnlyList<GameWidget> GameWidgets =>
        new(Project.FindSubsystem<SubsystemPlayers>(true).PlayersData.Select(p => p.GameWidget).Where(w => w != null && !m_removedGameWidgets.Contains(w)).ToList());

    /// <summary>Distance from the nearest view (a player's position); MaxValue when there is none.</summary>
    public float CalculateDistanceFromNearestView(Vector3 position)
    {
        float distance = float.MaxValue;
        foreach (GameWidget gameWidget in GameWidgets)
        {
            ComponentBody? body = gameWidget.PlayerData?.ComponentPlayer?.ComponentBody;
            if (body != null) distance = MathF.Min(distance, Vector3.Distance(body.Position, position));
        }
        return distance;
    }

    private void RemoveGameWidget(GameWidget gameWidget)
    {
        m_removedGameWidgets.Add(gameWidget);
        gameWidget.ParentWidget?.Children.Remove(gameWidget);
    }
}
