namespace ZENTATIX;

/// <summary>
/// The whole report for one filter: the totals and their breakdowns by customer and by area.
/// </summary>
internal sealed class VerificationReportData
{
    public VerificationReportSummary Summary { get; set; } = new();
    public IReadOnlyList<VerificationReportCustomerRow> CustomerRows { get; set; } = [];
    public IReadOnlyList<VerificationReportMeasurementAreaRow> MeasurementAreaRows { get; set; } = [];
}
