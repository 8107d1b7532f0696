// Stand-in for the host game's StateMachine (members the mods call): named states, one of them current.
namespace Game;

public class StateMachine
{
    private readonly Dictionary<string, (Action? Enter, Action? Update, Action? Leave)> m_states = new();

    public string CurrentState { get; private set; } = null!;
    public string PreviousState { get; private set; } = null!;

    public void AddState(string name, Action? enter, Action? update, Action? leave) => m_states[name] = (enter, update, leave);

    /// <summary>
    /// Moving to the current state runs its Leave and then its Enter again here, whereas the host
    /// game ignores such a move.
    /// </summary>
    public void TransitionTo(string name)
    {
        if (CurrentState != null && m_states.TryGetValue(CurrentState, out var current)) current.Leave?.Invoke();
        PreviousState = CurrentState!;
        CurrentState = name;
        if (name != null && m_states.TryGetValue(name, out var next)) next.Enter?.Invoke();
    }

    public void Update()
    {
        if (CurrentState != null && m_states.TryGetValue(CurrentState, out var current)) current.Update?.Invoke();
    }
}
