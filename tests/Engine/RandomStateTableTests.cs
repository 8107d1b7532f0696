/*
 * Checks that RandomStateTable.Capture reads the generator states of host objects into a table
 * keyed by name, and that Apply writes them into matching fields of client objects, counting host
 * entries that have no matching field as missing.
 */
using LanriZo.Engine;
using Xunit;

namespace Tests.Engine;

public class RandomStateTableTests
{
    private sealed class Spawner
    {
        /// <summary>
        /// Unset is left null on the client, so the later draw on client.Unset only works if Apply
        /// fills a null generator field rather than just updating an existing one.
        /// </summary>
        public global::Engine.Random Random = new(1);
        public global::Engine.Random Unset;
    }

    [Fact]
    public void ClientGeneratorsTakeTheHostStateAndDrawTheSameNumbers()
    {
        var host = new Spawner();
        // One draw moves the host state away from its seed, so equal draws afterwards show that
        // the current state was copied, not the seed.
        host.Random.Int();
        host.Unset = new global::Engine.Random(9);
        var client = new Spawner { Random = new global::Engine.Random(5) };

        Dictionary<string, long> states = RandomStateTable.Capture(new List<object> { host });
        int applied = RandomStateTable.Apply(new List<object> { client }, 77, states, out int missing);

        Assert.Equal(states.Count, applied);
        Assert.Equal(0, missing);
        // The client was seeded with 5, so equal draws here come only from the applied host state.
        Assert.Equal(host.Random.Int(), client.Random.Int());
        Assert.Equal(host.Unset.Int(), client.Unset.Int());
    }

    [Fact]
    public void HostEntriesWithoutAGeneratorHereAreCountedMissing()
    {
        // The key names a type and field that no object passed to Apply has, so its entry cannot
        // be written.
        var states = new Dictionary<string, long> { ["Nowhere.Field.m_state"] = 1 };

        Assert.Equal(0, RandomStateTable.Apply(new List<object> { new Spawner() }, 77, states, out int missing));
        Assert.Equal(1, missing);
    }
}
