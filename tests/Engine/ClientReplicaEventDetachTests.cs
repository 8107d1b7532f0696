/*
 * Checks that ClientReplicaEventDetach removes from an event only those handlers whose target is
 * of the named type. Two objects subscribe to one event and only the first object's type is
 * detached. Raising the event then reaches only the second object, HasHandler still finds the
 * second object's handler, and an event name that does not exist reports failure.
 */
using LanriZo.Engine;
using Xunit;

namespace Tests.Engine;

public class ClientReplicaEventDetachTests
{
    private class Source { public event Action<int>? Stopped; public void Raise() => Stopped?.Invoke(1); }
    private sealed class EngineBehavior { public int Calls; public void MovingBlocksStopped(int v) => Calls++; }
    private sealed class Shell { public int Calls; public void OnPresentationStopped(int v) => Calls++; }

    [Fact]
    public void OnlyTheHandlersOfTheNamedTypeAreRemoved()
    {
        var source = new Source();
        var engine = new EngineBehavior();
        var shell = new Shell();
        source.Stopped += engine.MovingBlocksStopped;
        source.Stopped += shell.OnPresentationStopped;

        ClientEventDetachResult result = ClientReplicaEventDetach.DetachDeclaredHandlers(source, "Stopped", typeof(EngineBehavior));
        source.Raise();

        Assert.True(result.Succeeded);
        Assert.Equal(1, result.Removed);
        // After the detach and one raise, the detached engine handler has 0 calls and the
        // remaining shell handler has 1.
        Assert.Equal((0, 1), (engine.Calls, shell.Calls));
        Assert.True(ClientReplicaEventDetach.HasHandler(source, "Stopped", shell, "OnPresentationStopped"));
        Assert.False(ClientReplicaEventDetach.DetachDeclaredHandlers(source, "Missing", typeof(EngineBehavior)).Succeeded);
    }
}
