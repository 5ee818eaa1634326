/*
 * Splits or depreciates a delivery's parts using one weight per part, paired by position through
 * Zip, so surplus weights or parts are ignored. SplitDeliveryToMember saves a new delivery in its
 * own context and then passes its LsNr to SplitDeliveryToLsNr. That method moves whole parts to
 * the target by rewriting their keys in SQL, and splits partial parts into clones on the target
 * that carry copies of the modifiers. DepreciateDelivery uses the same cloning within a single
 * delivery, setting quality WEI.
 */
using System.Linq;
using System.Threading.Tasks;
using Elwig.Helpers;
using Elwig.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Services;

public static partial class DeliveryService
{
    public static async Task<Delivery> SplitDeliveryToLsNr(int year, int did, int[] weights, string lsnr)
    {
        using var db = new AppDbContext();
        // The target is looked up by LsNr, and FirstAsync throws if no delivery matches.
        var d = await db.Deliveries.FirstAsync(d => d.LsNr == lsnr);
        var delivery = await db.Deliveries
            .Where(d => d.Year == year && d.DId == did)
            .Include(d => d.Parts)
                .ThenInclude(p => p.PartModifiers)
            .SingleAsync();
        // Stays false only if every part moves whole, which decides whether the source delivery is
        // deleted at the end.
        var sourceKeepsParts = false;
        // Each moved or cloned part takes the next number, so parts arrive on the target numbered
        // consecutively from this value.
        var dpnr = await db.NextDPNr(d.Year, d.DId);
        foreach (var (s, w) in delivery.Parts.ToList().Zip(weights))
        {
            if (w <= 0)
            {
                sourceKeepsParts = true;
                continue;
            }
            if (w >= s.Weight)
            {
                // The key is rewritten in SQL immediately, before SaveChangesAsync, so the tracked
                // entity s keeps its old key values.
                await db.Database.ExecuteSqlAsync($"UPDATE delivery_part SET year = {d.Year}, did = {d.DId}, dpnr = {dpnr++} WHERE (year, did, dpnr) = ({s.Year}, {s.DId}, {s.DPNr})");
                continue;
            }

            sourceKeepsParts = true;
            // For example, a 500 kg part with w = 200 keeps 300 kg in the source, and the clone
            // gets 200 kg.
            s.Weight -= w;
            db.Update(s);

            var clone = new DeliveryPart
            {
                SortId = null,
                QualId = null,
                HkId = null,
            };
            var entry = db.Entry(s);
            var values = entry.CurrentValues;
            // SetValues copies every scalar value of s, including its key and the nulled fields,
            // so the key fields below must be overwritten.
            db.Entry(clone).CurrentValues.SetValues(values);
            clone.Year = d.Year;
            clone.DId = d.DId;
            clone.DPNr = dpnr++;
            clone.Weight = w;
            db.Add(clone);

            // Each modifier of the source part is repeated on the clone's key by ModId.
            db.AddRange(s.PartModifiers.Select(m => new DeliveryPartModifier
            {
                Year = clone.Year,
                DId = clone.DId,
                DPNr = clone.DPNr,
                ModId = m.ModId,
            }));
        }
        await db.SaveChangesAsync();
        // The source is removed only when it has no parts left and is not itself the target.
        if (!sourceKeepsParts && d.LsNr != delivery.LsNr)
            await db.Database.ExecuteSqlAsync($"DELETE FROM delivery WHERE (year, did) = ({delivery.Year}, {delivery.DId})");
        return d;
    }

    /// <summary>
    /// Moves the given weights (one per part, in part order) onto a new delivery of member mgnr
    /// with the same date, time and branch.
    /// </summary>
    public static async Task<Delivery> SplitDeliveryToMember(int year, int did, int[] weights, int mgnr)
    {
        string lsnr;
        using (var db = new AppDbContext())
        {
            var d = await db.Deliveries.Where(d => d.Year == year && d.DId == did).SingleAsync();
            var lnr = await db.NextLNr(d.Date, d.ZwstId);
            lsnr = Utils.GenerateLsNr(d.Date, d.ZwstId, lnr);
            db.Add(new Delivery
            {
                Year = year,
                DId = await db.NextDId(year),
                DateString = d.DateString,
                TimeString = d.TimeString,
                LNr = lnr,
                ZwstId = d.ZwstId,
                LsNr = lsnr,
                MgNr = mgnr,
            });
            // The new delivery is committed before the split opens its own context, which looks it
            // up by LsNr.
            await db.SaveChangesAsync();
        }
        return await SplitDeliveryToLsNr(year, did, weights, lsnr);
    }

    /// <summary>
    /// Depreciates the given weights (one per part, in part order) to quality WEI. A part whose
    /// whole weight is given changes its quality; otherwise the weight is split off into a new
    /// part of the same delivery.
    /// </summary>
    public static async Task DepreciateDelivery(int year, int did, int[] weights)
    {
        using var db = new AppDbContext();
        var delivery = await db.Deliveries
            .Where(d => d.Year == year && d.DId == did)
            .Include(d => d.Parts)
                .ThenInclude(p => p.PartModifiers)
            .SingleAsync();
        var dpnr = await db.NextDPNr(year, did);
        foreach (var (s, w) in delivery.Parts.ToList().Zip(weights))
        {
            if (w <= 0)
                continue;
            if (w >= s.Weight)
            {
                // A fully depreciated part keeps its number and only changes quality.
                s.QualId = "WEI";
                continue;
            }
            s.Weight -= w;
            var clone = new DeliveryPart { SortId = null!, QualId = null!, HkId = null! };
            // The clone keeps the source's Year and DId, so only DPNr makes its key new.
            db.Entry(clone).CurrentValues.SetValues(db.Entry(s).CurrentValues);
            clone.DPNr = dpnr++;
            clone.Weight = w;
            clone.QualId = "WEI";
            db.Add(clone);
            db.AddRange(s.PartModifiers.Select(m => new DeliveryPartModifier
            {
                Year = clone.Year,
                DId = clone.DId,
                DPNr = clone.DPNr,
                ModId = m.ModId,
            }));
        }
        await db.SaveChangesAsync();
    }
}
