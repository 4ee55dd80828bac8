/*
 * Pairs a table name with a row count, both plain settable properties.
 */
namespace ZENTATIX;

internal sealed class DeleteBlockerInfo
{
    public int RowCount { get; set; }
    public string? TableName { get; set; }
}
