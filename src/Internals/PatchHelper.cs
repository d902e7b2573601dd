/*
 * Turns API documents into entities and compares two entities into a patch. Conversion sorts the
 * document's holders, keeps only token holders that the document also holds, lowercases names and
 * terms, orders tokens by name and ValueId, and folds tokens with the same key into one. The diff
 * then walks both sorted token arrays and both sorted holder arrays in step, merge-style, and
 * emits only what was added, removed or changed. Every diff and merge here relies on that
 * ordering, so any entity passed to BuildDiffPatch must have been produced by the converter.
 */
namespace Cyriren.SearchEngine.Internals;

internal static class PatchHelper
{
    private static readonly Guid[] _emptyGuidArray = [];
    private static readonly TokenPatch[] _emptyTokenPatchArray = [];

    public static DocumentEntity ConvertApiDocumentToDocumentEntity(Api.Document document)
    {
        // Sorts the caller's holder array in place; the sorted order is what the binary searches
        // in SortAndFilterTokenHolders need.
        var documentHolders = SortDocumentHolders(document.Holders);

        return new()
               {
                   Id = document.Id,
                   Holders = documentHolders,
                   Tokens = ConvertApiTokensToTokenEntities(document.Tokens, documentHolders)
               };
    }

    private static TokenEntity[] ConvertApiTokensToTokenEntities(Api.Token[] tokens, Guid[] documentHolders)
    {
        // A token whose holders all fall outside the document's holders becomes null and is
        // dropped. OrderBy then groups equal name/ValueId pairs next to each other, so MergeTokens
        // can fold them.
        return MergeTokens(tokens.Select(x =>
                                     {
                                         var text = GetText(x);
                                         var stringValue = GetStringValue(x);
                                         var terms = GetTerms(x);
                                         var tokenHolders = SortAndFilterTokenHolders(x.Holders, documentHolders);

                                         return tokenHolders == null
                                                ? null
                                                : new TokenEntity()
                                                  {
                                                      Name = x.TokenName.ToLower(),
                                                      ValueId = x.ValueId,
                                                      Guid = x.GuidValue,
                                                      Int = x.NumberValue,
                                                      Money = x.DecimalValue,
                                                      DateTime = x.DateTimeValue,
                                                      String = stringValue,
                                                      Text = text,
                                                      Terms = terms,
                                                      Holders = tokenHolders
                                                  };
                                     })
                                 .Where(x => x != null)
                                 .OrderBy(x => x, _tokensComparer)!)
              .ToArray();
    }

    private static Guid[] SortDocumentHolders(Guid[] holders)
    {
        if (holders.Length < 2)
            //one or zero element array need not to sort
            return holders;

        Array.Sort(holders);
        return holders;
    }

    /// <summary>
    /// An empty token holder list, or a document with no holders, keeps the token as is. Otherwise
    /// only holders the document also has survive. For example, document holders [A,C] and token
    /// holders [C,B,A] are sorted to [A,B,C], B fails the search, and [A,C] is returned. Null means
    /// nothing survived and the caller drops the token.
    /// </summary>
    private static Guid[]? SortAndFilterTokenHolders(Guid[] tokenHolders, Guid[] documentHolders)
    {
        if (tokenHolders.Length == 0)
            return tokenHolders;

        if (tokenHolders.Length == 1)
        {
            if (documentHolders.Length == 0 ||
                Array.BinarySearch(documentHolders, tokenHolders[0]) >= 0)
                return tokenHolders;

            return null;
        }

        // Sorts the token's own array in place; the merge-style holder diff and merge later
        // require sorted holders.
        Array.Sort(tokenHolders);

        if (documentHolders.Length == 0)
            return tokenHolders;

        var allIsContained = true;

        for (int i = 0; i < tokenHolders.Length; i++)
        {
            if (Array.BinarySearch(documentHolders, tokenHolders[i]) >= 0)
                continue;

            allIsContained = false;
            break;
        }

        if (allIsContained)
            return tokenHolders;

        tokenHolders = [.. tokenHolders.Where(x => Array.BinarySearch(documentHolders, x) >= 0)];

        return tokenHolders.Length == 0
               ? null
               : tokenHolders;
    }

    /// <summary>
    /// Text, String and term values are joined into one searchable string. For example, Text "red
    /// car", String "Sedan" and terms "x" and "y" give "red car Sedan x y". Here String is not cut
    /// to 300 characters.
    /// </summary>
    private static string? GetText(Api.Token token)
    {
        if (string.IsNullOrWhiteSpace(token.TextValue))
            return null;

        var text = token.TextValue;
        if (!string.IsNullOrWhiteSpace(token.StringValue))
            //Text and String are values indexed by one token
            text += " " + token.StringValue;

        if (token.Terms?.Length > 0)
            text += " " + string.Join(" ", token.Terms.Select(x => x.Value));

        return text;
    }

    private static string? GetStringValue(Api.Token token)
    {
        if (token.StringValue == null)
            return null;

        // Stored String values are capped at 300 characters.
        return token.StringValue.Length <= 300
               ? token.StringValue
               : token.StringValue[..300];
    }

    /// <summary>
    /// Returns null whenever TextValue has content, so a token carries either Text or Terms.
    /// Otherwise the String value and the expanded terms are deduplicated by the set, blank entries
    /// are dropped, each entry is cut to 300 characters and lowercased, and the result is sorted
    /// with the default string order that MergeTokenTerms also uses.
    /// </summary>
    private static string[]? GetTerms(Api.Token token)
    {
        if (!string.IsNullOrWhiteSpace(token.TextValue))
            return null;

        HashSet<string>? terms = null;

        if (token.StringValue != null)
            terms = [token.StringValue.ToLower()];
        if (token.Terms?.Length > 0)
        {
            terms ??= [];

            foreach (Api.Term term in token.Terms)
                ExpandAndAddTerm(term, terms);
        }

        return terms is { Count: > 0 }
               ? [.. terms
                  .Where(x => !string.IsNullOrWhiteSpace(x))
                  .Select(x => x.Length <= 300 ? x : x[..300])
                  .Select(x => x.ToLower())
                  .OrderBy(x => x)]
               : null;
    }

    private static void ExpandAndAddTerm(Api.Term term, HashSet<string> terms)
    {
        if (String.IsNullOrEmpty(term.Value))
            return;

        var value = term.Value.ToLower();

        // The None rule adds the whole value, BySpaces splits on Separators.Spaces, and any other
        // rule splits on Separators.Punctuation. The set drops repeated pieces.
        if (term.SplitRule == TermSplitRule.None)
            terms.Add(value);
        else if (term.SplitRule == TermSplitRule.BySpaces)
            terms.UnionWith(value.Split(Separators.Spaces, StringSplitOptions.RemoveEmptyEntries));
        else
            terms.UnionWith(value.Split(Separators.Punctuation, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The shared empty arrays are reused, and Holders is left null.
    /// </summary>
    public static DocumentPatch CreateEmptyPatch(Guid documentId) =>
        new() { Id = documentId, AddedHolders = _emptyGuidArray, RemovedHolders = _emptyGuidArray, Tokens = _emptyTokenPatchArray, };

    /// <summary>
    /// Returns null both when there is no base to compare with and when neither the holders nor any
    /// token changed.
    /// </summary>
    public static DocumentPatch? BuildDiffPatch(DocumentEntity document, DocumentEntity? @base)
    {
        if (@base == null)
            return null;

        var isDocumentHoldersTheSame = !HoldersDiff(document.Holders, @base.Holders, out var addedHolders,
                                                    out var removedHolders);
        var isTokensTheSame = !TokensDiff(document.Tokens, @base.Tokens, out var tokens);

        if (isDocumentHoldersTheSame && isTokensTheSame)
            return null;

        return new() { Id = document.Id, AddedHolders = addedHolders, RemovedHolders = removedHolders, Tokens = tokens };
    }

    private readonly static TokensComparer _tokensComparer = new();

    /// <summary>
    /// Both arrays must be sorted by _tokensComparer with unique keys. A token with a smaller key
    /// exists only in the new array and is emitted as fully added. A larger key exists only in the
    /// old array and is emitted as fully removed. Equal keys get a per-token comparison.
    /// </summary>
    private static bool TokensDiff(TokenEntity[] newTokens, TokenEntity[] oldTokens, out TokenPatch[] diff)
    {
        var newTokenIndex = 0;
        var oldTokenIndex = 0;
        List<TokenPatch>? tokenPatches = null;

        while (newTokenIndex < newTokens.Length && oldTokenIndex < oldTokens.Length)
        {
            var newToken = newTokens[newTokenIndex];
            var oldToken = oldTokens[oldTokenIndex];

            var comparison = _tokensComparer.Compare(newToken, oldToken);

            if (comparison < 0)
            {
                tokenPatches ??= [];

                // A token with no holders is emitted with null instead of an empty array on the
                // changed side.
                tokenPatches.Add(CreateTokenPatch(newToken, newToken.Holders.Length == 0
                                                            ? null!
                                                            : newToken.Holders, _emptyGuidArray));
                newTokenIndex++;
            }
            else if (comparison > 0)
            {
                tokenPatches ??= [];

                tokenPatches.Add(CreateTokenPatch(oldToken, _emptyGuidArray, oldToken.Holders.Length == 0
                                                                             ? null!
                                                                             : oldToken.Holders));
                oldTokenIndex++;
            }
            else
            {
                // Only tokens whose holders or values differ produce a patch; unchanged pairs add
                // nothing.
                if (TokensDiff(newToken, oldToken, out var tokenPatch))
                {
                    tokenPatches ??= [];
                    tokenPatches.Add(tokenPatch!);
                }

                newTokenIndex++;
                oldTokenIndex++;
            }
        }

        while (newTokenIndex < newTokens.Length)
        {
            var newToken = newTokens[newTokenIndex];

            tokenPatches ??= [];

            tokenPatches.Add(CreateTokenPatch(newToken, newToken.Holders.Length == 0
                                                        ? null!
                                                        : newToken.Holders, _emptyGuidArray));
            newTokenIndex++;
        }

        // Old tokens left over after the walk have no counterpart in the new document, so each is
        // emitted as removed.
        while (oldTokenIndex < oldTokens.Length)
        {
            var oldToken = oldTokens[oldTokenIndex];

            tokenPatches ??= [];

            tokenPatches.Add(CreateTokenPatch(oldToken, _emptyGuidArray, oldToken.Holders.Length == 0
                                                                         ? null!
                                                                         : oldToken.Holders));
            oldTokenIndex++;
        }

        // Returning true only when some patch was created lets BuildDiffPatch tell "no token
        // changes" apart from a change.
        diff = tokenPatches?.ToArray() ?? _emptyTokenPatchArray;

        return tokenPatches != null;
    }

    private static bool TokensDiff(TokenEntity x, TokenEntity y, out TokenPatch? diff)
    {
        // The check short-circuits: once the holders differ, the values are not compared, and the
        // patch still carries the new token's values.
        var isChanged = HoldersDiff(x.Holders, y.Holders, out var added, out var removed)
                     || !TokensAllValuesEquals(x, y);

        if (!isChanged)
        {
            // The shared Empty instance is returned with false and is not meant for use.
            diff = TokenPatch.Empty;
            return false;
        }

        diff = CreateTokenPatch(x, added, removed);
        return true;
    }

    /// <summary>
    /// Holders stays null, and Checksum is computed from the prototype's current values.
    /// </summary>
    private static TokenPatch CreateTokenPatch(TokenEntity prototype, Guid[] addedHolders, Guid[] removedHolders) =>
        new()
        {
            AddedHolders = addedHolders,
            RemovedHolders = removedHolders,
            Name = prototype.Name,
            ValueId = prototype.ValueId,
            Guid = prototype.Guid,
            Int = prototype.Int,
            DateTime = prototype.DateTime,
            Money = prototype.Money,
            String = prototype.String,
            Text = prototype.Text,
            Terms = prototype.Terms,
            Checksum = prototype.Checksum
        };

    private static bool TokensAllValuesEquals(TokenEntity x, TokenEntity y)
    {
        // Name, String and Text compare case-insensitively, and the nullable values compare with
        // lifted equality, so null equals only null.
        if (!string.Equals(x.Name, y.Name, StringComparison.InvariantCultureIgnoreCase) ||
            x.ValueId != y.ValueId ||
            x.DateTime != y.DateTime ||
            x.Int != y.Int ||
            x.Guid != y.Guid ||
            x.Money != y.Money ||
            !string.Equals(x.String, y.String, StringComparison.InvariantCultureIgnoreCase) ||
            !string.Equals(x.Text, y.Text, StringComparison.InvariantCultureIgnoreCase))
        {
            return false;
        }

        return TermsEquals(x.Terms, y.Terms);
    }

    /// <summary>
    /// Both arrays must be sorted. For new [A,C] and old [B,C] with A&lt;B&lt;C: A&lt;B adds A;
    /// C&gt;B removes B; C==C advances both, giving added [A] and removed [B]. The two shortcuts
    /// return null on the empty side and pass the other array itself instead of a copy. Two empty
    /// arrays give empty results and false.
    /// </summary>
    private static bool HoldersDiff(Guid[] newHolders, Guid[] oldHolders, out Guid[] added, out Guid[] removed)
    {
        if (newHolders.Length == 0 && oldHolders.Length != 0)
        {
            added = null!;
            removed = oldHolders;
            return true;
        }

        if (newHolders.Length != 0 && oldHolders.Length == 0)
        {
            added = newHolders;
            removed = null!;
            return true;
        }

        int i1 = 0, i2 = 0;
        List<Guid>? added1 = null, removed1 = null;

        while (i1 < newHolders.Length && i2 < oldHolders.Length)
        {
            if (newHolders[i1] == oldHolders[i2])
            {
                i1++;
                i2++;
            }
            else
            {
                if (newHolders[i1].CompareTo(oldHolders[i2]) < 0)
                {
                    added1 ??= [];
                    added1.Add(newHolders[i1]);
                    i1++;
                }
                else
                {
                    removed1 ??= [];
                    removed1.Add(oldHolders[i2]);
                    i2++;
                }
            }
        }

        while (i1 < newHolders.Length)
        {
            added1 ??= [];
            added1.Add(newHolders[i1]);
            i1++;
        }

        while (i2 < oldHolders.Length)
        {
            removed1 ??= [];
            removed1.Add(oldHolders[i2]);
            i2++;
        }

        added = added1?.ToArray() ?? _emptyGuidArray;
        removed = removed1?.ToArray() ?? _emptyGuidArray;

        return added1 != null || removed1 != null;
    }

    /// <summary>
    /// Comparison depends on order, with case ignored, so the same terms in a different order count
    /// as changed.
    /// </summary>
    private static bool TermsEquals(string[]? x, string[]? y)
    {
        if (x == null && y == null)
            return true;
        if (x == null || y == null)
            return false;
        if (x.Length != y.Length)
            return false;

        for (int i = 0; i < x.Length; i++)
        {
            if (!string.Equals(x[i], y[i], StringComparison.InvariantCultureIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Needs input ordered by _tokensComparer so that tokens with equal keys arrive next to each
    /// other. Each run of them is folded into its first token, which is changed in place and
    /// yielded once the key changes.
    /// </summary>
    private static IEnumerable<TokenEntity> MergeTokens(IEnumerable<TokenEntity> tokens)
    {
        TokenEntity? currentToken = null;

        foreach (var token in tokens)
        {
            if (currentToken == null || _tokensComparer.Compare(currentToken, token) != 0)
            {
                if (currentToken != null)
                    yield return currentToken;
                currentToken = token;
            }
            else
            {
                currentToken = MergeTokens(currentToken, token);
            }
        }

        if (currentToken != null)
            yield return currentToken;
    }

    /// <summary>
    /// Only holders and terms are combined; the second token's other values are discarded and the
    /// first token's are kept.
    /// </summary>
    private static TokenEntity MergeTokens(TokenEntity x, TokenEntity y)
    {
        // A null holder array on either side yields an empty array.
        x.Holders = MergeTokenHolders(x.Holders, y.Holders) ?? _emptyGuidArray;
        x.Terms = MergeTokenTerms(x.Terms, y.Terms);

        return x;
    }

    /// <summary>
    /// Returns the sorted union without repeats. For example, [A,C] and [B,C] give [A,B,C]. An
    /// empty side returns the other array itself.
    /// </summary>
    private static Guid[]? MergeTokenHolders(Guid[] x, Guid[] y)
    {
        if (x == null || y == null)
            return null;

        if (x.Length == 0)
            return y;
        if (y.Length == 0)
            return x;

        List<Guid> result = [];

        int i = 0, j = 0;

        while (i < x.Length && j < y.Length)
        {
            int comparison = x[i].CompareTo(y[j]);

            if (comparison == 0)
            {
                result.Add(x[i]);
                i++;
                j++;
            }
            else if (comparison < 0)
            {
                result.Add(x[i]);
                i++;
            }
            else
            {
                result.Add(y[j]);
                j++;
            }
        }

        while (i < x.Length)
        {
            result.Add(x[i]);
            i++;
        }

        while (j < y.Length)
        {
            result.Add(y[j]);
            j++;
        }

        return result.ToArray();
    }

    /// <summary>
    /// Same sorted union for terms. It uses string.CompareTo, which matches the default ordering
    /// GetTerms sorts with, so the walk stays in step.
    /// </summary>
    private static string[]? MergeTokenTerms(string[]? x, string[]? y)
    {
        if (x == null || x.Length == 0)
            return y;
        if (y == null || y.Length == 0)
            return x;

        List<string> result = [];

        int i = 0, j = 0;

        while (i < x.Length && j < y.Length)
        {
            int comparison = x[i].CompareTo(y[j]);

            if (comparison == 0)
            {
                result.Add(x[i]);
                i++;
                j++;
            }
            else if (comparison < 0)
            {
                result.Add(x[i]);
                i++;
            }
            else
            {
                result.Add(y[j]);
                j++;
            }
        }

        while (i < x.Length)
        {
            result.Add(x[i]);
            i++;
        }

        while (j < y.Length)
        {
            result.Add(y[j]);
            j++;
        }

        return result.ToArray();
    }

    private class TokensComparer : IComparer<TokenEntity>
    {
        /// <summary>
        /// Nulls sort first, then tokens order by name ignoring case, then by ValueId. This key
        /// decides which tokens count as the same in merges and diffs.
        /// </summary>
        public int Compare(TokenEntity? x, TokenEntity? y)
        {
            if (x == null && y == null)
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            int result = String.Compare(x.Name, y.Name, StringComparison.InvariantCultureIgnoreCase);
            if (result != 0)
                return result;

            return x.ValueId.CompareTo(y.ValueId);
        }
    }
}
