/*
 * Row keyed to a type size, with optional cycle and group ids beside their names.
 */
namespace ZENTATIX;

public sealed class TprmcpDirectoryItem
{
    public int Id { get; set; }
    public int TypeSizeId { get; set; }
    public int? CycleId { get; set; }
    public string? CycleName { get; set; }
    public int? GroupId { get; set; }
    public string? GroupName { get; set; }
    /// <summary>
    /// PeriodMonths is required, unlike the references above.
    /// </summary>
    public int PeriodMonths { get; set; }
    public string? Comment { get; set; }
}
