/*
 * Row keyed to a type size, with required verification type and organization ids, optional
 * qualification, group and place references, and cost, time and count fields.
 */
namespace ZENTATIX;

public sealed class TprmkDirectoryItem
{
    public int Id { get; set; }
    public int TypeSizeId { get; set; }
    public int VerificationTypeId { get; set; }
    public string? VerificationTypeName { get; set; }
    public int OrganizationId { get; set; }
    public string? OrganizationName { get; set; }
    public int? QualificationId { get; set; }
    public string? QualificationName { get; set; }
    public int? GroupId { get; set; }
    public string? GroupName { get; set; }
    public int? PlaceId { get; set; }
    public string? PlaceName { get; set; }
    /// <summary>
    /// Money amounts are nullable decimals, so an absent cost differs from zero.
    /// </summary>
    public decimal? Cost { get; set; }
    public decimal? ExtraCost { get; set; }
    public decimal? RushMarkup { get; set; }
    public decimal? TimeNormHours { get; set; }
    public string? TimeNormCode { get; set; }
    /// <summary>
    /// VerifierCount is a plain int and is 0 when never set.
    /// </summary>
    public int VerifierCount { get; set; }
    public string? VerificationCode { get; set; }
    public decimal? NormDocHours { get; set; }
}
