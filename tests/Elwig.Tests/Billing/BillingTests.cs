/*
 * Integration tests of season billing, run against the shared test database. InitializeAsync seeds
 * the master data once. Each test then inserts its season, deliveries and payment variants as raw
 * SQL through the helpers below. It runs the billing steps in the order the code needs:
 * Billing.Create, optionally FinishSeason, then CalculateBuckets; for payments,
 * BillingVariant.Create, Calculate, then Commit and Revert. Results are read back through fresh
 * AppDbContext instances or plain SQL. Money and prices are stored as scaled integers: the season
 * precision of 4 gives 0.46 € as 4600, while credit rows hold cents.
 */
using Elwig.Helpers;
using Elwig.Helpers.Billing;
using Elwig.Models.Dtos;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Tests;

/// <summary>
/// Member 1 has area commitments GV/K (1 ha: obligation 4000 kg, right 8000 kg, capped by the
/// attribute) and GV (0.5 ha: obligation 2500 kg, right 5000 kg); member 2 has none. Each test
/// works in a season of its own.
/// </summary>
public class BillingTests(TestDb db) : IClassFixture<TestDb>, IAsyncLifetime {

    /// <summary>
    /// xUnit calls this before every test, but the fixture database outlives the class instance, so
    /// the member count guard seeds only once; a second run would collide on primary keys. The GVK
    /// type carries the K attribute and a penalty_none of 200000 (20.00 € at precision 4). Member 1
    /// has accounting FALSE and member 2 TRUE, and the Commit test expects flat-rate VAT for the
    /// first and normal VAT for the second.
    /// </summary>
    public async Task InitializeAsync() {
        if (await Scalar("SELECT COUNT(*) FROM member") > 0) return;
        await Sql("""
            INSERT INTO AT_gem (gkz, name) VALUES (1, 'Gemeinde');
            INSERT INTO AT_kg (kgnr, gkz, name) VALUES (1, 1, 'Katastralgemeinde');
            INSERT INTO wb_kg (kgnr) VALUES (1);
            INSERT INTO AT_ort (okz, name) VALUES (1, 'Ort');
            INSERT INTO AT_plz_dest (id, plz, okz) VALUES ('1', 2000, 1);
            INSERT INTO branch (zwstid, name) VALUES ('X', 'Zentrale');
            INSERT INTO wine_origin (hkid, name) VALUES ('WLNO', 'Weinland');
            INSERT INTO wine_variety (sortid, type, name) VALUES ('GV', 'W', 'Grüner Veltliner');
            INSERT INTO wine_attribute (attrid, name, max_kg_per_ha) VALUES ('K', 'Kabinett', 8000);
            INSERT INTO area_commitment_type (vtrgid, sortid, attrid, min_kg_per_ha, penalty_none) VALUES ('GV', 'GV', NULL, 5000, NULL), ('GVK', 'GV', 'K', 4000, 200000);
            INSERT INTO member (mgnr, name, business_shares, accounting, postal_dest, address)
            VALUES (1, 'Eins', 2, FALSE, '1', 'Gasse 1'), (2, 'Zwei', 1, TRUE, '1', 'Gasse 2');
            INSERT INTO area_commitment_contract (fbnr, kgnr) VALUES (1, 1), (2, 1);
            INSERT INTO area_commitment (fbnr, revnr, mgnr, vtrgid, area, gstnr) VALUES (1, 1, 1, 'GVK', 10000, '1'), (2, 1, 1, 'GV', 5000, '2');
            """);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// JSON fragment spliced into variant data. Traced with the expected prices: 73 °Oe lies 3/10
    /// of the way from 70 to 80, so 0.40 + 0.3 × 0.20 = 0.46 for unbound weight, and adding geb
    /// gives 0.46 + 0.05 = 0.51 for bound weight.
    /// </summary>
    private const string Curve = """
        "curves": [{"id": 1, "mode": "oe", "data": {"70oe": 0.40, "80oe": 0.60}, "geb": 0.05}]
        """;

    private Task Sql(string sql) => db.Execute(sql);

    /// <summary>
    /// Opens its own connection for each call. The cast to long fits SQLite integer results such as
    /// COUNT(*), and a NULL result would throw.
    /// </summary>
    private static async Task<long> Scalar(string sql) {
        using var cnx = await AppDbContext.ConnectAsync();
        return (long)(await cnx.ExecuteScalar(sql))!;
    }

    /// <summary>
    /// The penalties text is spliced raw into the four columns min_kg_per_share, penalty_per_kg,
    /// max_kg_per_share and bs_value, so it must hold exactly four SQL values. The C# bools print
    /// as True/False, which SQLite reads as its boolean keywords.
    /// </summary>
    private Task Season(int year, bool allowLower = false, bool avoidUnder = false, string penalties = "NULL, NULL, NULL, NULL") => Sql($"""
        INSERT INTO season (year, currency, precision, vat_normal, vat_flatrate, min_kg_per_share, penalty_per_kg, max_kg_per_share, bs_value,
                            billing_allow_attrs_into_lower, billing_avoid_underdeliveries)
        VALUES ({year}, 'EUR', 4, 0.2, 0.13, {penalties}, {allowLower}, {avoidUnder})
        """);

    /// <summary>
    /// Each delivery gets exactly one part (dpnr 1) of GV, quality QUW. The did doubles as lnr, and
    /// the lsnr is the year followed by the did. kmw uses the invariant culture so that a machine
    /// culture with a decimal comma cannot break the SQL.
    /// </summary>
    private Task Part(int year, int did, int mgnr, string? attrid, int weight, double kmw, bool netWeight = false) => Sql($"""
        INSERT INTO delivery (year, did, date, zwstid, lnr, lsnr, mgnr) VALUES ({year}, {did}, '{year}-10-01', 'X', {did}, '{year}{did}', {mgnr});
        INSERT INTO delivery_part (year, did, dpnr, sortid, attrid, weight, kmw, qualid, hkid, net_weight)
        VALUES ({year}, {did}, 1, 'GV', {(attrid == null ? "NULL" : $"'{attrid}'")}, {weight}, {kmw.ToString(System.Globalization.CultureInfo.InvariantCulture)}, 'QUW', 'WLNO', {netWeight});
        """);

    /// <summary>
    /// The JSON goes inside single quotes, so data must contain no single quote.
    /// </summary>
    private Task Variant(int year, int avnr, string date, string data) => Sql($"""
        INSERT INTO payment_variant (year, avnr, name, date, data) VALUES ({year}, {avnr}, 'V{avnr}', '{date}', '{data}')
        """);

    /// <summary>
    /// Keys by DId alone, which works only because Part gives every delivery a single part. Inner
    /// keys are the bucket discriminators: "_" for unbound weight, "" for the plain GV commitment
    /// and "K" for the attribute bucket. A repeated discriminator within one delivery would make
    /// ToDictionary throw.
    /// </summary>
    private static async Task<Dictionary<int, Dictionary<string, int>>> Buckets(int year) {
        using var ctx = new AppDbContext();
        return (await ctx.DeliveryPartBuckets.Where(b => b.Year == year).ToListAsync())
            .GroupBy(b => b.DId).ToDictionary(g => g.Key, g => g.ToDictionary(b => b.Discr, b => b.Value));
    }

    [Fact]
    public async Task CalculateBuckets_SplitsBoundUnboundAndIntoLower() {
        // allowLower lets K weight that exceeds the K right flow into the plain GV bucket.
        await Season(2021, allowLower: true);
        await Part(2021, 1, 1, "K", 10000, 20);
        await Part(2021, 2, 1, null, 4000, 18);
        await Part(2021, 3, 2, null, 3000, 17);
        var b = await Billing.Create(2021);
        await b.FinishSeason();
        await b.CalculateBuckets();
        var res = await Buckets(2021);
        // K fills its right (8000); of the rest, the GV bucket (right 5000, 4000 taken by the plain part) takes 1000
        Assert.Equal(new Dictionary<string, int> { ["_"] = 1000, ["K"] = 8000, [""] = 1000 }, res[1]);
        // The plain part has no K entry at all and fills 4000 of the 5000 GV right.
        Assert.Equal(new Dictionary<string, int> { ["_"] = 0, [""] = 4000 }, res[2]);
        // Member 2 has no commitments, so all 3000 kg stay unbound; the "" row still exists with
        // 0.
        Assert.Equal(new Dictionary<string, int> { ["_"] = 3000, [""] = 0 }, res[3]);

        // A second run after a change updates the rows in place.
        await Sql("UPDATE delivery_part SET attrid = NULL WHERE year = 2021 AND did = 1");
        // The season is already finished, so only the buckets are recalculated.
        b = await Billing.Create(2021);
        await b.CalculateBuckets();
        res = await Buckets(2021);
        // With both parts now plain, the 5000 right goes first to part 1 (20 °KMW) ahead of part 2
        // (18 °KMW), the rest of part 1 is unbound, and the K entry no longer appears.
        Assert.Equal(new Dictionary<string, int> { ["_"] = 5000, [""] = 5000 }, res[1]);
        Assert.Equal(new Dictionary<string, int> { ["_"] = 4000, [""] = 0 }, res[2]);
    }

    [Fact]
    public async Task CalculateBuckets_AvoidsUnderDeliveries() {
        await Season(2022, allowLower: true, avoidUnder: true);
        await Part(2022, 1, 1, "K", 6000, 20);
        await Part(2022, 2, 1, null, 1000, 18);
        var b = await Billing.Create(2022);
        await b.FinishSeason();
        await b.CalculateBuckets();
        var res = await Buckets(2022);
        // K up to its obligation (4000), GV up to its obligation (2500: 1000 own + 1500 from K), then K up to its right
        Assert.Equal(new Dictionary<string, int> { ["_"] = 0, ["K"] = 4500, [""] = 1500 }, res[1]);
        // The plain 1000 kg all count toward the GV obligation.
        Assert.Equal(new Dictionary<string, int> { ["_"] = 0, [""] = 1000 }, res[2]);
    }

    [Fact]
    public async Task CalculateBuckets_HonorsContracted() {
        await Season(2020);
        await Sql("UPDATE season SET billing_honor_contracted = TRUE WHERE year = 2020");
        await Part(2020, 1, 1, null, 4000, 20);
        await Part(2020, 2, 1, null, 3000, 16);
        // The boolean expression is evaluated per row, so only delivery 2 becomes contracted.
        await Sql("UPDATE delivery_part SET contracted = (did = 2) WHERE year = 2020");
        var b = await Billing.Create(2020);
        await b.CalculateBuckets();
        var res = await Buckets(2020);
        // The better part is not contracted and stays unbound
        Assert.Equal(new Dictionary<string, int> { ["_"] = 4000, [""] = 0 }, res[1]);
        // The contracted 3000 kg fit within the GV right of 5000.
        Assert.Equal(new Dictionary<string, int> { ["_"] = 0, [""] = 3000 }, res[2]);
    }

    [Fact]
    public async Task Calculate_PricesPartsAndMembers() {
        await Season(2023);
        await Part(2023, 1, 1, null, 7000, 15);
        await Part(2023, 2, 2, "K", 1000, 17, netWeight: true);
        // A relative modifier of -10 % attached to part 1 only.
        await Sql("""
            INSERT INTO modifier (year, modid, name, rel) VALUES (2023, 'S', 'Schlecht', -0.1);
            INSERT INTO delivery_part_mod (year, did, dpnr, modid) VALUES (2023, 1, 1, 'S');
            """);
        // Shared variant data: plain GV is priced by curve 1, GV/K at a flat 0.80, and
        // gross_weight_modifier is 0.02. Variant 2 adds consider_delivery_modifiers. Variant 3
        // prices only GV/K, so plain GV has no price, which the error case below relies on.
        var data = $$"""{"payment": {"GV": "curve:1", "GV/K": 0.80}, {{Curve}}, "gross_weight_modifier": 0.02""";
        await Variant(2023, 1, "2023-11-01", data + "}");
        await Variant(2023, 2, "2023-11-01", data + ", \"consider_delivery_modifiers\": true}");
        await Variant(2023, 3, "2023-11-01", """{"payment": {"GV/K": 0.80}}""");

        await (await BillingVariant.Create(2023, 1)).Calculate();
        await (await BillingVariant.Create(2023, 2)).Calculate(false);
        using var ctx = new AppDbContext();
        // Part 1 (73 °Oe): 5000 kg bound at 0.51, 2000 kg unbound at 0.46; part 2: 1000 kg at 0.80
        var prices = await ctx.Database.SqlQuery<long>($"SELECT price AS Value FROM payment_delivery_part_bucket WHERE year = 2023 AND avnr = 1 ORDER BY did, bktnr").ToListAsync();
        // Order is did, then bktnr: part 1 unbound 0.46 → 4600 and bound 0.51 → 5100 at precision
        // 4; part 2 at 0.80 → 8000.
        Assert.Equal([4600, 5100, 8000], prices);
        // Net amount of part 1: 5000 × 0.51 + 2000 × 0.46 = 2550 + 920 = 3470.00, stored ×10⁴ as
        // 34700000. Part 2: 1000 × 0.80 = 800.00. The first two entries are variant 1 and the last
        // two variant 2.
        var parts = await ctx.PaymentDeliveryParts.Where(p => p.Year == 2023).OrderBy(p => p.AvNr).ThenBy(p => p.DId).Select(p => new { p.NetAmountValue, p.AmountValue }).ToListAsync();
        Assert.Equal([new { NetAmountValue = 34700000L, AmountValue = 34700000L }, new { NetAmountValue = 8000000L, AmountValue = 8000000L },
                      // gross weight +2 % (3539.40), modifier -10 % of the net amount (-347.00)
                      new { NetAmountValue = 34700000L, AmountValue = 31924000L }, new { NetAmountValue = 8000000L, AmountValue = 8000000L }], parts);
        // Member totals of variant 2 equal the amounts of their single parts.
        var members = await ctx.MemberPayments.Where(p => p.Year == 2023 && p.AvNr == 2).OrderBy(p => p.MgNr).Select(p => p.AmountValue).ToListAsync();
        Assert.Equal([31924000L, 8000000L], members);

        // The credit note lines read the same: per bucket, and the modifiers as the rest of the amount
        using var rctx = new AppDbContext();
        // Indexed by member number 1; that member has exactly one part.
        var row = (await CreditNoteDeliveryData.ForPaymentVariant(rctx.CreditNoteDeliveryRows, rctx.PaymentVariants, 2023, 2))[1].Rows.Single();
        // Each bucket line is label, kg, price and amount, e.g. 5000 × 0.51 = 2550.
        Assert.Equal([("geb. GV", 5000, 0.51m, 2550m), ("ungeb.", 2000, 0.46m, 920m)], row.Buckets);
        Assert.Equal(["Schlecht"], row.Modifiers);
        // -347.00 is 10 % of the 3470.00 net amount.
        Assert.Equal((3192.40m, -347.00m), (row.Amount, row.TotalModifiers));

        // The variants window keeps its list after its context is closed; the summary reads the season from it.
        Elwig.Models.Entities.PaymentVar v1;
        using (var wctx = new AppDbContext())
            v1 = (await wctx.PaymentVariants.Where(v => v.Year == 2023).OrderBy(v => v.AvNr).ToListAsync())[0];
        var summary = await PaymentVariantSummaryData.ForPaymentVariant(v1, rctx.PaymentVariantSummaryRows);
        // Variant 1 applied no modifiers, so these are the plain net part amounts, 3470 and 800.
        Assert.Equal([3470m, 800m], summary.Rows.Select(r => r.Amount));

        // The message names the unpriced variety with its code and quality.
        var exc = await Assert.ThrowsAsync<KeyNotFoundException>(async () => await (await BillingVariant.Create(2023, 3)).Calculate(false));
        Assert.Contains("Grüner Veltliner (GV, QUW)", exc.Message);

        // A committed payment with modifiers keeps them on their parts, until it is reverted
        var v2 = await BillingVariant.Create(2023, 2);
        await v2.Commit();
        // Only one delivery_part_mod row exists in 2023, so the count is 0 or 1.
        Assert.Equal(1, await Scalar("SELECT COUNT(*) FROM delivery_part_mod WHERE year = 2023 AND applied"));
        await v2.Revert();
        Assert.Equal(0, await Scalar("SELECT COUNT(*) FROM delivery_part_mod WHERE year = 2023 AND applied"));
    }

    [Fact]
    public async Task Commit_WritesCreditsAndRevertRemovesThem() {
        // Business shares × 1500 kg minimum, 0.10 €/kg below it; × 800 kg maximum, a share (50 €) per 800 kg above it
        await Season(2024, penalties: "1500, 1000, 800, 500000");
        await Part(2024, 1, 1, null, 2000, 15);
        await Part(2024, 2, 2, null, 1000, 15);
        // 3000 cents, that is +30 € for member 1.
        await Sql("INSERT INTO payment_custom (year, mgnr, amount) VALUES (2024, 1, 3000)");
        await Variant(2024, 1, "2024-11-01", $$"""{"payment": {"GV": "curve:1"}, {{Curve}}, "consider_total_penalty": true, "consider_contract_penalties": true, "consider_auto_business_shares": true, "consider_custom_modifiers": true}""");
        await Variant(2024, 2, "2024-12-01", """{"payment": {"GV": 0.60}, "consider_total_penalty": true, "consider_contract_penalties": true, "consider_auto_business_shares": true, "consider_custom_modifiers": true}""");

        var v1 = await BillingVariant.Create(2024, 1);
        await v1.Calculate();
        await v1.Commit();
        var v2 = await BillingVariant.Create(2024, 2);
        await v2.Calculate();
        await v2.Commit();

        using (var ctx = new AppDbContext()) {
            var credits = await ctx.Credits.Where(c => c.Year == 2024).OrderBy(c => c.TgNr)
                .Select(c => new { c.AvNr, c.MgNr, c.TgNr, c.NetAmountValue, c.PrevNetAmountValue, c.VatAmountValue, c.ModifiersValue, c.AmountValue }).ToListAsync();
            // Member 1: 1020.00 net + 132.60 VAT (13 %) - 140.00 modifiers (-100 - 20 - 50 + 30) =
            // 1012.60. Member 2: 460.00 + 92.00 - 100.00 = 452.00.
            Assert.Equal([
                // 2000 kg bound at 0.51, flat-rate VAT 13 %; 1000 kg under the minimum (-100), nothing of GV/K
                // delivered (-20), one share more (-50), custom +30
                new { AvNr = 1, MgNr = 1, TgNr = 1, NetAmountValue = 102000L, PrevNetAmountValue = (long?)null, VatAmountValue = 13260L, ModifiersValue = (long?)-14000, AmountValue = 101260L },
                // 1000 kg unbound at 0.46, normal VAT 20 %; 500 kg under the minimum (-50), one share more (-50)
                new { AvNr = 1, MgNr = 2, TgNr = 2, NetAmountValue = 46000L, PrevNetAmountValue = (long?)null, VatAmountValue = 9200L, ModifiersValue = (long?)-10000, AmountValue = 45200L },
                // VAT on the increase only, the deductions are not made twice
                new { AvNr = 2, MgNr = 1, TgNr = 3, NetAmountValue = 120000L, PrevNetAmountValue = (long?)102000, VatAmountValue = 2340L, ModifiersValue = (long?)0, AmountValue = 20340L },
                new { AvNr = 2, MgNr = 2, TgNr = 4, NetAmountValue = 60000L, PrevNetAmountValue = (long?)46000, VatAmountValue = 2800L, ModifiersValue = (long?)0, AmountValue = 16800L },
            ], credits);
            // The variant 2 credits still record the full penalty values, although their
            // ModifiersValue is 0.
            Assert.Equal(["-10000 -2000 -5000 3000", "-5000 0 -5000 0", "-10000 -2000 -5000 3000", "-5000 0 -5000 0"], await ctx.Database.SqlQuery<string>(
                $"SELECT shares_penalty || ' ' || ac_penalty || ' ' || auto_shares || ' ' || custom_mod AS Value FROM credit WHERE year = 2024 ORDER BY tgnr").ToListAsync());
            // Committing clears the test flag of the variant; the revert below sets it again.
            Assert.False((await ctx.PaymentVariants.FindAsync(2024, 2))!.TestVariant);
            var list = await CreditNoteData.ForPaymentVariant(ctx, 2024, 1);
            Assert.Equal([1012.60m, 452.00m], list.Rows.Select(r => r.Amount));
        }

        // The credit note of member 1 for the second variant shows its credit (in cents).
        Elwig.Documents.Document.TempDir = Path.GetTempPath();
        // Both are static and shared by every document, so they must be set before a document is
        // built.
        Elwig.Documents.Document.Client = new ClientParameters();
        var pdf = Path.Combine(Path.GetTempPath(), $"elwig-cn-{Guid.NewGuid():N}.pdf");
        using (var ctx = new AppDbContext())
        using (var doc = await Elwig.Documents.CreditNote.Initialize(2024, 2, 1)) {
            await doc.Generate(ctx);
            doc.SaveTo(pdf);
        }
        using (var read = UglyToad.PdfPig.PdfDocument.Open(pdf))
            Assert.Contains($"{203.40m:N2}", string.Join(" ", read.GetPages().Select(pg => pg.Text)));
        File.Delete(pdf);

        await v2.Revert();
        using (var ctx = new AppDbContext()) {
            // Only the variant 2 credits are removed; the variant 1 credits stay.
            Assert.Equal([1], await ctx.Credits.Where(c => c.Year == 2024).Select(c => c.AvNr).Distinct().ToListAsync());
            Assert.True((await ctx.PaymentVariants.FindAsync(2024, 2))!.TestVariant);
        }
    }
}
