/*
 * Row linked by TipsId, with an optional completeness reference and its name.
 */
namespace ZENTATIX;

public sealed class TprzDirectoryItem
{
    public int Id { get; set; }
    public int TipsId { get; set; }
    public int? CompletenessId { get; set; }
    public string? CompletenessName { get; set; }
    /// <summary>
    /// Range and accuracy are stored as text, not numbers.
    /// </summary>
    public string? RangeText { get; set; }
    public string? AccuracyText { get; set; }
    public int? VniimsTypeSizeCode { get; set; }
    public string? RegistryTypeSizeNumber { get; set; }
    public string? ServiceCode { get; set; }
}
