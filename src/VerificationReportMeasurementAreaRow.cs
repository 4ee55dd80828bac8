/*
 * Plain mutable holder for one verification report row: an optional department and measurement
 * area, plus five counts that default to zero.
 */
namespace ZENTATIX;

internal sealed class VerificationReportMeasurementAreaRow
{
    public int? DepartmentId { get; set; }

    public string? DepartmentName { get; set; }

    public int? MeasurementAreaId { get; set; }

    public string? MeasurementAreaName { get; set; }

    /// <summary>
    /// Each count is set on its own; nothing here keeps the counts consistent with one another.
    /// </summary>
    public int TotalCount { get; set; }

    public int GoodCount { get; set; }

    public int RejectedCount { get; set; }

    public int WithoutResultCount { get; set; }

    public int IssuedCount { get; set; }
}
