/*
 * Tests PatchHelper conversion, diffing and empty patches. Conversion is expected to sort holders
 * and keep only token holders that are document holders. It lowercases names, merges tokens
 * sharing a name and ValueId, orders tokens by name, and lowercases, splits and sorts terms,
 * cutting values to 300 characters. A diff reports holder changes and changed tokens, or null
 * without a base or a change.
 */
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Internals;

namespace Cyriren.SearchEngine.Tests;

public class PatchHelperTests
{
    /// <summary>
    /// Fixed Guids give a known sort order a, b, c, x. _x is never a document holder here.
    /// </summary>
    private static readonly Guid _a = new("00000000-0000-0000-0000-00000000000a");
    private static readonly Guid _b = new("00000000-0000-0000-0000-00000000000b");
    private static readonly Guid _c = new("00000000-0000-0000-0000-00000000000c");
    private static readonly Guid _x = new("00000000-0000-0000-0000-0000000000ff");

    /// <summary>
    /// Every converted document gets the id _a, which the diff test checks on the patch.
    /// </summary>
    private static DocumentEntity Convert(Guid[] holders, params Token[] tokens) =>
        PatchHelper.ConvertApiDocumentToDocumentEntity(new() { Id = _a, Holders = holders, Tokens = tokens });

    [Fact]
    public void ConvertSortsFiltersLowercasesAndMergesTokens()
    {
        // Tag 5 and TAG 5 merge. Their holders _c and _a (with _x filtered out) plus _b sort to a,
        // b, c. Tag 2 loses its only holder, _x, and is dropped. Empty keeps its slot with no
        // holders.
        var document = Convert([_c, _a, _b],
                               new() { TokenName = "Title", ValueId = 1, TextValue = "Red car", StringValue = "X1",
                                       Terms = [new() { Value = "a" }, new() { Value = "b" }], Holders = [_a] },
                               new() { TokenName = "Tag", ValueId = 5, StringValue = "One", Holders = [_c, _x, _a] },
                               new() { TokenName = "TAG", ValueId = 5, Terms = [new() { Value = "Two" }], Holders = [_b] },
                               new() { TokenName = "Tag", ValueId = 2, NumberValue = 7, Holders = [_x] },
                               new() { TokenName = "Empty", ValueId = 3, Holders = [] });

        Assert.Equal([_a, _b, _c], document.Holders);
        Assert.Equal(["empty 3", "tag 5", "title 1"], document.Tokens.Select(x => $"{x.Name} {x.ValueId}"));

        var tag = document.Tokens[1];
        Assert.Equal([_a, _b, _c], tag.Holders);
        // The string value "One" becomes the lowercase term "one", and the String property keeps
        // the original "One".
        Assert.Equal(["one", "two"], tag.Terms);
        Assert.Equal("One", tag.String);

        var title = document.Tokens[2];
        // With a text value, Text joins the text, the string and the term values with spaces.
        Assert.Equal("Red car X1 a b", title.Text);
        Assert.Null(title.Terms);
        Assert.Empty(document.Tokens[0].Holders);
    }

    [Fact]
    public void TermsFollowTheSplitRuleAndAreLowercasedCutAndSorted()
    {
        var longValue = new string('Q', 350);
        var token = Convert([_a], new Token
        {
            TokenName = "t", StringValue = longValue, Holders = [_a],
            Terms =
            [
                new() { Value = "Whole Value", SplitRule = TermSplitRule.None },
                new() { Value = "by  Spaces", SplitRule = TermSplitRule.BySpaces },
                new() { Value = "x.y, z", SplitRule = TermSplitRule.ByPunctuation },
                new() { Value = "" }
            ]
        }).Tokens.Single();

        // Terms sort ordinally. The double space produces no empty term, and the empty value
        // produces none. The 350-character string becomes a lowercase term of 300.
        Assert.Equal(["by", new string('q', 300), "spaces", "whole value", "x", "y", "z"], token.Terms);
        Assert.Equal(300, token.String!.Length);
    }

    [Fact]
    public void WithoutDocumentHoldersTokenHoldersPassUnfiltered()
    {
        // With no document holders there is nothing to filter against, so _x stays and the holders
        // are only sorted.
        var token = Convert([], new Token { TokenName = "t", Holders = [_x, _b] }).Tokens.Single();

        Assert.Equal([_b, _x], token.Holders);
    }

    [Fact]
    public void DiffReportsHoldersAndAddedRemovedAndChangedTokens()
    {
        // "kept" is identical in both versions, and "moved" changes only its holder. "changed"
        // changes its value, "removed" exists only in the base and "added" only in the new
        // version.
        var @base = Convert([_a, _b],
                            new() { TokenName = "kept", ValueId = 1, StringValue = "same", Holders = [_a] },
                            new() { TokenName = "moved", ValueId = 1, StringValue = "v", Holders = [_a] },
                            new() { TokenName = "changed", ValueId = 1, NumberValue = 1, Holders = [_a] },
                            new() { TokenName = "removed", ValueId = 1, Holders = [_b] });
        var document = Convert([_a, _c],
                               new() { TokenName = "kept", ValueId = 1, StringValue = "same", Holders = [_a] },
                               new() { TokenName = "moved", ValueId = 1, StringValue = "v", Holders = [_c] },
                               new() { TokenName = "changed", ValueId = 1, NumberValue = 2, Holders = [_a] },
                               new() { TokenName = "added", ValueId = 1, Holders = [_c] });

        var patch = PatchHelper.BuildDiffPatch(document, @base)!;

        Assert.Equal(_a, patch.Id);
        Assert.Equal([_c], patch.AddedHolders);
        Assert.Equal([_b], patch.RemovedHolders);
        // Patch tokens come in name order, and "kept" is absent. "changed" lists no holders
        // because they did not change.
        Assert.Equal(["added +c -", "changed + -", "moved +c -a", "removed + -b"],
                     patch.Tokens.Select(x => $"{x.Name} +{Names(x.AddedHolders)} -{Names(x.RemovedHolders)}"));
        // A changed token carries the new value, 2, not the base's 1.
        Assert.Equal(2, patch.Tokens[1].Int);
    }

    /// <summary>
    /// Any Guid other than _a or _b prints as "c".
    /// </summary>
    private static string Names(Guid[] holders) =>
        string.Join(",", holders.Select(x => x == _a ? "a" : x == _b ? "b" : "c"));

    [Fact]
    public void DiffIsNullWithoutBaseOrChange()
    {
        var document = Convert([_a], new Token { TokenName = "t", StringValue = "v", Holders = [_a] });
        // Differs only in the case of the token name, which conversion lowercases, so the diff
        // finds no change.
        var same = Convert([_a], new Token { TokenName = "T", StringValue = "v", Holders = [_a] });

        Assert.Null(PatchHelper.BuildDiffPatch(document, null));
        Assert.Null(PatchHelper.BuildDiffPatch(document, same));
    }

    [Fact]
    public void EmptyPatchHasTheIdAndNothingElse()
    {
        var patch = PatchHelper.CreateEmptyPatch(_b);

        Assert.Equal(_b, patch.Id);
        Assert.Empty(patch.AddedHolders);
        Assert.Empty(patch.RemovedHolders);
        Assert.Empty(patch.Tokens);
    }
}
