/*
 * Plain data holder for a document number plus four integer counters, with no behaviour of its
 * own.
 */
namespace ZENTATIX;

internal sealed class DocumentSaveResult
{
    public string DocumentNumber { get; set; }

    /// <summary>
    /// Each counter starts at zero and can be set freely.
    /// </summary>
    public int InsertedEkzMkCount { get; set; }
    public int SkippedDuplicateCount { get; set; }
    public int SkippedWithoutTemplateCount { get; set; }
    public int UpdatedEkzMkCount { get; set; }
}
