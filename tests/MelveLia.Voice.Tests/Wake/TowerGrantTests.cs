using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Wake;

namespace MelveLia.Voice.Tests;

public class TowerGrantTests
{
    [Fact]
    public void SignedOutHoldsNoTower()
    {
        VoicePaths.SetRootForTests(Directory.CreateTempSubdirectory("voice-tower").FullName);
        Assert.False(TowerGrant.Held());
    }

    [Theory]
    [InlineData(false, true, true, false)] // no grant, no card, whatever else
    [InlineData(true, false, true, true)]
    [InlineData(true, true, false, true)]  // on, and Tower since removed: shown so it can be turned off
    [InlineData(true, false, false, false)]
    public void TheCardShowsOnlyWithTheGrant(bool held, bool on, bool installed, bool shown) =>
        Assert.Equal(shown, TowerGrant.ShowsCard(held, on, installed));
}
