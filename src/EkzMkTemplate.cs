/*
 * Mutable data holder with no logic: two optional strings, many integer identifiers, several
 * decimal amounts and a text description. Most members are nullable, so an unset value stays null
 * rather than zero.
 */
namespace ZENTATIX;

internal sealed class EkzMkTemplate
{
    public string? Dpznmp { get; set; }
    public string? Hrtcmp { get; set; }

    public int? IdEkzetl { get; set; }
    /// <summary>
    /// Unlike the other identifiers this one is not nullable, so an unset value reads as 0.
    /// </summary>
    public int IdFrpd { get; set; }
    public int? IdGrsi { get; set; }
    public int? IdKsp { get; set; }
    public int? IdKsprl { get; set; }
    public int? IdPrsn { get; set; }
    public int? IdPrsnpr { get; set; }
    public int? IdPrsnsd { get; set; }
    public int? IdPrsnvd { get; set; }
    public int? IdPrsnvy { get; set; }
    public int? IdSpkmmk { get; set; }
    public int? IdSpmpob { get; set; }
    public int? IdSpmu { get; set; }
    public int? IdSpssmp { get; set; }
    public int? IdSptsmp { get; set; }
    public int? IdSpvdmk { get; set; }
    public int? IdSpvdkl { get; set; }
    public int? IdSpvdsbmk { get; set; }
    public int? IdSpvdmc { get; set; }

    /// <summary>
    /// Nullable decimals keep "no value" apart from an actual 0.
    /// </summary>
    public decimal? NcSrmk { get; set; }
    public decimal? Nrvrmmp { get; set; }
    public decimal? Nrvrmndmp { get; set; }
    /// <summary>
    /// Also non-nullable, so it defaults to 0 when never assigned.
    /// </summary>
    public int Prmk { get; set; }
    public string? SourceDescription { get; set; }
    public decimal? Stmk { get; set; }
    public decimal? Stmkdp { get; set; }
    public decimal? Vrmkfk { get; set; }
}
