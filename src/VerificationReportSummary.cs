namespace ZENTATIX;

/// <summary>
/// Verification totals over every row the report's filter lets through.
/// </summary>
internal sealed class VerificationReportSummary
{
    public int TotalCount { get; set; }
    public int GoodCount { get; set; }
    public int RejectedCount { get; set; }
    public int WithoutResultCount { get; set; }
    public int IssuedCount { get; set; }
}
