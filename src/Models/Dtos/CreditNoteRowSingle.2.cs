/*
 * Maps one row of a credit-note summary query onto a keyless entity, with the amounts held as raw
 * long values next to the row's precision. Locality is computed from the stored locality text
 * rather than read from a column.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Models.Dtos;

[Keyless]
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
    /// Takes the text before the first comma, so "X, Y" gives "X" and text without a comma is
    /// returned whole; NotMapped keeps EF from expecting such a column.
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
    /// <summary>
    /// The nullable long columns accept SQL NULL for amounts absent in a row, while the
    /// non-nullable ones need a value in every row.
    /// </summary>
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
