/*
 * Saves one delivery part and its delivery header from the admin view model inside a single
 * database transaction, creating the delivery or the part when their old keys are null. It
 * resolves the keys, builds fresh Delivery and DeliveryPart entities from the view model and
 * attaches them in place of the tracked original. It then syncs the part's modifiers and, if the
 * member changed, moves other parts' KgNr to the new member's default. All changes are saved and
 * committed together at the end.
 */
using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Services;

public static partial class DeliveryService
{

    /// <summary>
    /// A null oldDid marks a new delivery and a null oldDpnr marks a new part; the next free
    /// numbers are then fetched inside the transaction.
    /// </summary>
    public static async Task<DeliveryPart> UpdateDeliveryPart(DeliveryAdminViewModel vm,
                                                int? oldYear = null, int? oldDid = null,
                                                int? oldDpnr = null,
                                                bool dateHasChanged = false, bool timeHasChanged = false, bool timeIsDefault = false)
    {
        using var context = new AppDbContext();

        using var transaction = await context.Database.BeginTransactionAsync();

        var year = oldYear ?? Utils.CurrentYear;
        var did = oldDid ?? await context.NextDId(year);
        var dpnr = oldDpnr ?? await context.NextDPNr(year, did);

        // Null for a new delivery; when not null, its LNr and TimeString are reused below if they
        // are not recomputed.
        var d = await context.Deliveries.FindAsync(year, did);

        var isNewDel = oldDid is null;
        var isNewPart = oldDpnr is null;
        var originalDelivery = d;
        var date = DateOnly.ParseExact(vm.Date, "dd.MM.yyyy");
        var oldMgNr = d?.MgNr;
        var originalMemberKgNr = d?.Member.DefaultKgNr;

        // A delivery number is drawn only for a new delivery or a changed date, because NextLNr
        // numbers per date and branch.
        var lNr = isNewDel || dateHasChanged ? await context.NextLNr(date, vm.Branch.ZwstId) : (int?)null;
        var lsNr = lNr is not null ? Utils.GenerateLsNr(date, vm.Branch.ZwstId, lNr.Value) : null;

        string? time = null;
        // A new part with the default time gets the current clock time. A new part or a changed
        // time takes vm.Time plus seconds, so "14:05" becomes "14:05:00". Otherwise time stays
        // null and the stored TimeString is kept.
        if (isNewPart && timeIsDefault)
            time = DateTime.Now.ToString("HH:mm:ss");
        else if (isNewPart || timeHasChanged)
            time = string.IsNullOrWhiteSpace(vm.Time) ? null : vm.Time + ":00";

        var delivery = new Delivery() {
            Year = year,
            DId = did,
            DateString = $"{date:yyyy-MM-dd}",
            TimeString = time ?? d?.TimeString,
            LNr = lNr ?? d!.LNr,
            ZwstId = vm.Branch.ZwstId,
            LsNr = lsNr ?? vm.LsNr,
            MgNr = vm.MgNr!.Value,
            Comment = string.IsNullOrWhiteSpace(vm.Comment) ? null : vm.Comment,
        };

        var part = new DeliveryPart() {
            Year = year,
            DId = did,
            DPNr = dpnr,
            SortId = vm.WineVar.SortId,
            AttrId = vm.WineAttr?.AttrId,
            CultId = vm.WineCult?.CultId,
            Kmw = vm.GradationKmw!.Value,
            QualId = vm.WineQualityLevel.QualId,
            HkId = vm.WineOrigin.HkId,
            KgNr = vm.WineKg?.KgNr,
            RdNr = vm.WineRd?.RdNr,
            IsNetWeight = vm.IsNetWeight,
            IsHandPicked = vm.IsHandPicked,
            IsContracted = vm.IsContracted,
            Unloading = vm.Unloading,
            Temperature = vm.Temperature,
            Acid = vm.Acid,
            Comment = string.IsNullOrWhiteSpace(vm.PartComment) ? null : vm.PartComment,
            Weight = vm.Weight!.Value,
            IsManualWeighing = vm.IsManualWeighing,
            ScaleTerminalId = vm.ScaleTerminalId,
            WeighingData = vm.WeighingData,
            WeighingReason = vm.ManualWeighingReason,
        };

        // Detaching the loaded delivery lets the new instance with the same key be attached; EF
        // Core cannot track two instances with one key.
        if (originalDelivery is not null)
            context.Entry(originalDelivery).State = EntityState.Detached;

        if (!isNewDel)
            context.Update(delivery);
        else
            context.Add(delivery);

        if (!isNewPart)
            context.Update(part);
        else
            context.Add(part);

        // Passes the modifier ids stored for this part and the ids selected in the view model.
        await context.UpdateDeliveryPartModifiers(part, await context.DeliveryPartModifiers.Where(m => m.Year == part.Year && m.DId == part.DId && m.DPNr == part.DPNr).Select(m => m.ModId).ToListAsync(), vm.Modifiers.Select(m => m.ModId).ToList());
        // On a member change, other parts of this delivery that still carry the old member's
        // default KgNr move to the new member's default, or to null if no member is found.
        if (oldMgNr is not null && oldMgNr != delivery.MgNr)
        {
            var newMember = await context.FetchMembers(delivery.MgNr).SingleOrDefaultAsync();
            var newKgNr = newMember?.DefaultKgNr;
            // ExecuteUpdateAsync runs at once in the open transaction, not through
            // SaveChangesAsync.
            await context.DeliveryParts
                .Where(p => p.Year == delivery.Year && p.DId == delivery.DId && p.DPNr != dpnr && p.KgNr == originalMemberKgNr)
                .ExecuteUpdateAsync(u => u.SetProperty(p => p.KgNr, newKgNr));
        }

        // If saving throws, the transaction is disposed without a commit and its changes are
        // rolled back.
        await context.SaveChangesAsync();

        await transaction.CommitAsync();

        return part;
    }
}
