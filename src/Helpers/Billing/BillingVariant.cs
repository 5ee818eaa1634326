/*
 * Computes the payments of one payment variant on top of the season's bucket split from Billing.
 * Calculate prices every bucket of every delivery part through BillingData.GetPrice, applies the
 * delivery modifiers and replaces the variant's rows in payment_delivery_part_bucket,
 * payment_delivery_part and payment_member in one transaction. Commit reads the payment_member
 * rows, so Calculate must already have run for the variant. It then compares them with the credits
 * of the last committed variant and writes one credit per member. Revert deletes those credits
 * again.
 */
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Elwig.Helpers.Billing;

/// <summary>
/// Variant-level billing: prices and amounts per bucket, part and member (Calculate), the
/// credits (Commit) and their removal (Revert). All amounts of the calculation are integers scaled
/// by Season.Precision, those of the credits by 2 decimals.
/// </summary>
public class BillingVariant : Billing {

    protected readonly int AvNr;
    protected readonly BillingData Data;

    protected BillingVariant(PaymentVar v) : base(v.Season) {
        AvNr = v.AvNr;
        // FromJson validates against the schema and throws ArgumentException, so a variant whose
        // data is invalid cannot be constructed at all.
        Data = BillingData.FromJson(v.Data);
    }

    public static async Task<BillingVariant> Create(int year, int avnr) {
        using var ctx = new AppDbContext();
        // Season is included because the base constructor reads v.Season; a missing variant
        // becomes a KeyNotFoundException instead of null.
        return new(await ctx.PaymentVariants.Include(v => v.Season).Where(v => v.Year == year && v.AvNr == avnr).SingleOrDefaultAsync() ??
            throw new KeyNotFoundException($"Die Auszahlungsvariante {year}/{avnr} ist nicht vorhanden"));
    }

    /// <summary>
    /// Fills payment_delivery_part_bucket, payment_delivery_part and payment_member anew. Without
    /// calculateBuckets (the preview after saving) the buckets as they stand are taken. Throws a
    /// KeyNotFoundException naming all varieties without a price.
    /// </summary>
    public async Task Calculate(bool calculateBuckets = true) {
        // FinishSeason is called explicitly so the deliveries and commitments are reloaded even if
        // this instance loaded them earlier; CalculateBuckets alone would reuse the stale lists.
        if (calculateBuckets) {
            await FinishSeason();
            await CalculateBuckets();
        }
        using var ctx = new AppDbContext();
        // Loaded after the buckets are saved, so p.Buckets holds the split just written.
        var parts = await ctx.DeliveryParts.AsNoTracking().Where(p => p.Year == Year)
            .Include(p => p.Delivery).Include(p => p.Variety).Include(p => p.Buckets)
            .Include(p => p.PartModifiers).ThenInclude(m => m.Modifier)
            .ToListAsync();

        var buckets = new List<(int DId, int DPNr, int BktNr, long Price, long Amount)>();
        var partPayments = new List<PaymentDeliveryPart>();
        var missing = new SortedSet<string>();
        foreach (var p in parts) {
            long net = 0;
            // Buckets with no weight get no price row.
            foreach (var b in p.Buckets.Where(b => b.Value > 0)) {
                // Unbound weight is priced with the part's attribute, bound weight with its bucket's.
                var attrid = b.Discr == "_" ? p.AttrId : b.Discr == "" ? null : b.Discr;
                var price = Data.GetPrice(p.SortId, attrid, p.CultId, p.QualId, p.Oe, b.Discr != "_");
                // Every unpriced combination is collected, so one exception lists all of them; it
                // is thrown before the transaction, so the stored results stay untouched.
                if (price == null) {
                    missing.Add($"{p.Variety.Name} ({p.SortId}{(attrid != null ? "/" + attrid : "")}{(p.CultId != null ? "-" + p.CultId : "")}, {p.QualId})");
                    continue;
                }
                // The amount uses the rounded price, so stored amount equals stored price ×
                // weight. Example with Precision 4: 0.56789 €/kg becomes 0.5679; × 1234 kg gives
                // 700.7886.
                long priceValue = Season.DecToDb(Math.Round(price.Value, Season.Precision));
                long amount = Season.DecToDb(Math.Round(Season.DecFromDb(priceValue) * b.Value, Season.Precision));
                buckets.Add((p.DId, p.DPNr, b.BktNr, priceValue, amount));
                net += amount;
            }
            decimal total = Season.DecFromDb(net);
            // The weight modifier is a fraction: with NetWeightModifier 0.05 a net-weight part's
            // total is × 1.05.
            if (Data.ConsiderDelieryModifiers) {
                total = Math.Round(total * (decimal)(1 + (p.IsNetWeight ? Data.NetWeightModifier : Data.GrossWeightModifier)), Season.Precision);
                // Relative modifiers apply to the unmodified net, not to the weight-adjusted
                // total; absolute values are per kg. Example: net 100.00 and RelValue −0.1 add
                // −10.00.
                total += Math.Round(p.PartModifiers.Select(m => m.Modifier).Sum(m =>
                    Season.DecFromDb(net) * (decimal)(m.RelValue ?? 0) + (m.AbsValue is long abs ? Season.DecFromDb(abs) : 0) * p.Weight), Season.Precision);
            }
            partPayments.Add(new PaymentDeliveryPart { Year = Year, DId = p.DId, DPNr = p.DPNr, AvNr = AvNr, NetAmountValue = net, AmountValue = Season.DecToDb(total) });
        }
        if (missing.Count > 0)
            throw new KeyNotFoundException("Für folgende Sorten ist noch kein Preis festgelegt:\n" + string.Join("\n", missing));

        var mgnrs = parts.ToDictionary(p => (p.DId, p.DPNr), p => p.Delivery.MgNr);
        // Deleting all three tables' rows for the variant first makes the results a replacement,
        // not a merge.
        using var tx = await ctx.Database.BeginTransactionAsync();
        await ctx.Database.ExecuteSqlAsync($"DELETE FROM payment_delivery_part_bucket WHERE year = {Year} AND avnr = {AvNr}");
        await ctx.PaymentDeliveryParts.Where(p => p.Year == Year && p.AvNr == AvNr).ExecuteDeleteAsync();
        await ctx.MemberPayments.Where(p => p.Year == Year && p.AvNr == AvNr).ExecuteDeleteAsync();
        ctx.AddRange(partPayments);
        // Member totals are the sums of their part payments; a member without parts gets no
        // payment_member row.
        ctx.AddRange(partPayments.GroupBy(p => mgnrs[(p.DId, p.DPNr)]).Select(g => new PaymentMember {
            Year = Year, AvNr = AvNr, MgNr = g.Key, NetAmountValue = g.Sum(p => p.NetAmountValue), AmountValue = g.Sum(p => p.AmountValue),
        }));
        // The part and member rows are saved before the bucket rows are inserted through the raw
        // command.
        await ctx.SaveChangesAsync();

        using (var cmd = ctx.Database.GetDbConnection().CreateCommand()) {
            // Without this the command would not run inside tx.
            cmd.Transaction = tx.GetDbTransaction();
            cmd.CommandText = "INSERT INTO payment_delivery_part_bucket (year, did, dpnr, bktnr, avnr, price, amount) VALUES ($year, $did, $dpnr, $bktnr, $avnr, $price, $amount)";
            // One command is reused; only the parameter values change per bucket row.
            var param = new[] { "$year", "$did", "$dpnr", "$bktnr", "$avnr", "$price", "$amount" }.Select(n => {
                var p = cmd.CreateParameter();
                p.ParameterName = n;
                cmd.Parameters.Add(p);
                return p;
            }).ToArray();
            foreach (var b in buckets) {
                object[] values = [Year, b.DId, b.DPNr, b.BktNr, AvNr, b.Price, b.Amount];
                for (int i = 0; i < values.Length; i++) param[i].Value = values[i];
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // The calculation time is stamped inside the same transaction, so it only changes if
        // everything else is committed too.
        await ctx.PaymentVariants.Where(v => v.Year == Year && v.AvNr == AvNr)
            .ExecuteUpdateAsync(s => s.SetProperty(v => v.CalcTimeUnix, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        await tx.CommitAsync();
    }

    /// <summary>
    /// Writes one credit per member of this or the last committed variant (last by transfer date,
    /// else date, then AvNr, as PaymentVariantService), and makes the variant committed. VAT
    /// (Member.IsAccounting: normal rate, else flat rate) is due on the increase over the last
    /// credit only; penalties and automatic business shares are deducted as far as earlier credits
    /// have not deducted them, as are the custom modifiers per member (payment_custom).
    /// </summary>
    public async Task Commit() {
        // Contract penalties need MemberBuckets and BucketTypes; they are loaded only if this
        // instance has not loaded them yet.
        if (Data.ConsiderContractPenalties && MemberBuckets == null) await FinishSeason();
        using var ctx = new AppDbContext();
        using var tx = await ctx.Database.BeginTransactionAsync();
        // The date strings are compared as text. With no other committed variant this is null and
        // prev stays empty.
        int? lastAvNr = await ctx.PaymentVariants.Where(v => v.Year == Year && !v.TestVariant && v.AvNr != AvNr)
            .OrderByDescending(v => v.TransferDateString ?? v.DateString).ThenByDescending(v => v.AvNr)
            .Select(v => (int?)v.AvNr).FirstOrDefaultAsync();
        var prev = await ctx.Credits.Where(c => c.Year == Year && c.AvNr == lastAvNr).ToDictionaryAsync(c => c.MgNr);
        var payments = await ctx.MemberPayments.Where(p => p.Year == Year && p.AvNr == AvNr).ToDictionaryAsync(p => p.MgNr, p => p.AmountValue);
        // A member with an earlier credit but no payment now still gets a credit, with net 0 and
        // so a negative increase.
        var mgnrs = payments.Keys.Union(prev.Keys).Order().ToList();
        var members = await ctx.Members.IgnoreAutoIncludes().Where(m => mgnrs.Contains(m.MgNr)).ToDictionaryAsync(m => m.MgNr);
        var deductions = await GetDeductions(ctx, members);
        // Credit numbers continue after the year's highest; the first one in a year is 1.
        int tgnr = await ctx.Credits.Where(c => c.Year == Year).MaxAsync(c => (int?)c.TgNr) ?? 0;

        foreach (var mgnr in mgnrs) {
            var m = members[mgnr];
            var last = prev.GetValueOrDefault(mgnr);
            // Converts from Season.Precision to cents: 1234.5679 becomes 1234.57, stored as
            // 123457.
            long net = Utils.DecToDb(Math.Round(Season.DecFromDb(payments.GetValueOrDefault(mgnr)), 2), 2);
            long? prevNet = last?.NetAmountValue;
            double vat = m.IsAccounting ? Season.VatNormal : Season.VatFlatrate;
            // VAT is charged on the increase only: net 1000.00, previous 800.00 and VAT 0.13 give
            // 26.00, so gross is 226.00.
            long vatAmount = Utils.DecToDb(Math.Round(Utils.DecFromDb(net - (prevNet ?? 0), 2) * (decimal)vat, 2), 2);
            long gross = net - (prevNet ?? 0) + vatAmount;
            var (sharesPenalty, acPenalty, autoShares) = deductions.GetValueOrDefault(mgnr);
            // The cumulative deductions up to the last credit; null when there is no last credit.
            long? prevModifiers = last == null ? null : (last.ModifiersValue ?? 0) + (last.PrevModifiersValue ?? 0);
            // A member without a payment_custom row counts 0; null when custom modifiers are not
            // considered.
            long? custom = Data.ConsiderCustomModifiers ? await ctx.Database.SqlQuery<long?>($"SELECT amount AS Value FROM payment_custom WHERE year = {Year} AND mgnr = {mgnr}").SingleOrDefaultAsync() ?? 0 : null;
            long?[] ded = [sharesPenalty, acPenalty, autoShares, custom];
            long? total = ded.Any(d => d != null) ? ded.Sum(d => d ?? 0) : null;
            // Only what is not yet deducted is charged: a total of −300 against −200 deducted
            // before gives −100.
            long? modifiers = total == null && prevModifiers == null ? null : (total ?? 0) - (prevModifiers ?? 0);
            long amount = gross + (modifiers ?? 0);
            ctx.Add(new Credit {
                Year = Year, TgNr = ++tgnr, AvNr = AvNr, MgNr = mgnr,
                NetAmountValue = net, PrevNetAmountValue = prevNet, Vat = vat, VatAmountValue = vatAmount, GrossAmountValue = gross,
                ModifiersValue = modifiers, PrevModifiersValue = prevModifiers, AmountValue = amount,
            });
            // The credit row must exist before the following update, which finds it by tgnr.
            await ctx.SaveChangesAsync();
            await ctx.Database.ExecuteSqlAsync($"UPDATE credit SET shares_penalty = {sharesPenalty}, ac_penalty = {acPenalty}, auto_shares = {autoShares}, custom_mod = {custom} WHERE year = {Year} AND tgnr = {tgnr}");
        }
        // Clearing TestVariant is what marks the variant as committed.
        await ctx.PaymentVariants.Where(v => v.Year == Year && v.AvNr == AvNr).ExecuteUpdateAsync(s => s.SetProperty(v => v.TestVariant, false));
        // Modifiers a committed payment took into account stay on their parts (DeliveryService).
        if (Data.ConsiderDelieryModifiers)
            await ctx.Database.ExecuteSqlAsync($"UPDATE delivery_part_mod SET applied = TRUE WHERE year = {Year}");
        await tx.CommitAsync();
    }

    /// <summary>
    /// Deductions per member in cents (negative), null where the variant does not consider them:
    /// the total penalty for delivering less than business shares × Season.MinKgPerShare
    /// (Season.Penalty*), the contract penalty per area-commitment bucket whose bound weight
    /// stays below the obligation (AreaCmtType.Penalty*), and the business shares subscribed
    /// automatically for delivering more than business shares × Season.MaxKgPerShare.
    /// "None" penalties replace the fixed amounts where nothing was delivered.
    /// </summary>
    private async Task<Dictionary<int, (long?, long?, long?)>> GetDeductions(AppDbContext ctx, Dictionary<int, Member> members) {
        // An empty result makes GetValueOrDefault yield (null, null, null) for every member.
        if (!Data.ConsiderTotalPenalty && !Data.ConsiderContractPenalties && !Data.ConsiderAutoBusinessShares) return [];
        var parts = await ctx.DeliveryParts.AsNoTracking().Where(p => p.Year == Year).Include(p => p.Delivery).Include(p => p.Buckets).ToListAsync();
        var weights = parts.GroupBy(p => p.Delivery.MgNr).ToDictionary(g => g.Key, g => g.Sum(p => p.Weight));
        // Bound weight per member and per key SortId + Discr, the same keys as MemberBuckets.
        var bound = parts.SelectMany(p => p.Buckets.Where(b => b.Discr != "_").Select(b => (p.Delivery.MgNr, Key: p.SortId + b.Discr, b.Value)))
            .GroupBy(b => (b.MgNr, b.Key)).ToDictionary(g => g.Key, g => g.Sum(b => b.Value));
        // Deductions are negative amounts in cents.
        static long Deduct(decimal v) => -Utils.DecToDb(Math.Round(v, 2), 2);

        return members.ToDictionary(e => e.Key, e => {
            var (mgnr, m) = (e.Key, e.Value);
            int w = weights.GetValueOrDefault(mgnr);
            long? shares = null, ac = null, auto = null;
            if (Data.ConsiderTotalPenalty) {
                // Example: 10 shares × 500 kg gives a minimum of 5000; with 4000 kg delivered,
                // PenaltyPerKg 0.10 and PenaltyAmount 20 (per-share amount 0), the deduction is
                // −120.00.
                int min = m.Shares * (Season.MinKgPerShare ?? 0);
                shares = w >= min ? 0 : Deduct((min - w) * (Season.PenaltyPerKg ?? 0) + (w == 0 ?
                    (Season.PenaltyNone ?? 0) + m.Shares * (Season.PenaltyPerShareNone ?? 0) :
                    (Season.PenaltyAmount ?? 0) + m.Shares * (Season.PenaltyPerShareAmount ?? 0)));
            }
            if (Data.ConsiderContractPenalties) {
                // When nothing was delivered into a bucket, PenaltyNone takes the place of
                // PenaltyAmount if it is set.
                ac = Deduct(MemberBuckets!.GetValueOrDefault(mgnr)?.Sum(b => {
                    int d = bound.GetValueOrDefault((mgnr, b.Key));
                    var t = BucketTypes[b.Key];
                    return d >= b.Value.Obligation ? 0 : (b.Value.Obligation - d) * (t.PenaltyPerKg ?? 0) +
                        (d == 0 ? t.PenaltyNone ?? t.PenaltyAmount ?? 0 : t.PenaltyAmount ?? 0);
                }) ?? 0);
            }
            if (Data.ConsiderAutoBusinessShares && Season.MaxKgPerShare is int max && max > 0) {
                // Whole shares, rounded up: max 1000, 5 shares and 7200 kg give 2200 kg over, so
                // (2200 + 999) / 1000 = 3 shares × BusinessShareValue.
                int over = w - m.Shares * max;
                auto = over <= 0 ? 0 : Deduct((over + max - 1) / max * (Season.BusinessShareValue ?? 0));
            }
            return (shares, ac, auto);
        });
    }

    /// <summary>
    /// Deletes the variant's credits and makes it a test variant again.
    /// </summary>
    public async Task Revert() {
        using var ctx = new AppDbContext();
        using var tx = await ctx.Database.BeginTransactionAsync();
        await ctx.Credits.Where(c => c.Year == Year && c.AvNr == AvNr).ExecuteDeleteAsync();
        await ctx.PaymentVariants.Where(v => v.Year == Year && v.AvNr == AvNr).ExecuteUpdateAsync(s => s.SetProperty(v => v.TestVariant, true));
        // The modifiers are released only once no committed variant is left in the year.
        if (!await ctx.PaymentVariants.AnyAsync(v => v.Year == Year && !v.TestVariant))
            await ctx.Database.ExecuteSqlAsync($"UPDATE delivery_part_mod SET applied = FALSE WHERE year = {Year}");
        await tx.CommitAsync();
    }
}
