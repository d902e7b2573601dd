/*
 * Stores one indexed value of a document: a name and ValueId key, the holders that may see it, and
 * typed value fields.
 */
namespace Cyriren.SearchEngine.Internals;

internal class TokenEntity
{
    public string Name { get; set; } = string.Empty;
    public Guid[] Holders { get; set; } = [];
    public long ValueId { get; set; }
    public Guid? Guid { get; set; }
    public long? Int { get; set; }
    public DateTime? DateTime { get; set; }
    public decimal? Money { get; set; }
    public string? String { get; set; }
    public string? Text { get; set; }
    public string[]? Terms { get; set; }

    /// <summary>
    /// Combines the value fields and the terms in order, but not Name, ValueId or Holders. HashCode
    /// is seeded per process, so checksums are only comparable within one run.
    /// </summary>
    public int Checksum
    {
        get
        {
            var termsChecksum = new HashCode();
            if (Terms != null && Terms.Length > 0)
            {
                for (int i = 0; i < Terms.Length; i++)
                    termsChecksum.Add(Terms[i]);
            }

            return HashCode.Combine(Guid, Int, DateTime, Money, String, Text, termsChecksum.ToHashCode());
        }
    }

    public override string ToString() => $"Token '{Name}', ValueId: '{ValueId}'";
}
