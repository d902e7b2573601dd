/*
 * Input document: an id, holder Guids and tokens, with arrays defaulting to empty.
 */
namespace Cyriren.SearchEngine.Api;

public class Document
{
    public Guid Id { get; set; }
    public Guid[] Holders { get; set; } = [];
    public Token[] Tokens { get; set; } = [];
}
