/*
 * Tests ProfileHelper.GetProfileId. The id depends on the set of holders, not their order, and a
 * single holder is its own id. An empty or null list gives null.
 */
using Cyriren.SearchEngine.Internals;

namespace Cyriren.SearchEngine.Tests;

public class ProfileHelperTests
{
    [Fact]
    public void SameSetGivesSameIdInAnyOrderAndAnotherSetAnother()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();

        var id = ProfileHelper.GetProfileId([a, b, c]);

        Assert.Equal(id, ProfileHelper.GetProfileId([c, a, b]));
        Assert.NotEqual(id, ProfileHelper.GetProfileId([a, b]));
        // Changing one member of the set changes the id.
        Assert.NotEqual(id, ProfileHelper.GetProfileId([a, b, Guid.NewGuid()]));
    }

    [Fact]
    public void OneHolderIsItsOwnProfileAndNoneHasNone()
    {
        var holder = Guid.NewGuid();

        Assert.Equal(holder, ProfileHelper.GetProfileId([holder]));
        Assert.Null(ProfileHelper.GetProfileId([]));
        Assert.Null(ProfileHelper.GetProfileId(null));
    }
}
