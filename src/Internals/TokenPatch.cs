/*
 * Carries one token's changed values together with its added and removed holder ids.
 */
namespace Cyriren.SearchEngine.Internals;

internal class TokenPatch
{
    /// <summary>
    /// Shared instance that PatchHelper returns alongside false when a token has not changed.
    /// </summary>
    public static readonly TokenPatch Empty = new();

    public string Name { get; set; } = string.Empty;
    public long ValueId { get; set; }
    /// <summary>
    /// PatchHelper never sets this field.
    /// </summary>
    public Guid[]? Holders { get; set; }
    public Guid[] AddedHolders { get; set; }
    public Guid[] RemovedHolders { get; set; }
    public Guid? Guid { get; set; }
    public long? Int { get; set; }
    public DateTime? DateTime { get; set; }
    public decimal? Money { get; set; }
    public string? String { get; set; }
    public string? Text { get; set; }
    public string[]? Terms { get; set; }
    
    /// <summary>
    /// A stored copy of the entity's Checksum, taken when the patch is built.
    /// </summary>
    public int Checksum { get; set; }
}
