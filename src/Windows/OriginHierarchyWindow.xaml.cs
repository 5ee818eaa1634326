/*
 * Lets the user assign cadastral communities (KG) to Großlagen and remove them again.
 * OnRenewContext loads wine origins, which it links into a parent/child tree in memory, and
 * Großlagen with their active KGs, Riede and communities. The Update methods then fill each
 * dependent list from the current selection. Selecting an active KG moves the origin, community
 * and available-KG lists to match it, and selecting an available KG moves the Großlage and
 * active-KG lists back; isUpdating stops these two handlers from triggering each other. The
 * buttons write WbKg rows through their own AppDbContext and then call App.HintContextChange.
 */
using System.Windows.Controls;
using System.Windows;
using Elwig.Helpers;
using Microsoft.EntityFrameworkCore;
using Elwig.Models.Entities;
using Elwig.Services;

namespace Elwig.Windows;

/// <summary>
/// Interaction logic for OriginHierarchyWindow.xaml
/// </summary>
public partial class OriginHierarchyWindow : ContextWindow
{
    /// <summary>
    /// Set while a selection handler is selecting items in other lists, so the handlers those
    /// selections raise skip their own cross-selection instead of bouncing back.
    /// </summary>
    private bool isUpdating = false;
    /// <summary>
    /// KG number asked for by FocusKgNr before the lists were loaded; OnRenewContext applies it
    /// once and clears it.
    /// </summary>
    private int? _focusKgNr;

    public OriginHierarchyWindow()
    {
        InitializeComponent();
        // UpdateButtons enables these once a KG is selected.
        ActivateKgButton.IsEnabled = false;
        DeactivateKgButton.IsEnabled = false;
    }

    protected override async Task OnRenewContext(AppDbContext ctx)
    {
        var origins = await ctx.WineOrigins
            .Include(o => o.Gems)
            .ThenInclude(g => g.AtGem.Kgs).ThenInclude(k => k.WbKg!.Gl)
            .ToListAsync();
        // Links each origin into the Children of the loaded origin whose HkId equals its
        // ParentHkId; an origin with no such match is linked nowhere.
        origins.ForEach(o => origins.FirstOrDefault(p => p.HkId == o.ParentHkId)?.Children.Add(o));
        // Orders by SortKey descending, with HkId breaking ties.
        origins = [.. origins.OrderByDescending(o => o.SortKey).ThenBy(o => o.HkId)];
        ControlUtils.RenewItemsSource(WineOrigins, origins, WineOrigins_SelectionChanged, ControlUtils.RenewSourceDefault.None);

        if (WineOrigins.SelectedItem == null)
        {
            // Groups active KGs by their community's origin and takes the origin with the most of
            // them; for example, 12 active KGs under one HkId beat 5 under another.
            var hkId = await ctx.WbKgs.GroupBy(k => k.AtKg.Gem.WbGem.HkId).Where(g => g.Count() > 0)
                .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefaultAsync();
            ControlUtils.SelectItemWithPk(WineOrigins, hkId);
        }

        var glS = await ctx.WbGls.OrderBy(g => g.GlNr).Include(g => g.Kgs).ThenInclude(k => k.Rds)
            .Include(g => g.Kgs).ThenInclude(k => k.AtKg.Gem.WbGem)
            .ToListAsync();
        // This is the only list here renewed with the First default rather than None.
        ControlUtils.RenewItemsSource(WbGls, glS, WbGls_SelectionChanged, ControlUtils.RenewSourceDefault.First);

        // Dependent lists are refreshed in chain order: origin to communities to available KGs,
        // then Großlage to active KGs to Riede.
        UpdateWbGems();
        UpdateWbKgs();
        UpdateWbGlKgs();
        UpdateWbRds();
        // The pending focus is applied last, because FocusKgNr only works once WbGls has an items
        // source.
        if (_focusKgNr is int kgnr)
        {
            _focusKgNr = null;
            FocusKgNr(kgnr);
        }
    }

    private void UpdateWbGems()
    {
        WbGemsHeader.Content = "Gemeinden" + (WineOrigins.SelectedItem is WineOrigin o ? $" ({o.Name})" : "");
        var gemS = (WineOrigins.SelectedItem as WineOrigin)?.Gems.Select(g => g.AtGem).OrderBy(g => g.Name).ToList();
        ControlUtils.RenewItemsSource(WbGems, gemS, WbGems_SelectionChanged, ControlUtils.RenewSourceDefault.None);
        UpdateWbKgs();
    }

    /// <summary>
    /// Fills available KGs from the selected community, or from all communities of the selected
    /// origin when no community is selected.
    /// </summary>
    private void UpdateWbKgs()
    {
        WbKgsHeader.Content = "Verfügbare KG";
        IEnumerable<AT_Kg>? kgS = null;
        if (WbGems.SelectedItem is AT_Gem gem)
        {
            WbKgsHeader.Content += $" ({gem.Name})";
            kgS = gem.Kgs;
        }
        else if (WineOrigins.SelectedItem is WineOrigin origin)
        {
            WbKgsHeader.Content += $" ({origin.Name})";
            kgS = origin.Gems.SelectMany(g => g.AtGem.Kgs);
        }
        // False sorts before true, so KGs that have a Großlage come first, ordered by GlNr, then
        // the rest; within each group, KGs are ordered by name.
        var kgL = kgS?.OrderBy(k => k.WbKg?.Gl == null).ThenBy(k => k.WbKg?.GlNr).ThenBy(k => k.Name).ToList();
        ControlUtils.RenewItemsSource(WbKgs, kgL, WbKgs_SelectionChanged, ControlUtils.RenewSourceDefault.None);
    }

    private void UpdateWbGlKgs()
    {
        WbGlKgsHeader.Content = "Aktive KG";
        if (WbGls.SelectedItem is WbGl gl)
        {
            WbGlKgsHeader.Content += $" ({gl.Name})";
            var kgL = gl.Kgs.Select(k => k.AtKg).OrderBy(k => k.Name).ToList();
            ControlUtils.RenewItemsSource(WbGlKgs, kgL, WbGlKgs_SelectionChanged, ControlUtils.RenewSourceDefault.None);
        }
        else
            WbGlKgs.ItemsSource = null;
        UpdateButtons();
    }

    /// <summary>
    /// Counts are queried only for an active KG (one with a WbKg), each as its own query on a fresh
    /// context; otherwise every field shows "-".
    /// </summary>
    private async Task UpdateStatusBar()
    {
        StatusKgName.Text = "Katastralgemeinde: ";
        StatusWbRds.Text = "Riede: ";
        StatusDefaultKgs.Text = "Stammgemeinde: ";
        StatusAreaCommitments.Text = "Flächenbindungen: ";
        StatusDeliveries.Text = "Lieferungen: ";
        if (WbGlKgs.SelectedItem is AT_Kg { WbKg: not null } k)
        {
            using var ctx = new AppDbContext();
            StatusKgName.Text += $"{k.Name} ({k.KgNr:00000})";
            var wbRds = await ctx.WbRde.Where(r => r.KgNr == k.KgNr).CountAsync();
            StatusWbRds.Text += $"{wbRds:N0}";
            var activeMembers = await ctx.Members.Where(m => m.IsActive && m.DefaultKgNr == k.KgNr).CountAsync();
            var allMembers = await ctx.Members.Where(m => m.DefaultKgNr == k.KgNr).CountAsync();
            // Shown as active members (all members) whose default KG is this one.
            StatusDefaultKgs.Text += $"{activeMembers:N0} ({allMembers:N0})";
            var current = Utils.CurrentNextSeason;
            // Active area commitments are those for Utils.CurrentNextSeason; the figure in
            // brackets counts every commitment whose contract is in this KG.
            var activeAreaCmts = await ctx.AreaCommitments.Where(c => c.Contract.KgNr == k.KgNr).ActiveAreaCommitments(current).CountAsync();
            var allAreaCmts = await ctx.AreaCommitments.Where(c => c.Contract.KgNr == k.KgNr).CountAsync();
            StatusAreaCommitments.Text += $"{activeAreaCmts:N0} ({allAreaCmts:N0})";
            var deliveryParts = await ctx.DeliveryParts.Where(p => p.KgNr == k.KgNr).CountAsync();
            // Counts deliveries with at least one part in this KG; the bracketed figure counts the
            // parts themselves, so one delivery with three such parts shows as 1 (3).
            var deliveries = await ctx.Deliveries.Where(d => d.Parts.Any(p => p.KgNr == k.KgNr)).CountAsync();
            StatusDeliveries.Text += $"{deliveries:N0} ({deliveryParts:N0})";
        }
        else
        {
            StatusKgName.Text += "-";
            StatusWbRds.Text += "-";
            StatusDefaultKgs.Text += "-";
            StatusAreaCommitments.Text += "-";
            StatusDeliveries.Text += "-";
        }
    }

    private void UpdateWbRds()
    {
        WbRdsHeader.Content = "Riede";
        if (WbGlKgs.SelectedItem is AT_Kg k)
        {
            WbRdsHeader.Content += $" ({k.Name})";
            var rdL = k.WbKg?.Rds.OrderBy(r => r.Name).ToList();
            ControlUtils.RenewItemsSource(WbRds, rdL, null, ControlUtils.RenewSourceDefault.None);
        }
        else
            WbRds.ItemsSource = null;
        UpdateButtons();
    }

    private void WineOrigins_SelectionChanged(object sender, SelectionChangedEventArgs evt)
    {
        UpdateWbGems();
    }

    private void WbGls_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateWbGlKgs();
    }

    private void WbGems_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateWbKgs();
    }

    /// <summary>
    /// Async void because it is an event handler, so a failing status-bar query is not returned to
    /// any caller.
    /// </summary>
    private async void WbGlKgs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateWbRds();
        if (!isUpdating && WbGlKgs.SelectedItem is AT_Kg k)
        {
            isUpdating = true;
            ControlUtils.SelectItemWithPk(WineOrigins, k.Gem.WbGem?.HkId);
            ControlUtils.SelectItemWithPk(WbGems, k.Gkz);
            ControlUtils.SelectItemWithPk(WbKgs, k.KgNr);
            isUpdating = false;
        }
        await UpdateStatusBar();
    }

    private void WbKgs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateButtons();
        // Syncs back only for an active KG, and only when no Großlage is selected or the KG
        // already belongs to the selected one, so picking a KG from another Großlage keeps the
        // current Großlage for reassignment.
        if (!isUpdating && WbKgs.SelectedItem is AT_Kg k && k.WbKg != null
            && ((WbGls.SelectedItem as WbGl)?.GlNr == k.WbKg?.GlNr || WbGls.SelectedItem == null))
        {
            isUpdating = true;
            ControlUtils.SelectItemWithPk(WbGls, k.WbKg?.GlNr);
            ControlUtils.SelectItemWithPk(WbGlKgs, k.KgNr);
            isUpdating = false;
        }
    }

    private void UpdateButtons()
    {
        if (WbKgs.SelectedItem is AT_Kg ka)
        {
            // Enabled when the KG is not already in the selected Großlage; for example, a KG in
            // Großlage 3 with Großlage 5 selected can be reassigned, but with 3 selected it
            // cannot.
            ActivateKgButton.IsEnabled = ka.WbKg?.GlNr != (WbGls.SelectedItem as WbGl)?.GlNr;
            ActivateKgButton.ToolTip = $"KG {ka.Name} Großlage {(WbGls.SelectedItem as WbGl)?.Name} zuweisen";
        }
        else
        {
            ActivateKgButton.IsEnabled = false;
            ActivateKgButton.ToolTip = "Verfügbare Katastralgemeinde Großlage " + (WbGls.SelectedItem as WbGl)?.Name + " zuweisen";
        }
        if (WbGlKgs.SelectedItem is AT_Kg kb)
        {
            DeactivateKgButton.IsEnabled = true;
            DeactivateKgButton.ToolTip = "KG " + kb.Name + " deaktivieren";
        }
        else
        {
            DeactivateKgButton.IsEnabled = false;
            DeactivateKgButton.ToolTip = "Aktive Katastralgemeinde deaktivieren";
        }
    }

    private async void ActivateKgButton_Click(object sender, RoutedEventArgs e)
    {
        if (WbKgs.SelectedItem is not AT_Kg k || WbGls.SelectedItem is not WbGl l)
            return;

        try
        {
            // Same key in both cases: an existing WbKg row is updated to the new GlNr, otherwise a
            // new row is inserted.
            var wbKg = new WbKg { KgNr = k.KgNr, GlNr = l.GlNr };
            using var ctx = new AppDbContext();
            if (k.WbKg != null)
                ctx.Update(wbKg);
            else
                ctx.Add(wbKg);
            await ctx.SaveChangesAsync();
            App.HintContextChange();
            // Selects the newly activated KG in the active list.
            ControlUtils.SelectItemWithPk(WbGlKgs, k.KgNr);
        }
        catch (Exception exc)
        {
            InteractionService.ShowDbException("Katastralgemeinde aktivieren", exc);
        }
    }

    private async void DeactivateKgButton_Click(object sender, RoutedEventArgs e)
    {
        if (WbGlKgs.SelectedItem is not AT_Kg k || k.WbKg == null)
            return;

        if (!InteractionService.AskConfirmation("Katastralgemeinde deaktivieren",
            $"Sollen alle Riede und Stammgemeinden-Einträge von der KG {k.Name} wirklich unwiderruflich gelöscht werden?"))
            return;

        try
        {
            using var ctx = new AppDbContext();
            // Removes the KG's WbKg row, which takes the KG out of the active list.
            ctx.Remove(k.WbKg);
            await ctx.SaveChangesAsync();
            App.HintContextChange();
            ControlUtils.SelectItemWithPk(WbKgs, k.KgNr);
        }
        catch (Exception exc)
        {
            // The context is reloaded before the error is shown, so the lists match the database
            // again after a failed delete.
            await ForceContextReload();
            InteractionService.ShowDbException("Katastralgemeinde deaktivieren", exc);
        }
    }

    public void FocusKgNr(int kgnr)
    {
        // A window just opened has no lists yet: the KG is focused once they are loaded.
        if (WbGls.ItemsSource == null)
        {
            _focusKgNr = kgnr;
            return;
        }
        using var ctx = new AppDbContext();
        // Find returns null for an unknown number, and the selections below then receive null
        // keys.
        var kg = ctx.Katastralgemeinden.Find(kgnr);
        ControlUtils.SelectItemWithPk(WbGls, kg?.WbKg?.GlNr);
        ControlUtils.SelectItemWithPk(WbGlKgs, kg?.KgNr);
        WbGlKgs.Focus();
        // Scrolls the selected active KG into view, so it is visible in a long list.
        WbGlKgs.ScrollIntoView(WbGlKgs.SelectedItem);
    }
}
