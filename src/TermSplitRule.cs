/*
 * How a term is split: kept whole, at white space, or at punctuation.
 */
namespace Cyriren.SearchEngine;

public enum TermSplitRule
{
    None,
    BySpaces,
    ByPunctuation
}
