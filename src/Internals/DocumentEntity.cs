/*
 * Holds one converted document: its id, sorted holder ids and merged, ordered tokens.
 */
namespace Cyriren.SearchEngine.Internals;

internal class DocumentEntity
{
    public Guid Id { get; set; }
    public Guid[] Holders { get; set; } = [];
    public TokenEntity[] Tokens { get; set; } = [];

    public override string ToString() => $"Document '{Id}'";
}
