/*
 * Holds one flat result row of a raw SQL query over credit data: identity and address columns plus
 * the credit's net, VAT, gross and adjustment amounts, each property bound to a result column by
 * name. Money columns stay the integers read from the database, and nothing here converts them.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Models.Dtos;

/// <summary>
/// Keyless makes EF Core map the type only for query results, with no primary key and no identity
/// tracking, so rows with equal values stay separate objects.
/// </summary>
[Keyless]
[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
public class CreditNoteRowSingle
{
    [Column("mgnr")]
    public int MgNr { get; set; }
    [Column("name_1")]
    public required string Name1 { get; set; }
    [Column("name_2")]
    public string? Name2 { get; set; }
    [Column("address")]
    public required string Address { get; set; }
    [Column("plz")]
    public int Plz { get; set; }
    [Column("ort")]
    public required string LocalityFull { get; set; }
    /// <summary>
    /// Text before the first comma of LocalityFull, so "X, Y" gives "X"; without a comma the whole
    /// string is returned.
    /// </summary>
    [NotMapped]
    public string Locality => LocalityFull.Split(",")[0];
    [Column("accounting_nr")]
    public string? AccountingNr { get; set; }
    [Column("iban")]
    public string? Iban { get; set; }
    [Column("year")]
    public int Year { get; set; }
    [Column("precision")]
    public byte Precision { get; set; }
    [Column("tgnr")]
    public required string TgNr { get; set; }
    [Column("surcharge")]
    public long? Surcharge { get; set; }
    [Column("net_amount")]
    public long NetAmount { get; set; }
    [Column("prev_net_amount")]
    public long? PrevNetAmount { get; set; }
    [Column("vat")]
    public double Vat { get; set; }
    [Column("vat_amount")]
    public long VatAmount { get; set; }
    [Column("gross_amount")]
    public long GrossAmount { get; set; }
    [Column("modifiers")]
    public long? Modifiers { get; set; }
    [Column("prev_modifiers")]
    public long? PrevModifiers { get; set; }
    [Column("amount")]
    public long Amount { get; set; }
    [Column("shares_penalty")]
    public long? SharesPenalty { get; set; }
    [Column("ac_penalty")]
    public long? AcPenalty { get; set; }
    [Column("auto_shares")]
    public long? AutoShares { get; set; }
    [Column("custom_mod")]
    public long? CustomMod { get; set; }
}
