/*
 * One term value and the rule for splitting it into search terms.
 */
namespace Cyriren.SearchEngine.Api;

public class Term
{
    public string? Value { get; set; }
    public TermSplitRule SplitRule { get; set; }
}
