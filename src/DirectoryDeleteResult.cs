/*
 * Carries a delete outcome flag and an optional warning message.
 */
namespace ZENTATIX;

internal sealed class DirectoryDeleteResult
{
    public bool IsDeleted { get; set; }
    public string? WarningMessage { get; set; }
}
