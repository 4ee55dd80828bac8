namespace ZENTATIX;

/// <summary>
/// What the report is restricted to; each null member places no restriction.
/// </summary>
internal sealed class VerificationReportFilter
{
    public int? CustomerId { get; set; }
    public int? MeasurementAreaId { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
}
