/*
 * Tests the GetOrAdd and TryRemove extensions on IDictionary.
 */
namespace Cyriren.SearchEngine.Tests;

public class DictionaryExtensionMethodsTests
{
    [Fact]
    public void GetOrAddRunsTheFactoryOnlyForAMissingKeyAndStoresItsValue()
    {
        IDictionary<string, int> dictionary = new Dictionary<string, int> { ["a"] = 1 };
        var runs = 0;

        // The key "a" is present, so the factory is skipped and runs stays 0.
        Assert.Equal(1, dictionary.GetOrAdd("a", _ => ++runs));
        // The key is missing, so the factory returns key.Length 3 plus runs 0, and the
        // post-increment then makes runs 1.
        Assert.Equal(3, dictionary.GetOrAdd("bcd", key => key.Length + runs++));
        // Returns the stored 3 without calling the factory, so runs stays 1.
        Assert.Equal(3, dictionary.GetOrAdd("bcd", _ => ++runs));
        Assert.Equal(1, runs);
        Assert.Equal(3, dictionary["bcd"]);
    }

    [Fact]
    public void TryRemoveRemovesAPresentKeyAndIsFalseForAMissingOne()
    {
        IDictionary<string, int> dictionary = new Dictionary<string, int> { ["a"] = 1 };

        Assert.True(dictionary.TryRemove("a"));
        Assert.False(dictionary.TryRemove("a"));
        Assert.Empty(dictionary);
    }
}
