/*
 * Turns a variant's credits into transfer entries, keeping only members with an IBAN and a
 * positive amount, ordered by TgNr, and formats amounts as strings with cents.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Elwig.Models.Entities;

namespace Elwig.Models.Dtos;

public class Transaction(Member member, decimal amount, string currency, int nr) {
    public readonly Member Member = member;
    public readonly decimal Amount = amount;
    public readonly string Currency = currency;
    public readonly int Nr = nr;

    public Transaction(Credit c) : this(c.Member, c.Amount, c.Variant.Season.CurrencyCode, c.TgNr) { }

    public static IEnumerable<Transaction> FromPaymentVariant(PaymentVar variant) =>
        variant.Credits.Where(c => c.Member.Iban != null && c.Amount > 0M).OrderBy(c => c.TgNr)
            .Select(c => new Transaction(c)).ToList();

    /// <summary>
    /// Splits the cents into whole units and a two-digit remainder, so 12345 gives "123.45".
    /// </summary>
    public static string FormatAmountCent(long cents) => $"{cents / 100}.{Math.Abs(cents % 100):00}";

    /// <summary>
    /// The int cast drops anything past cents: 12.349 becomes 1234, which gives "12.34".
    /// </summary>
    public static string FormatAmount(decimal amount) => FormatAmountCent((int)(amount * 100));
}
