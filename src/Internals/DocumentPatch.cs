/*
 * Carries changes to one document: added and removed holder ids plus per-token patches.
 */
namespace Cyriren.SearchEngine.Internals;

internal class DocumentPatch
{
    public Guid Id { get; set; }
    public Guid[]? Holders { get; set; }
    /// <summary>
    /// Can be null when the new document has no holders but the old one does.
    /// </summary>
    public Guid[] AddedHolders { get; set; }
    public Guid[] RemovedHolders { get; set; }
    public TokenPatch[] Tokens { get; set; }
}
