/*
 * Row linking a TipsId to required verification type and stamp kind ids, each with its name.
 */
namespace ZENTATIX;

public sealed class TpvdklDirectoryItem
{
    public int Id { get; set; }
    public int TipsId { get; set; }
    public int VerificationTypeId { get; set; }
    public string? VerificationTypeName { get; set; }
    public int StampKindId { get; set; }
    public string? StampKindName { get; set; }
}
