using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Helpers.Billing;

/// <summary>
/// Season-level billing: splits the weight of each delivery part between the member's
/// area-commitment buckets (bound, discr = attribute or "") and the unbound bucket "_".
/// </summary>
public class Billing {

    // Bucket numbers of a part in delivery_part_bucket.
    protected const int Unbound = 0, Bound = 1, BoundLower = 2;

    protected readonly int Year;
    protected readonly Season Season;

    private List<DeliveryPart>? Parts;
    protected Dictionary<int, Dictionary<string, AreaCmtBucket>>? MemberBuckets;
    protected Dictionary<string, AreaCmtType> BucketTypes = [];

    protected Billing(Season season) {
        Year = season.Year;
        Season = season;
    }

    public static async Task<Billing> Create(int year) {
        using var ctx = new AppDbContext();
        return new(await ctx.Seasons.FindAsync(year) ?? throw new KeyNotFoundException($"Die Saison {year} ist nicht vorhanden"));
    }

    /// <summary>
    /// Takes the season's delivery parts and the members' active area commitments as they stand
    /// now; the buckets and the statistics built on them follow this state.
    /// </summary>
    public async Task FinishSeason() {
        using var ctx = new AppDbContext();
        Parts = await ctx.DeliveryParts.AsNoTracking().Include(p => p.Delivery).Where(p => p.Year == Year).ToListAsync();
        MemberBuckets = await ctx.GetMemberAreaCommitmentBuckets(Year);
        BucketTypes = (await ctx.AreaCommitmentTypes.AsNoTracking().ToListAsync()).DistinctBy(t => t.SortId + t.AttrId).ToDictionary(t => t.SortId + t.AttrId);
    }

    /// <summary>
    /// Fills delivery_part_bucket. Per member, the parts (contracted first with
    /// Billing_HonorContracted, which leaves parts marked not contracted unbound; then by sugar
    /// content, best first) fill their own bucket, with Billing_AllowAttrsIntoLower the rest of a
    /// part with attribute fills the bucket without attribute; with Billing_AvoidUnderDeliveries
    /// all buckets are first filled up to their obligation, then up to their right. What is left is
    /// unbound.
    /// </summary>
    public async Task CalculateBuckets() {
        if (Parts == null || MemberBuckets == null) await FinishSeason();
        var split = Parts!.ToDictionary(p => (p.DId, p.DPNr), p => new int[] { p.Weight, 0, 0 });
        foreach (var member in Parts!.GroupBy(p => p.Delivery.MgNr)) {
            var buckets = MemberBuckets!.GetValueOrDefault(member.Key) ?? [];
            var used = new Dictionary<string, int>();
            var parts = member
                .Where(p => !Season.Billing_HonorContracted || p.IsContracted != false)
                .OrderBy(p => Season.Billing_HonorContracted && p.IsContracted == true ? 0 : 1)
                .ThenByDescending(p => p.Kmw).ThenBy(p => p.DId).ThenBy(p => p.DPNr)
                .ToList();

            void Fill(DeliveryPart p, int bktnr, string discr, bool toObligation) {
                var key = p.SortId + discr;
                if (!buckets.TryGetValue(key, out var b)) return;
                var s = split[(p.DId, p.DPNr)];
                int v = Math.Min(s[Unbound], (toObligation ? b.Obligation : b.Right) - used.GetValueOrDefault(key));
                if (v <= 0) return;
                s[Unbound] -= v;
                s[bktnr] += v;
                used[key] = used.GetValueOrDefault(key) + v;
            }

            foreach (var toObligation in Season.Billing_AvoidUnderDeliveries ? new[] { true, false } : [false]) {
                foreach (var p in parts) Fill(p, Bound, p.AttrId ?? "", toObligation);
                if (!Season.Billing_AllowAttrsIntoLower) continue;
                foreach (var p in parts.Where(p => p.AttrId != null)) Fill(p, BoundLower, "", toObligation);
            }
        }

        // Rows are updated in place (not deleted and inserted), so that payment rows referring to
        // them stay.
        using var ctx = new AppDbContext();
        var old = await ctx.DeliveryPartBuckets.Where(b => b.Year == Year).ToDictionaryAsync(b => (b.DId, b.DPNr, b.BktNr));
        foreach (var p in Parts!) {
            var s = split[(p.DId, p.DPNr)];
            var rows = new List<(int, string, int)> { (Unbound, "_", s[Unbound]), (Bound, p.AttrId ?? "", s[Bound]) };
            if (p.AttrId != null) rows.Add((BoundLower, "", s[BoundLower]));
            foreach (var (bktnr, discr, value) in rows) {
                if (old.Remove((p.DId, p.DPNr, bktnr), out var b)) {
                    b.Discr = discr;
                    b.Value = value;
                } else {
                    ctx.Add(new DeliveryPartBucket { Year = Year, DId = p.DId, DPNr = p.DPNr, BktNr = bktnr, Discr = discr, Value = value });
                }
            }
        }
        ctx.RemoveRange(old.Values);
        await ctx.SaveChangesAsync();
    }
}
