using LanriZo.Terrain;
using Xunit;

namespace Tests.Engine;

public class EditDropPolicyTests
{
    [Fact]
    public void OnlyReplacingABlockWithOtherContentsDestroysIt()
    {
        Assert.True(EditDropPolicy.DestroysOldBlock(2, 0));
        Assert.True(EditDropPolicy.DestroysOldBlock(2, 3));
        Assert.False(EditDropPolicy.DestroysOldBlock(0, 3));
        Assert.False(EditDropPolicy.DestroysOldBlock(2, 2));
        Assert.Equal(EditDropSkipReason.AirBefore, EditDropPolicy.NoDestructionReason(0));
        Assert.Equal(EditDropSkipReason.NotDestroyed, EditDropPolicy.NoDestructionReason(2));
    }
}
