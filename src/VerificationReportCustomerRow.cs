namespace ZENTATIX;

/// <summary>
/// One report row of verification totals for one customer.
/// </summary>
internal sealed class VerificationReportCustomerRow
{
    /// <summary>
    /// Null for verifications of items with no customer.
    /// </summary>
    public int? CustomerId { get; set; }

    public string? CustomerName { get; set; }

    public int TotalCount { get; set; }

    public int GoodCount { get; set; }

    public int RejectedCount { get; set; }

    public int WithoutResultCount { get; set; }

    public int IssuedCount { get; set; }
}
