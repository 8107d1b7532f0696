/*
 * Checks that ClientWorldInfoReplica.Apply accepts a snapshot only when its WorldTimeRevision is
 * above the last one applied, and that Reset clears that state.
 */
using LanriZo.Modules;
using LanriZo.Net;
using Xunit;

namespace Tests.Modules;

public class ClientWorldInfoReplicaTests
{
    [Fact]
    public void OnlyNewerRevisionsApplyUntilReset()
    {
        var replica = new ClientWorldInfoReplica();

        Assert.True(replica.Apply(new WorldInfoSnapshot { WorldTimeRevision = 5 }));
        // An equal revision is refused, as is a lower one.
        Assert.False(replica.Apply(new WorldInfoSnapshot { WorldTimeRevision = 5 }));
        Assert.False(replica.Apply(new WorldInfoSnapshot { WorldTimeRevision = 4 }));
        Assert.True(replica.Apply(new WorldInfoSnapshot { WorldTimeRevision = 6 }));

        replica.Reset();
        Assert.False(replica.HasAuthoritative);
        // Revision 1 is below the 6 applied before, but it is accepted after Reset.
        Assert.True(replica.Apply(new WorldInfoSnapshot { WorldTimeRevision = 1 }));
    }
}
