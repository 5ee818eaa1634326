/*
 * Drives the payment-variant screen and the actions on a payment variant. ClearInputs and
 * FillInputs set the PaymentVariantsViewModel's flags, visibility and fields, and FillInputs
 * parses the variant's JSON into BillingData. FillInputs then starts a background UpdateSums,
 * which writes status totals back through the main dispatcher only while that variant is still
 * selected. The create, duplicate, save and delete methods each open their own short-lived
 * AppDbContext, while calculate, commit and revert hand the work to BillingVariant. The export
 * methods ask for a target file through InteractionService and write ODS tables, rendered
 * documents or EBICS transfer files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Elwig.Documents;
using Elwig.Helpers;
using Elwig.Helpers.Billing;
using Elwig.Helpers.Export;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Services;

public static class PaymentVariantService {
    /// <summary>
    /// Puts the view model into the "nothing selected" state: every action is disabled, inputs are
    /// read-only, commit is visible and revert is hidden, and each status sum shows "-".
    /// </summary>
    public static void ClearInputs(this PaymentVariantsViewModel vm) {
        vm.IsPaymentVariantSelected = false;
        vm.EditText = "Bearbeiten";
        vm.SaveIsEnabled = false;
        vm.DeleteIsEnabled = false;
        vm.CalculateIsEnabled = false;
        vm.CommitIsEnabled = false;
        vm.CommitVisibility = Visibility.Visible;
        vm.RevertIsEnabled = false;
        vm.RevertVisibility = Visibility.Hidden;
        vm.Arrow = "\uF0AF";
        vm.ExportIsEnabled = false;
        vm.IsReadOnly = true;
        vm.DataIsReadOnly = true;

        vm.BillingData = null;
        vm.Name = "";
        vm.Comment = "";
        vm.Date = null;
        vm.TransferDate = null;
        vm.WeightModifier = null;
        vm.ConsiderModifiers = false;
        vm.ConsiderPenalties = false;
        vm.ConsiderPenalty = false;
        vm.ConsiderAuto = false;
        vm.ConsiderCustom = false;
        vm.IsEnabled = false;
        vm.Data = "";

        vm.StatusModifierSum = "-";
        vm.StatusTotalSum = "-";
        vm.StatusVatSum = "-";
        vm.StatusDeductionSum = "-";
        vm.StatusPaymentSum = "-";
    }

    /// <summary>
    /// Indented output is used only for the JSON shown in the data editor; UpdatePaymentVariant
    /// serializes without these options, so stored data stays compact.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpt = new() { WriteIndented = true };

    /// <summary>
    /// Only test variants are editable. A variant with TestVariant false counts as inactive: it can
    /// be viewed and exported, and it can be reverted unless SeasonLocked is set, which also blocks
    /// committing a test variant.
    /// </summary>
    public static void FillInputs(this PaymentVariantsViewModel vm, PaymentVar v) {
        bool inactive = !v.TestVariant;
        vm.IsPaymentVariantSelected = true;
        vm.SaveIsEnabled = !inactive;
        vm.DeleteIsEnabled = !inactive;
        vm.CalculateIsEnabled = !inactive;
        vm.CommitIsEnabled = !inactive && !vm.SeasonLocked;
        vm.CommitVisibility = !inactive ? Visibility.Visible : Visibility.Hidden;
        vm.RevertIsEnabled = inactive && !vm.SeasonLocked;
        vm.RevertVisibility = inactive ? Visibility.Visible : Visibility.Hidden;
        vm.Arrow = inactive ? "\uF0B0" : "\uF0AF";
        vm.EditText = inactive ? "Ansehen" : "Bearbeiten";
        vm.ExportIsEnabled = inactive;
        vm.IsReadOnly = false;
        vm.DataIsReadOnly = inactive;
        vm.Name = v.Name;
        vm.Comment = v.Comment ?? "";
        vm.Date = v.Date;
        vm.TransferDate = v.TransferDate;
        // If FromJson throws, the catch clears every option and shows the raw stored string, so
        // unparsable data can still be viewed and edited.
        try {
            vm.BillingData = BillingData.FromJson(v.Data);
            vm.ConsiderModifiers = vm.BillingData.ConsiderDelieryModifiers;
            vm.ConsiderPenalties = vm.BillingData.ConsiderContractPenalties;
            vm.ConsiderPenalty = vm.BillingData.ConsiderTotalPenalty;
            vm.ConsiderAuto = vm.BillingData.ConsiderAutoBusinessShares;
            vm.ConsiderCustom = vm.BillingData.ConsiderCustomModifiers;

            // Only one weight modifier is shown, and the net one wins if both are set. The stored
            // fraction becomes a percentage, e.g. 0.015 becomes 1.5; rounding to 8 places strips
            // floating-point noise from the multiplication.
            if (vm.BillingData.NetWeightModifier != 0) {
                vm.WeightModifier = Math.Round(vm.BillingData.NetWeightModifier * 100, 8);
            } else if (vm.BillingData.GrossWeightModifier != 0) {
                vm.WeightModifier = Math.Round(vm.BillingData.GrossWeightModifier * 100, 8);
            } else {
                vm.WeightModifier = null;
            }
            vm.Data = JsonSerializer.Serialize(vm.BillingData.Data, JsonOpt);
        } catch {
            vm.BillingData = null;
            vm.ConsiderModifiers = false;
            vm.ConsiderPenalties = false;
            vm.ConsiderPenalty = false;
            vm.ConsiderAuto = false;
            vm.ConsiderCustom = false;
            vm.WeightModifier = null;
            vm.Data = v.Data;
        }
        vm.IsEnabled = !inactive;

        // "..." marks the sums as loading until UpdateSums replaces them.
        vm.StatusModifierSum = "...";
        vm.StatusTotalSum = "...";
        vm.StatusVatSum = "...";
        vm.StatusDeductionSum = "...";
        vm.StatusPaymentSum = "...";
        Utils.RunBackground("Variantendaten laden", async () => {
            await vm.UpdateSums(v);
        });
    }

    /// <summary>
    /// Computes the status bar totals off the UI thread in two stages, so the cheap sums appear
    /// before the slower VAT and payout figures. It does nothing when there is no main dispatcher
    /// to publish results.
    /// </summary>
    private static async Task UpdateSums(this PaymentVariantsViewModel vm, PaymentVar v) {
        if (App.MainDispatcher == null) {
            return;
        }

        string modText = "-", totalText = "-", vatText = "-", deductionText = "-", paymentText = "-";
        using var ctx = new AppDbContext();
        // Amounts are stored as long integers; Season.DecFromDb turns them into decimals using the
        // season's precision.
        string sym = v.Season.Currency.Symbol ?? v.Season.Currency.Code;

        // The modifier sum is the gap between the amount and the net amount over all delivery
        // parts of this variant.
        long modSum = await ctx.PaymentDeliveryParts.Where(p => p.Year == v.Year && p.AvNr == v.AvNr).SumAsync(p => p.AmountValue - p.NetAmountValue);
        modText = $"{v.Season.DecFromDb(modSum):N2} {sym}";

        long totalSum = await ctx.MemberPayments.Where(p => p.Year == v.Year && p.AvNr == v.AvNr).SumAsync(p => p.AmountValue);
        totalText = $"{v.Season.DecFromDb(totalSum):N2} {sym}";

        // The first publish shows the modifier and total sums early. The check against
        // SelectedPaymentVariant discards the results if the user has moved to another variant in
        // the meantime.
        await App.MainDispatcher.BeginInvoke(() => {
            if (vm.SelectedPaymentVariant != v) {
                return;
            }
            vm.StatusModifierSum = modText;
            vm.StatusTotalSum = totalText;
        });

        var credits = ctx.Credits.Where(c => c.Year == v.Year && c.AvNr == v.AvNr);
        // With no credits yet, VAT and payout are estimates shown with "~". Only the increase over
        // the latest non-test variant is taxed and paid: a member at 1000 now and 600 before, with
        // VatFlatrate 0.13, adds 400 × 0.13 = 52 to vatSum.
        if (!await credits.AnyAsync()) {

            long lastTotalSum = 0;
            decimal vatSum = 0;
            var currentPayments = await ctx.MemberPayments.Where(p => p.Year == v.Year && p.AvNr == v.AvNr).ToDictionaryAsync(p => p.MgNr);
            // The latest non-test variant is chosen by transfer date, falling back to date, with
            // the highest AvNr breaking ties.
            PaymentVar? lastV = await ctx.PaymentVariants.Where(l => l.Year == v.Year && !l.TestVariant).OrderByDescending(l => l.TransferDateString ?? l.DateString).ThenByDescending(l => l.AvNr).FirstOrDefaultAsync();
            if (lastV != null) {
                var n = await ctx.MemberPayments.Where(p => p.Year == v.Year && p.AvNr == lastV.AvNr).ToDictionaryAsync(p => p.MgNr);
                lastTotalSum = n.Sum(e => e.Value.AmountValue);
                // Only members in the current variant are visited, so a member who appears only in
                // the last variant adds no VAT. Accounting members use VatNormal and all others
                // VatFlatrate.
                foreach (int mgnr in currentPayments.Keys) {
                    var p = currentPayments[mgnr];
                    var q = n.GetValueOrDefault(mgnr);
                    vatSum += (p.Amount - (q?.Amount ?? 0)) * (decimal)(p.Member.IsAccounting ? v.Season.VatNormal : v.Season.VatFlatrate);
                }
            } else {
                vatSum = currentPayments.Sum(e => e.Value.Amount * (decimal)(e.Value.Member.IsAccounting ? v.Season.VatNormal : v.Season.VatFlatrate));
            }
            vatText = $"~{vatSum:N2} {sym}";
            deductionText = "- " + sym;
            // The estimated payout is the converted difference of raw totals plus the estimated
            // VAT; lastTotalSum stays 0 when there is no earlier non-test variant.
            paymentText = $"~{v.Season.DecFromDb(totalSum - lastTotalSum) + vatSum:N2} {sym}";

        } else {

            // Once credits exist, every figure comes from their stored values, converted with a
            // fixed two decimals. The total is replaced by the net credit amounts, and deductions
            // are negated for display.
            totalSum = await credits.SumAsync(c => c.NetAmountValue);
            totalText = $"{Utils.DecFromDb(totalSum, 2):N2} {sym}";
            long vatRaw = await credits.SumAsync(c => c.VatAmountValue);
            vatText = $"{Utils.DecFromDb(vatRaw, 2):N2} {sym}";
            long deductionRaw = await credits.SumAsync(c => c.ModifiersValue ?? 0);
            deductionText = $"{-Utils.DecFromDb(deductionRaw, 2):N2} {sym}";
            long rawPayout = await credits.SumAsync(c => c.AmountValue);
            paymentText = $"{Utils.DecFromDb(rawPayout, 2):N2} {sym}";

        }

        // The second publish writes all five sums, under the same still-selected check.
        await App.MainDispatcher.BeginInvoke(() => {
            if (vm.SelectedPaymentVariant != v) {
                return;
            }
            vm.StatusModifierSum = modText;
            vm.StatusTotalSum = totalText;
            vm.StatusVatSum = vatText;
            vm.StatusDeductionSum = deductionText;
            vm.StatusPaymentSum = paymentText;
        });
    }

    /// <summary>
    /// SaveList writes the summary rows to an ODS file, and cancelling the file dialog ends the
    /// method. Every other mode renders the PaymentVariantSummary document and passes it to
    /// Utils.ExportDocument.
    /// </summary>
    public static async Task GenerateSummary(PaymentVar v, ExportMode mode) {
        if (mode == ExportMode.SaveList) {
            string? filename = InteractionService.SaveFile("Variantendaten " + v.Name, "Variantendaten-" + v.Name.Trim().Replace(' ', '-'), "ods");
            if (filename == null) {
                return;
            }

            await Utils.RunForeground(async () => {
                using var ctx = new AppDbContext();
                var data = await PaymentVariantSummaryData.ForPaymentVariant(v, ctx.PaymentVariantSummaryRows);
                using var ods = new OdsFile(filename);
                await ods.AddTable<PaymentVariantSummaryData.PaymentRow>(data);
            });
        } else {
            await Utils.RunForeground(async () => {
                using var doc = await PaymentVariantSummary.Initialize(v.Year, v.AvNr, null);
                await Utils.ExportDocument(doc, mode);
            });
        }
    }

    public static async Task GenerateEbics(int year, int avnr) {
        using var ctx = new AppDbContext();
        // SingleAsync throws unless exactly one variant matches the year and number.
        var v = await ctx.PaymentVariants.Include(p => p.Credits).Where(p => p.Year == year && p.AvNr == avnr).SingleAsync();
        // Before a file is chosen, the user is warned about credits whose member has no IBAN and
        // about credits of zero or less, and can cancel at each warning.
        int withoutIban = v.Credits.Count(c => c.Member.Iban == null);
        if (withoutIban > 0) {
            if (!InteractionService.AskContinue("Mitglieder ohne IBAN", $"Achtung: Für {withoutIban:N0} Mitglieder ist kein IBAN hinterlegt.\n\nDiese werden NICHT exportiert.")) {
                return;
            }
        }
        int notPositive = v.Credits.Count(c => c.Amount <= 0);
        if (notPositive > 0) {
            if (!InteractionService.AskContinue("Traubengutschriften mit negativem Betrag", $"Achtung: Es gibt {notPositive:N0} Traubengutschriften mit negativem Betrag.\n\nDiese werden NICHT exportiert.")) {
                return;
            }
        }
        // The default file name joins the client's name token, the year and the variant name with
        // spaces turned into hyphens; a cancelled dialog writes nothing.
        var filename = InteractionService.SaveFile("Überweisungsdaten", $"{App.Client.NameToken}-Überweisungsdaten-{v.Year}-{v.Name.Trim().Replace(' ', '-')}", Ebics.FileExtension);
        if (filename != null) {
            await Utils.RunForeground(async () => {
                using var e = new Ebics(v, filename, App.Client.ExportEbicsVersion, (Ebics.AddressMode) App.Client.ExportEbicsAddress);
                await e.ExportAsync(Transaction.FromPaymentVariant(v));
            });
        }
    }

    /// <summary>
    /// Writes the credit note rows of one variant as an accounting list into an ODS file chosen by
    /// the user.
    /// </summary>
    public static async Task GenerateAccountingList(int year, int avnr, string name) {
        string? filename = InteractionService.SaveFile("Buchungsliste", $"{App.Client.NameToken}-Buchungsliste-{year}-{name.Trim().Replace(' ', '-')}", "ods");
        if (filename != null) {
            await Utils.RunForeground(async () => {
                using var ctx = new AppDbContext();
                var data = await CreditNoteData.ForPaymentVariant(ctx, year, avnr);
                using var ods = new OdsFile(filename);
                await ods.AddTable<CreditNoteRow>(data);
            });
        }
    }

    /// <summary>
    /// A new variant takes the next free number for the year, starts as a test variant dated today,
    /// and gets minimal JSON data with empty payment and curves.
    /// </summary>
    public static async Task<PaymentVar> CreatePaymentVariant(int year) => await Task.Run(async () => {
        using var ctx = new AppDbContext();
        var v = new PaymentVar() {
            Year = year,
            AvNr = await ctx.NextAvNr(year),
            Name = "Neue Auszahlungsvariante",
            TestVariant = true,
            DateString = $"{DateTime.Today:yyyy-MM-dd}",
            Data = "{\"mode\": \"elwig\", \"version\": 1, \"payment\": {}, \"curves\": []}",
        };
        ctx.Add(v);
        await ctx.SaveChangesAsync();
        return v;
    });

    /// <summary>
    /// The copy keeps only the name, with " (Kopie)" appended, and the data; comment, transfer date
    /// and calculation time are not carried over, and it always starts as a test variant dated
    /// today.
    /// </summary>
    public static async Task<PaymentVar> Duplicate(this PaymentVar orig) => await Task.Run(async () => {
        using var ctx = new AppDbContext();
        var v = new PaymentVar() {
            Year = orig.Year,
            AvNr = await ctx.NextAvNr(orig.Year),
            Name = orig.Name + " (Kopie)",
            TestVariant = true,
            DateString = $"{DateTime.Today:yyyy-MM-dd}",
            Data = orig.Data,
        };
        ctx.Add(v);
        await ctx.SaveChangesAsync();
        return v;
    });

    /// <summary>
    /// Saves the editor state, either as a new variant when oldAvNr is null or over the existing
    /// key, and returns the key so the caller can select it again. A null oldYear means the current
    /// year.
    /// </summary>
    public static async Task<(int, int)> UpdatePaymentVariant(this PaymentVariantsViewModel vm, int? oldYear, int? oldAvNr) {
        int year = oldYear ?? Utils.CurrentYear;
        int avnr = 0;
        await Task.Run(async () => {
            // In debug configuration the raw JSON text is parsed again, so manual edits in the
            // data editor take effect. Otherwise the BillingData loaded by FillInputs is used and
            // must not be null.
            var data = !App.Config.Debug ? vm.BillingData! : BillingData.FromJson(vm.Data ?? "{}");
            data.ConsiderDelieryModifiers = vm.ConsiderModifiers;
            data.ConsiderContractPenalties = vm.ConsiderPenalties;
            data.ConsiderTotalPenalty = vm.ConsiderPenalty;
            data.ConsiderAutoBusinessShares = vm.ConsiderAuto;
            data.ConsiderCustomModifiers = vm.ConsiderCustom;
            // The sign of the percentage picks the modifier and the other is cleared: 2 becomes
            // net 0.02, and -1.5 becomes gross -0.015.
            double weightModifier = vm.WeightModifier ?? 0;
            data.NetWeightModifier = weightModifier > 0 ? weightModifier / 100 : 0;
            data.GrossWeightModifier = weightModifier < 0 ? weightModifier / 100 : 0;

            using var ctx = new AppDbContext();
            var v = new PaymentVar() {
                Year = year,
                AvNr = oldAvNr ?? await ctx.NextAvNr(year),
                Name = vm.Name!,
                DateString = $"{vm.Date!.Value:yyyy-MM-dd}",
                TransferDate = vm.TransferDate,
                TestVariant = vm.SelectedPaymentVariant?.TestVariant ?? true,
                CalcTimeUnix = vm.SelectedPaymentVariant?.CalcTimeUnix,
                Comment = string.IsNullOrWhiteSpace(vm.Comment) ? null : vm.Comment,
                Data = JsonSerializer.Serialize(data.Data),
            };
            avnr = v.AvNr;
            if (oldAvNr == null) {
                ctx.Add(v);
            } else {
                // Update attaches this newly built object under the existing key, so EF Core
                // writes all of its properties rather than only changed ones.
                ctx.Update(v);
            }
            await ctx.SaveChangesAsync();
        });
        // Clears the pending-change flag only after the save has finished.
        vm.WeightModifierChanged = false;
        return (year, avnr);
    }

    public static async Task DeletePaymentVariant(int year, int avnr) {
        await Task.Run(async () => {
            using var ctx = new AppDbContext();
            // Looks the variant up by its composite key of year and number.
            var v = await ctx.PaymentVariants.FindAsync(year, avnr);
            ctx.Remove(v!);
            await ctx.SaveChangesAsync();
        });
    }

    /// <summary>
    /// Runs the billing calculation of the variant on a worker thread through BillingVariant.
    /// </summary>
    public static async Task Calculate(int year, int avnr) {
        await Task.Run(async () => {
            var p = await BillingVariant.Create(year, avnr);
            await p.Calculate();
        });
    }

    public static async Task Commit(int year, int avnr) {
        var membersLess = new List<Member>();
        using (var ctx = new AppDbContext()) {
            // For an int, FirstOrDefaultAsync yields 0 when no non-test variant exists, so the
            // comparison below is skipped.
            int lastAvNr = await ctx.PaymentVariants.Where(v => v.Year == year && !v.TestVariant).OrderByDescending(v => v.TransferDateString ?? v.DateString).ThenByDescending(v => v.AvNr).Select(v => v.AvNr).FirstOrDefaultAsync();
            if (lastAvNr != 0) {
                var cur = await ctx.MemberPayments.Include(p => p.Member).Where(p => p.Year == year && p.AvNr == avnr).ToDictionaryAsync(p => p.Member.MgNr, p => p);
                var last = await ctx.MemberPayments.Include(p => p.Member).Where(p => p.Year == year && p.AvNr == lastAvNr).ToDictionaryAsync(p => p.Member.MgNr, p => p);
                // Lists members whose amount in the last committed variant is higher than in this
                // one; a member missing from this variant counts as 0.
                membersLess = last.Where(p => (cur.TryGetValue(p.Key, out var np) ? np.Amount : 0) < p.Value.Amount).Select(p => p.Value.Member).ToList();
            }
        }
        if (membersLess.Count > 0) {
            const string title = "Kleinerer Gesamtbetrag";
            // The user sees the affected members by name and number and can abort before anything
            // is committed.
            if (!InteractionService.AskContinue(title, $"Achtung: Bei {membersLess.Count:N0} Mitglied(ern) ist der Soll-Betrag der Auszahlung (\"Gesamtbetrag\") kleiner als bei der letzten Auszahlung. Das sollte nicht vorkommen!\n\n{string.Join(", ", membersLess.Select(m => $"{m.AdministrativeName} ({m.MgNr})"))}\n\n" + "Soll trotzdem forgefahren werden?")) {
                return;
            }
        }

        // The commit itself runs on a worker thread through BillingVariant.
        await Task.Run(async () => {
            var p = await BillingVariant.Create(year, avnr);
            await p.Commit();
        });

        var negative = new List<Member>();
        using (var ctx = new AppDbContext()) {
            // This check runs after the commit, so members with negative payouts only trigger a
            // warning; the commit is not undone.
            negative = await ctx.Credits
                    .Where(c => c.Year == year && c.AvNr == avnr && c.AmountValue < 0)
                    .Select(c => c.Member)
                    .ToListAsync();
        }
        if (negative.Count > 0) {
            const string title = "Negativer Auszahlungsbetrag";
            InteractionService.ShowWarning(title, $"Achtung: Bei {negative.Count:N0} Mitglied(ern) ist der Auszahlungsbetrag negativ!\n\n{string.Join(", ", negative.Select(m => $"{m.AdministrativeName} ({m.MgNr})"))}");
        }
    }

    /// <summary>
    /// Reverting a committed variant is handed to BillingVariant on a worker thread.
    /// </summary>
    public static async Task Revert(int year, int avnr) {
        await Task.Run(async () => {
            var p = await BillingVariant.Create(year, avnr);
            await p.Revert();
        });
    }
}
