/*
 * Id and name pair whose text form is Name, or empty when Name is null.
 */
namespace ZENTATIX;

public sealed class DirectoryLookupItem
{
    public int Id { get; set; }
    public string? Name { get; set; }

    public override string ToString()
    {
        return Name ?? string.Empty;
    }
}
