/*
 * Loads, filters, exports, saves and deletes wine-grower members, and moves member data between
 * the database and the member admin view model. FillInputs copies a Member into the view model and
 * starts background jobs for delivery, area-commitment and organic-certificate status. Each job
 * writes its result back through the UI dispatcher only if the same member number is still shown.
 * GetFilters turns typed search terms into a composed member query; Search, Count and
 * GenerateMemberList build on it. UpdateMember turns the inputs back into a Member and rewrites
 * its phone, email and billing rows in one save, with optional area-commitment transfers
 * afterwards.
 */
using CommunityToolkit.Mvvm.Input;
using Elwig.Documents;
using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Helpers.Billing;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using LinqKit;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;

namespace Elwig.Services;

public static class MemberService
{
    /// <summary>
    /// Prepares the form for a new member: the next free member number, today's date as entry date
    /// in dd.MM.yyyy, and active with postal contact on by default. A branch is preselected only
    /// when the source holds exactly one branch, so the user must choose when there are several.
    /// </summary>
    public static async Task InitInputs(this MemberAdminViewModel vm)
    {
        vm.IsMemberSelectedOrCreating = true;
        using var ctx = new AppDbContext();

        vm.MgNr = await ctx.NextMgNr();
        vm.EntryDate = DateTime.Now.ToString("dd.MM.yyyy");
        if (vm.BranchSource.Count() == 1)
        {
            vm.Branch = vm.BranchSource.First();
        }
        vm.IsActive = true;
        vm.ContactViaPost = true;
        // A new member has no predecessor yet, so the predecessor button starts disabled.
        vm.EnableMemberReferenceButton = false;
    }

    /// <summary>
    /// Resets the form to the state with no member selected. Status texts become "-", and the info
    /// labels show the previous and current season numbers. Tooltips are cleared only when they
    /// exist, because the view may not have created them yet.
    /// </summary>
    public static void ClearInputs(this MemberAdminViewModel vm)
    {
        vm.IsMemberSelected = false;
        vm.IsMemberSelectedOrCreating = false;
        vm.MemberHasEmail = false;
        vm.MemberCanSendEmail = false;
        vm.EnableMemberReferenceButton = false;

        vm.StatusDeliveriesLastSeason = "-";
        vm.StatusDeliveriesLastSeasonInfo = $"{Utils.CurrentLastSeason - 1}";
        if (vm.StatusDeliveriesLastSeasonToolTip is not null) vm.StatusDeliveriesLastSeasonToolTip.Content = null;
        vm.StatusDeliveriesThisSeason = "-";
        vm.StatusDeliveriesThisSeasonInfo = $"{Utils.CurrentLastSeason}";
        if (vm.StatusDeliveriesThisSeasonToolTip is not null) vm.StatusDeliveriesThisSeasonToolTip.Content = null;
        vm.StatusAreaCommitment = "-";
        vm.StatusAreaCommitmentInfo = $"{Utils.CurrentLastSeason}";
        if (vm.StatusAreaCommitmentToolTip is not null) vm.StatusAreaCommitmentToolTip.Content = null;
        vm.Age = "-";
        vm.CreatedAt = "-";
        vm.ModifiedAt = "-";
        vm.ModifiedAtShort = "-";
        vm.ExportedAt = "-";
        vm.ImportedAt = "-";
        vm.OrganicState = null;
        vm.OrganicColor = Brushes.Black;
        vm.OrganicDetails = "-";
        vm.OrganicToolTip = null;
    }

    #region Model <-> Input Conversion
    /// <summary>
    /// Copies one Member into the view model. Dates stored as yyyy-MM-dd are shown as dd.MM.yyyy by
    /// splitting on '-', reversing and joining with '.'. The season status fields show "..." until
    /// a background job replaces them with real figures.
    /// </summary>
    public static void FillInputs(this MemberAdminViewModel vm, Member m)
    {
        vm.IsMemberSelected = true;
        vm.IsMemberSelectedOrCreating = true;

        vm.MgNr = m.MgNr;
        vm.PredecessorMgNr = m.PredecessorMgNr;
        vm.IsJuridicalPerson = m.IsJuridicalPerson;
        vm.EnableMemberReferenceButton = m.PredecessorMgNr != null;
        vm.Prefix = m.Prefix;
        vm.GivenName = m.GivenName;
        vm.Name = m.Name;
        vm.Suffix = m.Suffix;
        vm.ForTheAttentionOf = m.ForTheAttentionOf;
        vm.Birthday = m.Birthday == null ? null : string.Join(".", m.Birthday.Split("-").Reverse());
        // A full ten-character birthday gives an exact age. A shorter stored value keeps only its
        // last four characters as a year, so the age is the current year minus that year and is
        // marked "ca.".
        if (m.Birthday?.Length == 10)
        {
            vm.Age = $"{Utils.GetAge(DateOnly.ParseExact(m.Birthday, "yyyy-MM-dd"))}";
        }
        else if (m.Birthday is not null)
        {
            vm.Age = $"ca. {DateTime.Now.Year - int.Parse(m.Birthday[^4..])}";
        }
        else
        {
            vm.Age = "-";
        }
        vm.IsDeceased = m.IsDeceased;
        vm.Address = m.Address;
        // Plz and Ort are set only for Austrian postal destinations; any other destination clears
        // both.
        if (m.PostalDest.AtPlz is AT_PlzDest plz)
        {
            vm.Plz = plz.Plz;
            vm.Ort = ControlUtils.GetItemFromSource(vm.OrtSource, plz);
        }
        else
        {
            vm.Plz = null;
            vm.Ort = null;
        }

        // The view model has a fixed number of email slots. Addresses fill them in their stored Nr
        // order, and unused slots are set to null so that values from the previously shown member
        // are cleared.
        var emails = m.EmailAddresses.OrderBy(a => a.Nr).ToList();
        for (var i = 0; i < vm.EmailAddresses.Count; ++i)
        {
            if (i < emails.Count)
            {
                var email = emails[i];
                vm.EmailAddresses[i] = email.Address;
            }
            else
            {
                vm.EmailAddresses[i] = null;
            }
        }

        var phoneNrs = m.TelephoneNumbers.OrderBy(p => p.Nr).ToList();
        for (var i = 0; i < vm.PhoneNrs.Count; ++i)
        {
            if (i < phoneNrs.Count)
            {
                var phoneNr = phoneNrs[i];
                // Finds the index of the matching phone type in PhoneNrTypes. If no key matches,
                // FirstOrDefault returns a default tuple, so the index falls back to 0.
                var type = vm.PhoneNrTypes.Select((e, i) => (e, i)).FirstOrDefault(kv => kv.e.Key == phoneNr.Type).Item2;
                vm.PhoneNrs[i] = new(type, phoneNr.Number, phoneNr.Comment);
            }
            else
            {
                vm.PhoneNrs[i] = new(null, null, null);
            }
        }

        vm.Iban = m.Iban;
        vm.Bic = m.Bic;
        vm.UstIdNr = m.UstIdNr;
        vm.LfbisNr = m.LfbisNr;
        vm.OrganicOperatorId = m.OrganicOperatorId;
        vm.OrganicAuthorityCode = m.OrganicAuthorityCode;
        vm.IsAccounting = m.IsAccounting;
        vm.IsOrganic = m.IsOrganic;

        if (m.BillingAddress is BillingAddr ba)
        {
            vm.BillingName = ba.FullName;
            vm.BillingAddress = ba.Address;
            if (ba.PostalDest.AtPlz is AT_PlzDest bplz)
            {
                vm.BillingPlz = bplz.Plz;
                vm.BillingOrt = ControlUtils.GetItemFromSource(vm.BillingOrtSource, bplz);
            }
        }
        else
        {
            vm.BillingName = null;
            vm.BillingAddress = null;
            vm.BillingPlz = null;
            vm.BillingOrt = null;
        }

        vm.EntryDate = m.EntryDateString == null ? null : string.Join(".", m.EntryDateString.Split("-").Reverse());
        vm.ExitDate = m.ExitDateString == null ? null : string.Join(".", m.ExitDateString.Split("-").Reverse());

        // Three share fields are shown. With red/white shares, field 1 holds red, field 2 white,
        // and field 3 dormant plus normal shares. Otherwise field 1 holds normal shares, field 2
        // holds dormant, red and white together, and field 3 is 0.
        if (App.Client.HasRedWhite)
        {
            vm.BusinessShares1 = m.SharesRed;
            vm.BusinessShares2 = m.SharesWhite;
            vm.BusinessShares3 = m.SharesDormant + m.Shares;
        }
        else
        {
            vm.BusinessShares1 = m.Shares;
            vm.BusinessShares2 = m.SharesDormant + m.SharesRed + m.SharesWhite;
            vm.BusinessShares3 = 0;
        }

        vm.AccountingNr = m.AccountingNr;
        // Branch and default cadastral community are looked up by primary key in the combo box
        // sources, so the selected item is the same instance the list shows.
        vm.Branch = (Branch?)ControlUtils.GetItemFromSourceWithPk(vm.BranchSource, m.ZwstId);
        vm.DefaultKg = (AT_Kg?)ControlUtils.GetItemFromSourceWithPk(vm.DefaultKgSource, m.DefaultKgNr);

        vm.Comment = m.Comment;
        vm.IsActive = m.IsActive;
        vm.IsFullDelivery = m.IsFullDelivery;
        vm.IsOfficer = m.IsOfficer;
        vm.ContactViaPost = m.ContactViaPost;
        vm.ContactViaEmail = m.ContactViaEmail;
        vm.CreatedAt = $"{m.CreatedAt:dd.MM.yyyy, HH:mm:ss}";
        vm.ModifiedAt = $"{m.ModifiedAt:dd.MM.yyyy, HH:mm:ss}";
        vm.ModifiedAtShort = $"{m.ModifiedAt:dd.MM.yyyy, HH:mm}";
        vm.ExportedAt = m.ExportedAt is null ? "-" : $"{m.ExportedAt:dd.MM.yyyy, HH:mm:ss}";
        vm.ImportedAt = m.ImportedAt is null ? "-" : $"{m.ImportedAt:dd.MM.yyyy, HH:mm:ss}";

        vm.StatusDeliveriesLastSeasonInfo = $"{Utils.CurrentLastSeason - 1}";
        vm.StatusDeliveriesLastSeason = "...";
        if (vm.StatusDeliveriesLastSeasonToolTip is not null) vm.StatusDeliveriesLastSeasonToolTip.Content = null;
        vm.StatusDeliveriesThisSeasonInfo = $"{Utils.CurrentLastSeason}";
        vm.StatusDeliveriesThisSeason = "...";
        if (vm.StatusDeliveriesThisSeasonToolTip is not null) vm.StatusDeliveriesThisSeasonToolTip.Content = null;
        vm.StatusAreaCommitmentInfo = $"{Utils.CurrentLastSeason}";
        vm.StatusAreaCommitment = "...";
        if (vm.StatusAreaCommitmentToolTip is not null) vm.StatusAreaCommitmentToolTip.Content = null;
        // Delivery and commitment figures are queried off the UI thread on their own context. The
        // results are applied through the dispatcher, and nothing runs when there is no
        // application dispatcher.
        Utils.RunBackground("Mitgliederdaten laden", async () =>
        {
            if (App.Current?.Dispatcher is null) return;

            using var ctx = new AppDbContext();
            // Each season's summary reads as deliveries (parts), total kg. For example, 12
            // deliveries with 15 parts weighing 3450 kg give "12 (15), 3,450 kg", with separators
            // taken from the current culture's N0 format.
            var d1 = ctx.Deliveries.Where(d => d.Year == Utils.CurrentLastSeason - 1 && d.MgNr == m.MgNr);
            var d1Grid = await DeliveryService.GenerateToolTipData(d1.SelectMany(d => d.Parts));
            var d1GridData = d1Grid.GridData;
            var d1Count = await d1.CountAsync();
            var d1CountPart = await d1.SumAsync(d => d.Parts.Count);
            var d1Weight = await d1.SelectMany(d => d.Parts).SumAsync(p => p.Weight);
            var textLast = $"{d1Count:N0} ({d1CountPart:N0}), {d1Weight:N0} kg";
            var d2 = ctx.Deliveries.Where(d => d.Year == Utils.CurrentLastSeason && d.MgNr == m.MgNr);
            var d2Grid = await DeliveryService.GenerateToolTipData(d2.SelectMany(d => d.Parts));
            var d2GridData = d2Grid.GridData;
            var d2Count = await d2.CountAsync();
            var d2CountPart = await d2.SumAsync(d => d.Parts.Count);
            var d2Weight = await d2.SelectMany(d => d.Parts).SumAsync(p => p.Weight);
            var textThis = $"{d2Count:N0} ({d2CountPart:N0}), {d2Weight:N0} kg";
            var c = m.ActiveAreaCommitments(ctx, Utils.CurrentLastSeason);
            // Fallback ceiling per hectare for the commitment tooltip. It is used when no season
            // is returned or when fetching seasons throws, because the empty catch keeps the
            // default.
            var maxKgPerHa = 10_000;
            try
            {
                var season = await ctx.FetchSeasons().FirstOrDefaultAsync();
                if (season is not null) maxKgPerHa = season.MaxKgPerHa;
            }
            catch { }
            var cmtGrid = await AreaCmtService.GenerateToolTipData(c, maxKgPerHa);
            var text = cmtGrid.Text;
            var gridData = cmtGrid.GridData;
            // Maps each year in which the member has deliveries to true. Years with no delivery
            // are missing from the dictionary and read as false.
            var deliveries = await ctx.Deliveries.Where(d => d.MgNr == m.MgNr).GroupBy(d => d.Year).ToDictionaryAsync(g => g.Key, g => g.Any());
            await App.Current.Dispatcher.BeginInvoke(() =>
            {
                // The user may have selected another member while the queries ran. Results for a
                // member that is no longer shown are dropped.
                if (m.MgNr != vm.MgNr) return;
                var grid = DeliveryService.GenerateToolTip(d1GridData.Weight, d1GridData.Gradation).Item1;
                var grid2 = DeliveryService.GenerateToolTip(d2GridData.Weight, d2GridData.Gradation).Item1;
                var grid3 = AreaCmtService.GenerateToolTip(gridData);
                vm.StatusDeliveriesLastSeasonInfo = $"{Utils.CurrentLastSeason - 1}";
                vm.StatusDeliveriesLastSeason = textLast;
                if (vm.StatusDeliveriesLastSeasonToolTip is not null) vm.StatusDeliveriesLastSeasonToolTip.Content = grid;
                vm.StatusDeliveriesThisSeasonInfo = $"{Utils.CurrentLastSeason}";
                vm.StatusDeliveriesThisSeason = textThis;
                if (vm.StatusDeliveriesThisSeasonToolTip is not null) vm.StatusDeliveriesThisSeasonToolTip.Content = grid2;
                vm.StatusAreaCommitmentInfo = $"{Utils.CurrentLastSeason}";
                vm.StatusAreaCommitment = text;
                if (vm.StatusAreaCommitmentToolTip is not null) vm.StatusAreaCommitmentToolTip.Content = grid3;
                // The array is indexed by year from 0 to 9998, so MemberHasDeliveries[year] says
                // whether that year has deliveries.
                vm.MemberHasDeliveries = [.. Enumerable.Range(0, 9999).Select(i => deliveries.GetValueOrDefault(i))];
            });
        });

        vm.OrganicState = null;
        vm.OrganicColor = Brushes.Black;
        vm.OrganicToolTip = null;
        // The certificate lookup runs only for organic members; the others show "-" at once.
        if (!vm.IsOrganic)
        {
            vm.OrganicDetails = "-";
        }
        else
        {
            vm.OrganicDetails = "...";
            Utils.RunBackground("Bio-Zertifikatsdaten laden", async () =>
            {
                if (App.Current?.Dispatcher is null) return;
                var certs = await OrganicService.GetTracesCertificates(m);
                await App.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (m.MgNr != vm.MgNr) return;
                    // Only a certificate valid for wine production is passed on. If none is valid
                    // for that, null is passed and "Nicht gefunden" is shown, even when other
                    // certificates exist.
                    var cert = certs.FirstOrDefault(c => c.IsValidForWineProduction);
                    vm.FillOrganicInputs(cert);
                });
            });
        }

        vm.MemberHasEmail = m.EmailAddresses.Count > 0;
        vm.MemberCanSendEmail = App.Config.Smtp is not null && m.EmailAddresses.Count > 0;
        // Starts with all years marked as having no deliveries. The delivery job above replaces
        // this array once its queries finish.
        vm.MemberHasDeliveries = [.. Enumerable.Range(0, 9999).Select(i => false)];
    }

    /// <summary>
    /// Shows the certificate state in three tiers. Valid for wine production is dark green, valid
    /// otherwise is orange red, and invalid is dark red with a label for the status. Valid states
    /// show the expiry month; invalid ones show the month of the last status change. A null
    /// certificate shows "Nicht gefunden" with no tooltip.
    /// </summary>
    public static void FillOrganicInputs(this MemberAdminViewModel vm, OrganicService.TracesCertificate? cert)
    {
        vm.OrganicDetails = null;
        if (cert == null)
        {
            vm.OrganicState = "Nicht gefunden";
            vm.OrganicColor = Brushes.DarkRed;
            vm.OrganicToolTip = null;
            return;
        }
        vm.OrganicToolTip = $"Zertifikat-Nr.: {cert.Id}\r\nStatus: {cert.Status}\r\nBio-KSt.: {cert.AuthorityCode}\r\nEU Operator-ID: {cert.OperatorId}\r\nOperator: {cert.OperatorName}\r\nAusgestellt am: {cert.IssuedOn:dd.MM.yyyy}\r\nAktualisiert am: {cert.LastStatusUpdateOn:dd.MM.yyyy}\r\nErlischt am: {cert.ExpiresOn:dd.MM.yyyy}";
        if (cert.IsValidForWineProduction)
        {
            vm.OrganicState = "Gültig";
            vm.OrganicDetails = $" ({cert.ExpiresOn:MMM. yyyy})";
            vm.OrganicColor = Brushes.DarkGreen;
        }
        else if (cert.IsValid)
        {
            vm.OrganicState = "Gültig";
            vm.OrganicDetails = $" ({cert.ExpiresOn:MMM. yyyy})";
            vm.OrganicColor = Brushes.OrangeRed;
        }
        else
        {
            vm.OrganicColor = Brushes.DarkRed;
            // A status not listed here leaves OrganicState as it was and OrganicDetails null from
            // the start of the method.
            switch (cert.Status)
            {
                case OrganicService.TracesStatus.ISSUED:
                    vm.OrganicState = "Ausgestellt";
                    vm.OrganicDetails = $" ({cert.LastStatusUpdateOn:MMM. yyyy})";
                    break;
                case OrganicService.TracesStatus.SUSPENDED:
                    vm.OrganicState = "Gesperrt";
                    vm.OrganicDetails = $" ({cert.LastStatusUpdateOn:MMM. yyyy})";
                    break;
                case OrganicService.TracesStatus.EXPIRED:
                    vm.OrganicState = "Ausgelaufen";
                    vm.OrganicDetails = $" ({cert.LastStatusUpdateOn:MMM. yyyy})";
                    break;
                case OrganicService.TracesStatus.WITHDRAWN:
                    vm.OrganicState = "Widerrufen";
                    vm.OrganicDetails = $" ({cert.LastStatusUpdateOn:MMM. yyyy})";
                    break;
            }
        }
    }

    /// <summary>
    /// Uses the view model's text filter terms and its "only active" switch.
    /// </summary>
    public static Task<(List<string> FilterNames, IQueryable<Member> Query, List<string> FilterValues)> GetFilters(this MemberAdminViewModel vm, AppDbContext ctx) =>
        GetFilters(ctx, vm.TextFilter, vm.ShowOnlyActiveMembers);

    /// <summary>
    /// Builds a member query from search terms. It returns readable names of the applied filters,
    /// the composed query, and the terms list after recognised terms have been removed. The
    /// remaining terms are free text for ranking. The lookups below are loaded only when there are
    /// terms to check.
    /// </summary>
    public static async Task<(List<string> FilterNames, IQueryable<Member> Query, List<string> FilterValues)> GetFilters(AppDbContext ctx, List<string> filters, bool onlyActive = false)
    {
        var filterNames = new List<string>();
        IQueryable<Member> query = ctx.Members;
        if (onlyActive)
        {
            query = query.Where(m => m.IsActive);
            filterNames.Add("aktive Mitglieder");
        }

        var filterMgNr = new List<int>();
        var filterZwst = new List<string>();
        var filterKgNr = new List<int>();
        var filterLfbisNr = new List<string>();
        var filterUstIdNr = new List<string>();
        var filterAreaCmt = new List<string>();
        var filterNotAreaCmt = new List<string>();

        if (filters.Count > 0)
        {
            var branches = await ctx.FetchBranches(null, true).ToListAsync();
            // Keyed by member number as a string. A numeric term becomes a member filter only when
            // a member with that number exists; other numbers stay as free text.
            var lookup = await ctx.FetchMembers(null, true).ToDictionaryAsync(m => m.MgNr.ToString(), m => m);
            var kgLookup = await ctx.WbKgs.ToDictionaryAsync(k => k.AtKg.Name.ToLower(), k => k.AtKg);
            var areaCmtTypes = await ctx.AreaCommitmentTypes.ToDictionaryAsync(t => t.SortId + t.AttrId, t => t);
            // Each recognised term is removed with RemoveAt(i--), so the index steps back and the
            // next term, which has moved into slot i, is not skipped. Branches are tried in order
            // and the first match wins.
            for (int i = 0; i < filters.Count; ++i)
            {
                var input = filters[i];
                if (input.Equals("aktiv", StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.IsActive);
                    filters.RemoveAt(i--);
                    filterNames.Add("aktive Mitglieder");
                }
                else if (input.Equals("!aktiv", StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => !m.IsActive);
                    filters.RemoveAt(i--);
                    filterNames.Add("inaktive Mitglieder");
                }
                else if (input.Length is >= 5 and <= 10 && "funktionär".StartsWith(input, StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.IsOfficer);
                    filters.RemoveAt(i--);
                    filterNames.Add("Funktionäre");
                }
                else if (input.Length is >= 6 and <= 11 && input[0] == '!' && "funktionär".StartsWith(input[1..], StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => !m.IsOfficer);
                    filters.RemoveAt(i--);
                    filterNames.Add("Nicht-Funktionäre");
                }
                else if (input.Equals("bio", StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.IsOrganic);
                    filters.RemoveAt(i--);
                    filterNames.Add("Bio-Betriebe");
                }
                else if (input.Equals("!bio", StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => !m.IsOrganic);
                    filters.RemoveAt(i--);
                    filterNames.Add("Nicht-Bio-Betriebe");
                }
                else if (input.Length is >= 4 and <= 14 && "vollablieferer".StartsWith(input, StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.IsFullDelivery);
                    filters.RemoveAt(i--);
                    filterNames.Add("Vollablieferer");
                }
                else if (input.Length is >= 4 and <= 13 && "volllieferant".StartsWith(input, StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.IsFullDelivery);
                    filters.RemoveAt(i--);
                    filterNames.Add("Vollablieferer");
                }
                else if (input.Length is >= 5 and <= 15 && input[0] == '!' && "vollablieferer".StartsWith(input[1..], StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => !m.IsFullDelivery);
                    filters.RemoveAt(i--);
                    filterNames.Add("Nicht-Vollablieferer");
                }
                else if (input.Length is >= 5 and <= 14 && input[0] == '!' && "volllieferant".StartsWith(input[1..], StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => !m.IsFullDelivery);
                    filters.RemoveAt(i--);
                    filterNames.Add("Nicht-Vollablieferer");
                }
                else if (input.Length is >= 5 and <= 11 && "buchführend".StartsWith(input, StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.IsAccounting);
                    filters.RemoveAt(i--);
                    filterNames.Add("buchführend");
                }
                else if (input.Length is >= 6 and <= 12 && input[0] == '!' && "buchführend".StartsWith(input[1..], StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => !m.IsAccounting);
                    filters.RemoveAt(i--);
                    filterNames.Add("pauschaliert");
                }
                else if (input.Length is >= 8 and <= 12 && "pauschaliert".StartsWith(input, StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => !m.IsAccounting);
                    filters.RemoveAt(i--);
                    filterNames.Add("pauschaliert");
                }
                else if (input.Length is >= 9 and <= 13 && input[0] == '!' && "pauschaliert".StartsWith(input[1..], StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.IsAccounting);
                    filters.RemoveAt(i--);
                    filterNames.Add("buchführend");
                }
                else if (input.Equals("email", StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.EmailAddresses.Count > 0);
                    filters.RemoveAt(i--);
                    filterNames.Add("mind. eine E-Mail-Adresse");
                }
                else if (input.Equals("!email", StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.EmailAddresses.Count == 0);
                    filters.RemoveAt(i--);
                    filterNames.Add("keine E-Mail-Adresse");
                }
                else if (input.Equals("telnr", StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.TelephoneNumbers.Count > 0);
                    filters.RemoveAt(i--);
                    filterNames.Add("mind. eine Tel.-Nr.");
                }
                else if (input.Equals("!telnr", StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.TelephoneNumbers.Count == 0);
                    filters.RemoveAt(i--);
                    filterNames.Add("keine Tel.-Nr.");
                }
                else if (input.Equals("kontakt:email", StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.ContactViaEmail);
                    filters.RemoveAt(i--);
                    filterNames.Add("Kontaktart E-Mail");
                }
                else if (input.Equals("!kontakt:email", StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => !m.ContactViaEmail);
                    filters.RemoveAt(i--);
                    filterNames.Add("nicht Kontaktart E-Mail");
                }
                else if (input.Equals("kontakt:post", StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => m.ContactViaPost);
                    filters.RemoveAt(i--);
                    filterNames.Add("Kontaktart Post");
                }
                else if (input.Equals("!kontakt:post", StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(m => !m.ContactViaPost);
                    filters.RemoveAt(i--);
                    filterNames.Add("nicht Kontaktart Post");
                }
                else if ("upload".StartsWith(input, StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(p => (p.XTime == null || p.MTime > p.XTime) && (p.ITime == null || p.MTime > p.ITime));
                    filters.RemoveAt(i--);
                    filterNames.Add("geändert seit letztem Export");
                }
                else if ("!upload".StartsWith(input, StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(p => !((p.XTime == null || p.MTime > p.XTime) && (p.ITime == null || p.MTime > p.ITime)));
                    filters.RemoveAt(i--);
                    filterNames.Add("unverändert seit letztem Export");
                }
                else if (">import".StartsWith(input, StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(p => p.MTime > p.ITime);
                    filters.RemoveAt(i--);
                    filterNames.Add("geändert seit letztem Import");
                }
                else if ("<import".StartsWith(input, StringComparison.CurrentCultureIgnoreCase))
                {
                    query = query.Where(p => p.MTime <= p.ITime);
                    filters.RemoveAt(i--);
                    filterNames.Add("unverändert seit letztem Import");
                }
                else if (input.All(char.IsAsciiDigit) && lookup.ContainsKey(input))
                {
                    filterMgNr.Add(int.Parse(input));
                    filters.RemoveAt(i--);
                    filterNames.Add($"MgNr. {input}");
                }
                else if (kgLookup.TryGetValue(input, out var kg))
                {
                    filterKgNr.Add(kg.KgNr);
                    filters.RemoveAt(i--);
                    filterNames.Add($"Stammgemeinde {kg.Name}");
                }
                else if (input.StartsWith("zwst:"))
                {
                    try
                    {
                        var b = branches.Where(b => b.Name.StartsWith(input[5..], StringComparison.CurrentCultureIgnoreCase)).Single();
                        filterZwst.Add(b.ZwstId);
                        filters.RemoveAt(i--);
                        filterNames.Add($"Zweigstelle {b.Name}");
                    }
                    catch (InvalidOperationException) { }
                }
                else if (input.StartsWith('+') && input.Substring(1).All(char.IsAsciiDigit))
                {
                    query = query.Where(m => m.TelephoneNumbers.Any(t => t.Number.Replace(" ", "").StartsWith(input)));
                    filters.RemoveAt(i--);
                    filterNames.Add($"Tel.-Nr. {input}");
                }
                else if (input.Length is >= 5 and <= 14 && "flächenbindung".StartsWith(input, StringComparison.CurrentCultureIgnoreCase))
                {
                    filterAreaCmt.AddRange(areaCmtTypes.Keys);
                    filters.RemoveAt(i--);
                    filterNames.Add("Flächenbindung");
                }
                else if (input.Length is >= 6 and <= 15 && "!flächenbindung".StartsWith(input, StringComparison.CurrentCultureIgnoreCase))
                {
                    filterNotAreaCmt.AddRange(areaCmtTypes.Keys);
                    filters.RemoveAt(i--);
                    filterNames.Add("keine Flächenbindung");
                }
                else if (areaCmtTypes.ContainsKey(input.ToUpper()))
                {
                    filterAreaCmt.Add(input.ToUpper());
                    filters.RemoveAt(i--);
                    filterNames.Add($"Flächenbindung {input.ToUpper()}");
                }
                else if (input.Length >= 3 && input[0] == '!' && areaCmtTypes.ContainsKey(input[1..].ToUpper()))
                {
                    filterNotAreaCmt.Add(input[1..].ToUpper());
                    filters.RemoveAt(i--);
                    filterNames.Add($"ohne Flächenbindung {input[1..].ToUpper()}");
                }
                else if (Validator.CheckLfbisNr(input))
                {
                    filterLfbisNr.Add(input);
                    filters.RemoveAt(i--);
                    filterNames.Add($"Betriebsnummer {input}");
                }
                else if (Validator.CheckUstIdNr(input.ToUpper()))
                {
                    filterUstIdNr.Add(input.ToUpper());
                    filters.RemoveAt(i--);
                    filterNames.Add($"UID {input.ToUpper()}");
                }
                else if (input.Length > 2 && input.StartsWith('"') && input.EndsWith('"')) filters[i] = input[1..^1];
                else if (input.Length < 2) filters.RemoveAt(i--);
            }

            // Values of one kind are joined with Contains, so they match any of them. Each kind is
            // a separate Where, so all kinds must hold at once. For example, two member numbers
            // and one branch give members with either number in that branch.
            if (filterMgNr.Count > 0) query = query.Where(m => filterMgNr.Contains(m.MgNr));
            if (filterKgNr.Count > 0) query = query.Where(m => m.DefaultKgNr != null && filterKgNr.Contains(m.DefaultKgNr.Value));
            if (filterZwst.Count > 0) query = query.Where(m => m.ZwstId != null && filterZwst.Contains(m.ZwstId));
            // A member passes if any of its commitments has one of the chosen types and is active
            // in the current season.
            if (filterAreaCmt.Count > 0) query = query.Where(m => m.AreaCommitments.AsQueryable().Where(c => filterAreaCmt.Contains(c.VtrgId)).Any(
                Utils.ActiveAreaCommitments(Utils.CurrentLastSeason)));
            // A member passes if none of its commitments active in the current season has an
            // excluded type. Members with no active commitment pass too.
            if (filterNotAreaCmt.Count > 0) query = query.Where(m => m.AreaCommitments.AsQueryable().Where(Utils.ActiveAreaCommitments(Utils.CurrentLastSeason)).All(
                c => !filterNotAreaCmt.Contains(c.VtrgId)));
            if (filterLfbisNr.Count > 0) query = query.Where(m => m.LfbisNr != null && filterLfbisNr.Contains(m.LfbisNr));
            if (filterUstIdNr.Count > 0) query = query.Where(m => m.UstIdNr != null && filterUstIdNr.Contains(m.UstIdNr));
        }
        return (filterNames, query, filters);
    }
    #endregion

    /// <summary>
    /// The members the search terms choose: recognised terms filter, the free text ranks; only
    /// members scoring above three quarters of the best score are kept.
    /// </summary>
    public static List<Member> Search(string? searchQuery, List<string> textFilter)
    {
        using var ctx = new AppDbContext();
        // A copy of the terms is passed, because GetFilters removes recognised terms from the list
        // it gets; textFilter itself stays unchanged. The async filter build is waited on
        // synchronously.
        var (_, query, filter) = GetFilters(ctx, [.. textFilter]).GetAwaiter().GetResult();
        var members = query.OrderBy(m => m.MgNr).ToList();
        // Ranking runs only when free-text terms remain and members were found. Otherwise the
        // filtered members are returned in member-number order.
        if (filter.Count > 0 && members.Count > 0)
        {
            var scores = members.ToDictionary(m => m, m => Utils.GetSearchScore([$"{m.MgNr}", m.Name, m.GivenName, m.Prefix, m.Suffix,
                m.ForTheAttentionOf, m.Address, m.PostalDest.AtPlz?.Ort.Name, m.LfbisNr, m.UstIdNr, m.Comment], filter));
            // Integer arithmetic. A best score of 10 gives 10 * 3 / 4 = 7, so scores 8 to 10 are
            // kept, highest first. A best score of 0 gives threshold 0, and no member passes the
            // strict comparison.
            int threshold = scores.Max(a => a.Value) * 3 / 4;
            members = scores.Where(a => a.Value > threshold).OrderByDescending(a => a.Value).Select(a => a.Key).ToList();
        }
        return members;
    }

    /// <summary>
    /// Counts of the members the search terms choose: all, active, inactive, and their business
    /// shares (normal, red, white, dormant).
    /// </summary>
    public static (int Members, int Active, int Inactive, int Shares, int SharesRed, int SharesWhite, int SharesDormant) Count(string? searchQuery, List<string> textFilter)
    {
        // Runs the full search, ranking included, and totals the results in memory.
        var members = Search(searchQuery, textFilter);
        return (members.Count, members.Count(m => m.IsActive), members.Count(m => !m.IsActive),
            members.Sum(m => m.Shares), members.Sum(m => m.SharesRed), members.Sum(m => m.SharesWhite), members.Sum(m => m.SharesDormant));
    }

    /// <summary>
    /// Builds the member data sheet and exports it in the given mode. The tuple gives the member,
    /// the document name and a body text used when the mode sends it by email.
    /// </summary>
    public static async Task GenerateMemberDataSheet(Member m, ExportMode mode)
    {
        await Utils.RunForeground(async () =>
        {
            using var doc = new MemberDataSheet(m);
            await doc.ExportDocument(mode, null, (m, MemberDataSheet.Name, "Im Anhang finden Sie das aktuelle Stammdatenblatt"));
        });
    }

    public static async Task GenerateDeliveryConfirmation(Member m, int year, ExportMode mode)
    {
        await Utils.RunForeground(async () =>
        {
            // Creates the season's billing and runs FinishSeason and CalculateBuckets first, so
            // the confirmation is built after both steps have completed.
            var b = await Billing.Create(year);
            await b.FinishSeason();
            await b.CalculateBuckets();
            App.HintContextChange();
            using var doc = new DeliveryConfirmation(year, m);
            await doc.ExportDocument(mode, null, (m, $"{DeliveryConfirmation.Name} {year}", $"Im Anhang finden Sie die Anlieferungsbestätigung {year}"));
        });
    }

    /// <summary>
    /// The credit note is loaded for the season, payment variant number and member. Its subject and
    /// text name the payment variant.
    /// </summary>
    public static async Task GenerateCreditNote(Member m, int year, int avnr, ExportMode mode)
    {
        await Utils.RunForeground(async () =>
        {
            using var doc = await CreditNote.Initialize(year, avnr, m.MgNr);
            await doc.ExportDocument(mode, null, (m, CreditNote.Name + " " + doc.Payment.Variant.Name, "Im Anhang finden Sie die Traubengutschrift " + doc.Payment.Variant.Name));
        });
    }

    /// <summary>
    /// Exports a member list. First the subject picks the base query, then the sort order is
    /// applied, then the mode picks the output: ODS table, vCard file, .elwig.zip data export,
    /// upload, or a printed or exported document. If a save dialog returns no file name, nothing is
    /// written.
    /// </summary>
    public static async Task GenerateMemberList(this MemberAdminViewModel vm, ExportSubject subject, ExportMode mode)
    {
        IQueryable<Member> query;
        List<string> filterNames;

        using var ctx = new AppDbContext();

        filterNames = [];
        if (subject == ExportSubject.All)
        {
            query = ctx.Members;
        }
        else if (subject == ExportSubject.AllActive)
        {
            query = ctx.Members.Where(m => m.IsActive);
            filterNames.Add("aktive Mitglieder");
        }
        else if (subject == ExportSubject.FromFilters)
        {
            var (fn, q, _) = await vm.GetFilters(ctx);
            query = q;
            filterNames.AddRange(fn);
        }
        else if (subject == ExportSubject.Selected)
        {
            var mgnr = vm.SelectedMember?.MgNr;
            // With nothing selected, the export ends quietly.
            if (mgnr is null) return;
            query = ctx.Members.Where(m => m.MgNr == mgnr);
            filterNames.Add($"{mgnr}");
        }
        else
        {
            // Any ExportSubject value not handled above is rejected.
            throw new ArgumentException("Invalid value for ExportSubject");
        }

        // Every sort order groups by branch name first. If no order flag is set, the query keeps
        // whatever order it had.
        if (vm.MemberListOrderByMgNr) query = query
            .OrderBy(m => m.Branch.Name)
            .ThenBy(m => m.MgNr);
        else if (vm.MemberListOrderByName) query = query
            .OrderBy(m => m.Branch.Name)
            .ThenBy(m => m.Name)
            .ThenBy(m => m.GivenName)
            .ThenBy(m => m.MgNr);
        else if (vm.MemberListOrderByOrt) query = query
            .OrderBy(m => m.Branch.Name)
            .ThenBy(m => m.DefaultWbKg!.AtKg.Name)
            .ThenBy(m => m.Name)
            .ThenBy(m => m.GivenName)
            .ThenBy(m => m.MgNr);

        if (mode == ExportMode.SaveList)
        {
            var filename = InteractionService.SaveFile(MemberList.Name, MemberList.Name, "ods");
            if (filename is not null)
            {
                await Utils.RunForeground(async () =>
                {
                    // Commitment type columns come from the filter names that start with
                    // "Flächenbindung". The last word of each name is taken, for example
                    // "Flächenbindung XY" gives "XY".
                    var data = await MemberListData.FromQuery(query, filterNames,
                        filterNames.Where(f => f.StartsWith("Flächenbindung")).Select(
                        f => f.Split(' ')[^1]));
                    using var ods = new OdsFile(filename);
                    await ods.AddTable(data);
                });
                return;
            }
        }
        else if (mode == ExportMode.Vcf)
        {
            var filename = InteractionService.SaveFile("Kontakte", "Mitglieder", "vcf");
            if (filename is not null)
            {
                await Utils.RunForeground(async () =>
                {
                    // Phone numbers and email addresses are loaded with the members because the
                    // vCard export writes them.
                    var members = await query
                        .OrderBy(m => m.MgNr)
                        .Include(m => m.TelephoneNumbers)
                        .Include(m => m.EmailAddresses)
                        .ToListAsync();
                    using var exporter = new VCard(filename);
                    await exporter.ExportAsync(members);
                });
                return;
            }
        }
        else if (mode == ExportMode.Export)
        {
            var t = MemberList.Name;
            // A multi-member export gets a name stamped with date, time and the local branch id; a
            // single member's export is named after its number.
            var n = subject != ExportSubject.Selected ? $"Mitglieder_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{App.ZwstId}"
                : $"Mitglied_{vm.SelectedMember?.MgNr}";
            var filename = InteractionService.SaveFile(t, n, "elwig.zip");
            if (filename is not null)
            {
                // The extension is added when the dialog did not keep it, so the file always ends
                // in .elwig.zip.
                if (!filename.EndsWith(".elwig.zip")) filename += ".elwig.zip";
                await Utils.RunForeground(async () =>
                {
                    var members = await query
                        .OrderBy(m => m.MgNr)
                        .Include(m => m.TelephoneNumbers)
                        .Include(m => m.EmailAddresses)
                        .ToListAsync();
                    // History entries are collected from both directions, with the member as
                    // source and as target. The union is deduplicated by HistNr, because an entry
                    // between two exported members appears in both lists. IgnoreAutoIncludes keeps
                    // navigations configured for automatic loading out of these queries.
                    var memberHistory1 = await query.IgnoreAutoIncludes().SelectMany(m => m.HistoryFrom).ToListAsync();
                    var memberHistory2 = await query.IgnoreAutoIncludes().SelectMany(m => m.HistoryTo).ToListAsync();
                    var history = memberHistory1
                        .Union(memberHistory2)
                        .DistinctBy(h => h.HistNr)
                        .OrderBy(h => h.DateNotice)
                        .ThenBy(h => h.HistNr)
                        .ToList();
                    // Each contract behind the members' commitments is taken once, with its
                    // revisions.
                    var cmts = await query
                        .SelectMany(m => m.AreaCommitments)
                        .Select(c => c.Contract)
                        .Distinct()
                        .Include(c => c.Revisions)
                        .ToListAsync();
                    // Cadastral communities come from members' defaults and from contracts, so the
                    // export file carries every community its members and contracts refer to.
                    var kgs = members
                        .Where(m => m.DefaultWbKg != null)
                        .Select(m => m.DefaultWbKg!)
                        .Union(cmts.Select(c => c.Kg))
                        .Distinct()
                        .OrderBy(k => k.KgNr)
                        .ToList();
                    await ElwigData.Export(filename, members, history, cmts, kgs, filterNames);
                });
                return;
            }
        }
        else if (mode == ExportMode.Upload && App.Config.SyncUrl is not null)
        {
            await Utils.RunForeground(async () =>
            {
                await SyncService.Upload(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, query, filterNames, App.Config.SyncEncryptionKey);
            });
            return;
        }
        else
        {
            await Utils.RunForeground(async () =>
            {
                var data = await MemberListData.FromQuery(query, filterNames,
                    filterNames.Where(f => f.StartsWith("Flächenbindung")).Select(
                    f => f.Split(' ')[^1]));
                // The document title joins the filter names with " / ".
                using var doc = new MemberList(string.Join(" / ", filterNames), data);
                await doc.ExportDocument(mode);
            });
        }
    }

    /// <summary>
    /// Saves the form as a member and returns its member number. oldMgNr is null for a new member.
    /// When editing, the row is first written under its old number, and a changed number is applied
    /// last with a direct SQL UPDATE. MgNr, Ort and Name must be set before calling.
    /// </summary>
    public static async Task<int> UpdateMember(this MemberAdminViewModel vm, int? oldMgNr)
    {
        int newMgNr = vm.MgNr!.Value;
        // Blank text inputs become null. Dates typed as dd.MM.yyyy are stored as yyyy-MM-dd.
        // Juridical persons lose prefix, given name and suffix, and natural persons lose the "for
        // the attention of" line.
        var m = new Member()
        {
            MgNr = oldMgNr ?? newMgNr,
            PredecessorMgNr = vm.PredecessorMgNr,
            IsJuridicalPerson = vm.IsJuridicalPerson,
            Prefix = vm.IsJuridicalPerson || string.IsNullOrWhiteSpace(vm.Prefix) ? null : vm.Prefix,
            GivenName = vm.IsJuridicalPerson || string.IsNullOrWhiteSpace(vm.GivenName) ? null : vm.GivenName,
            Name = vm.Name,
            Suffix = vm.IsJuridicalPerson || string.IsNullOrWhiteSpace(vm.Suffix) ? null : vm.Suffix,
            ForTheAttentionOf = !vm.IsJuridicalPerson || string.IsNullOrWhiteSpace(vm.ForTheAttentionOf) ? null : vm.ForTheAttentionOf,
            Birthday = string.IsNullOrWhiteSpace(vm.Birthday) ? null : string.Join("-", vm.Birthday.Split(".").Reverse()),
            IsDeceased = vm.IsDeceased,
            CountryNum = 40,
            PostalDestId = vm.Ort!.Id,
            Address = vm.Address,
            Iban = string.IsNullOrWhiteSpace(vm.Iban) ? null : vm.Iban?.Replace(" ", ""),
            Bic = string.IsNullOrWhiteSpace(vm.Bic) ? null : vm.Bic,
            UstIdNr = string.IsNullOrWhiteSpace(vm.UstIdNr) ? null : vm.UstIdNr,
            LfbisNr = string.IsNullOrWhiteSpace(vm.LfbisNr) ? null : vm.LfbisNr,
            OrganicOperatorId = string.IsNullOrWhiteSpace(vm.OrganicOperatorId) ? null : vm.OrganicOperatorId,
            OrganicAuthorityCode = string.IsNullOrWhiteSpace(vm.OrganicAuthorityCode) ? null : vm.OrganicAuthorityCode,
            IsAccounting = vm.IsAccounting,
            IsOrganic = vm.IsOrganic,
            EntryDateString = string.IsNullOrWhiteSpace(vm.EntryDate) ? null : string.Join("-", vm.EntryDate.Split(".").Reverse()),
            ExitDateString = string.IsNullOrWhiteSpace(vm.ExitDate) ? null : string.Join("-", vm.ExitDate.Split(".").Reverse()),
            Shares = App.Client.HasRedWhite ? 0 : vm.BusinessShares1 ?? 0,
            SharesRed = App.Client.HasRedWhite ? vm.BusinessShares1 ?? 0 : 0,
            SharesWhite = App.Client.HasRedWhite ? vm.BusinessShares2 ?? 0 : 0,
            SharesDormant = App.Client.HasRedWhite ? vm.BusinessShares3 ?? 0 : vm.BusinessShares2 ?? 0,
            AccountingNr = string.IsNullOrWhiteSpace(vm.AccountingNr) ? null : vm.AccountingNr,
            IsActive = vm.IsActive,
            IsFullDelivery = vm.IsFullDelivery,
            IsOfficer = vm.IsOfficer,
            ZwstId = vm.Branch?.ZwstId,
            DefaultKgNr = vm.DefaultKg?.KgNr,
            Comment = string.IsNullOrWhiteSpace(vm.Comment) ? null : vm.Comment,
            ContactViaPost = vm.ContactViaPost,
            ContactViaEmail = vm.ContactViaEmail,
        };

        // The database work runs on a thread-pool thread with its own context.
        return await Task.Run(async () =>
        {
            using var ctx = new AppDbContext();

            // Add inserts a new member; Update marks all columns of the member under the old
            // number as modified.
            if (oldMgNr is null) ctx.Add(m);
            else ctx.Update(m);
            // Billing address, phone numbers and email addresses are deleted and written again
            // rather than compared. For a new member, oldMgNr is null, so these deletes match no
            // rows.
            ctx.RemoveRange(ctx.BillingAddresses.Where(a => a.MgNr == oldMgNr));
            // A billing address is saved only when both the billing place and the billing name are
            // set; the street may be empty.
            if (vm.BillingOrt is not null && vm.BillingName is not null)
            {
                var ort = vm.BillingOrt;
                ctx.Add(new BillingAddr()
                {
                    MgNr = m.MgNr,
                    FullName = vm.BillingName,
                    Address = vm.BillingAddress ?? "",
                    CountryNum = ort.CountryNum,
                    PostalDestId = ort.Id,
                });
            }
            ctx.RemoveRange(ctx.MemberTelephoneNrs.Where(t => t.MgNr == oldMgNr));
            // Blank slots are skipped before numbering, so Nr runs without gaps. Inputs "a", "",
            // "c" are saved as Nr 1 and 2. Type -1 means automatic: a number beginning "+43 "
            // followed by 6 becomes "mobile", any other becomes "landline".
            ctx.AddRange(vm.PhoneNrs.Where(input => input.Number is not null and not "").Select((input, i) => new MemberTelNr()
            {
                MgNr = m.MgNr,
                Nr = i + 1,
                Type = input.Type == -1 ? input.Number!.StartsWith("+43 ") && input.Number[4] == '6' ? "mobile" : "landline" : vm.PhoneNrTypes[input.Type].Key,
                Number = input.Number!,
                Comment = input.Comment,
            }));
            ctx.RemoveRange(ctx.MemberEmailAddrs.Where(e => e.MgNr == oldMgNr));
            ctx.AddRange(vm.EmailAddresses.Where(input => input is not null and not "").Select((input, i) => new MemberEmailAddr()
            {
                MgNr = m.MgNr,
                Nr = i + 1,
                Address = input!,
                Comment = null,
            }));
            // One SaveChanges writes the member and the rewritten child rows together.
            await ctx.SaveChangesAsync();

            // Transfers the predecessor's commitments that run in or after the chosen year. Each
            // gets a copy under this member from that year onward, with the same end year and the
            // next revision number of its plot. The original is closed at the year before. For
            // year Y, the original ends at Y-1 and the copy starts at Y.
            if (vm.TransferPredecessorAreaCmts is int year && m.PredecessorMgNr is int predecessor)
            {
                var h = await ctx.AreaCommitments
                    .Where(c => c.MgNr == predecessor && (c.YearTo == null || c.YearTo >= year))
                    .ToListAsync();
                var h2 = new List<AreaCmt>();
                foreach (var c in h) h2.Add(new AreaCmt()
                {
                    FbNr = c.FbNr,
                    RevNr = await ctx.NextRevNr(c.FbNr),
                    MgNr = m.MgNr,
                    VtrgId = c.VtrgId,
                    CultId = c.CultId,
                    Area = c.Area,
                    GstNr = c.GstNr,
                    YearFrom = year,
                    YearTo = c.YearTo,
                });
                ctx.AddRange(h2);
                foreach (var c in h)
                    c.YearTo = year - 1;
                ctx.UpdateRange(h);
                await ctx.SaveChangesAsync();
            }
            // Both commitment requests are one-shot. They are cleared after each save whether or
            // not they ran.
            vm.TransferPredecessorAreaCmts = null;

            // Ends every commitment of this member that runs past the given year, open-ended ones
            // included, at that year.
            if (vm.CancelAreaCmts is int yearTo)
            {
                var cmts = await ctx.AreaCommitments
                    .Where(c => c.MgNr == m.MgNr && (c.YearTo == null || c.YearTo > yearTo))
                    .ToListAsync();
                foreach (var c in cmts)
                    c.YearTo = yearTo;
                ctx.UpdateRange(cmts);
                await ctx.SaveChangesAsync();
            }
            vm.CancelAreaCmts = null;

            // The number change comes last, after all rows were saved under the old number.
            if (newMgNr != m.MgNr)
            {
                await ctx.Database.ExecuteSqlAsync($"UPDATE member SET mgnr = {newMgNr} WHERE mgnr = {oldMgNr}");
            }

            return newMgNr;
        });
    }

    /// <summary>
    /// Deletes a member inside one transaction. Credits, deliveries and area commitments are
    /// deleted first only when asked. SingleAsync throws if the member does not exist, before
    /// anything is deleted. If any step throws, the transaction is disposed uncommitted, and the
    /// database rolls back every delete.
    /// </summary>
    public static async Task DeleteMember(int mgnr, bool deletePaymentData, bool deleteDeliveries, bool deleteAreaCmts)
    {
        await Task.Run(async () =>
        {
            using var ctx = new AppDbContext();
            using var tx = await ctx.Database.BeginTransactionAsync();
            var m = await ctx.FetchMembers(mgnr).SingleAsync();
            if (deletePaymentData)
            {
                // ExecuteDeleteAsync sends the delete straight to the database inside the
                // transaction, without loading rows into the context.
                await ctx.Credits.Where(c => c.MgNr == mgnr).ExecuteDeleteAsync();
            }
            if (deleteDeliveries)
            {
                await ctx.Deliveries.Where(c => c.MgNr == mgnr).ExecuteDeleteAsync();
            }
            if (deleteAreaCmts)
            {
                await ctx.AreaCommitments.Where(c => c.MgNr == mgnr).ExecuteDeleteAsync();
            }
            ctx.Remove(m);
            await ctx.SaveChangesAsync();

            await tx.CommitAsync();
        });
    }

    /// <summary>
    /// The set of members GenerateMemberList exports: all, only active members, the current search
    /// filters, or the selected member.
    /// </summary>
    public enum ExportSubject
    {
        All,
        AllActive,
        FromFilters,
        Selected,
    }
}
