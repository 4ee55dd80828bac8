/*
 * Flat row with required integer ids for measurement area and instrument name, each beside a
 * nullable name, plus optional category and design references and descriptive fields.
 */
namespace ZENTATIX;

public sealed class TipsDirectoryItem
{
    public int Id { get; set; }
    public int MeasurementAreaId { get; set; }
    public string? MeasurementAreaName { get; set; }
    public int InstrumentNameId { get; set; }
    public string? InstrumentName { get; set; }
    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public int? DesignId { get; set; }
    public string? DesignName { get; set; }
    public string? TypeName { get; set; }
    /// <summary>
    /// Both periods are nullable, so a missing value stays distinct from zero.
    /// </summary>
    public int? ServiceLifeYears { get; set; }
    public int? RegistryPeriodMonths { get; set; }
    public string? RegistryTypeNumber { get; set; }
    public int? VniimsTypeCode { get; set; }
    public string? MetrControlCode { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Nullable flags allow an unset state besides true and false.
    /// </summary>
    public bool? IsSpecialPurpose { get; set; }
    public bool? IsMkPrimaryOnly { get; set; }
}
