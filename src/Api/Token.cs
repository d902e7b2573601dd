/*
 * One named value of a document, keyed by TokenName and ValueId. PatchHelperTests expect
 * conversion to lowercase names, merge duplicates and keep only document holders.
 */
namespace Cyriren.SearchEngine.Api;

public class Token
{
    public string TokenName { get; set; } = string.Empty;
    public long ValueId { get; set; }
    public Guid? GuidValue { get; set; }
    public long? NumberValue { get; set; }
    public decimal? DecimalValue { get; set; }
    public DateTime? DateTimeValue { get; set; }
    public string? StringValue { get; set; }
    public string? TextValue { get; set; }
    public Term[]? Terms { get; set; }
    public Guid[] Holders { get; set; } = [];
}
