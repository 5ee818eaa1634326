/*
 * Lists one member's area-commitment contracts, filtered by season and search text, shows each
 * contract's revisions, and lets the user create, edit, end or delete them. OnRenewContext loads
 * the lookup lists and calls RefreshList, which queries through AreaCmtService off the UI thread
 * and fills AreaCommitmentList. Selecting a contract reloads RevisionList, and selecting a
 * revision fills the inputs through RefreshInputs. The base class's IsEditing and IsCreating flags
 * hold the edit mode, and the New/Edit/Delete buttons swap with Save/Reset/Cancel. Saves and
 * deletes go through AreaCmtService, then App.HintContextChange and a context renewal reload the
 * lists.
 */
using Elwig.Controls;
using Elwig.Dialogs;
using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.Services;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elwig.Windows;

/// <summary>
/// Interaction logic for AreaCmtAdminWindow.xaml
/// </summary>
public partial class AreaCmtAdminWindow : AdministrationWindow
{
    /// <summary>
    /// Bound in the constructor to FocusSearchInput, so Ctrl+F jumps to the search box.
    /// </summary>
    private readonly RoutedCommand CtrlF = new("CtrlF", typeof(AreaCmtAdminWindow), [new KeyGesture(Key.F, ModifierKeys.Control)]);

    /// <summary>
    /// A direct cast, so it throws if DataContext holds any other type.
    /// </summary>
    public AreaCmtAdminViewModel ViewModel { get => (AreaCmtAdminViewModel) DataContext; }

    /// <summary>
    /// The window is tied to one member, given by mgnr; an unknown number throws ArgumentException
    /// before the lists are set up.
    /// </summary>
    public AreaCmtAdminWindow(int mgnr)
    {
        InitializeComponent();

        CommandBindings.Add(new CommandBinding(CtrlF, FocusSearchInput));

        using var ctx = new AppDbContext();
        ViewModel.FilterMember = ctx.Members.Find(mgnr) ?? throw new ArgumentException("MgNr argument has invalid value");

        ExemptInputs =
        [
            AreaCommitmentList, RevisionList, NewAreaCommitmentButton, EditAreaCommitmentButton, DeleteAreaCommitmentButton,
            SaveButton, ResetButton, CancelButton, SearchInput, SeasonInput, ActiveAreaCommitmentInput,
        ];

        RequiredInputs =
        [
            FbNrInput, MgNrInput, MemberInput, YearFromInput, KgInput, RdInput, GstNrInput, AreaInput, AreaCmtTypeInput, WineCultivationInput,
        ];

        // Removing the direct subscription leaves SearchInput_TextChanged to run through the delay
        // timer set up on the previous line rather than on every keystroke.
        ControlUtils.InitializeDelayTimer(SearchInput, SearchInput_TextChanged);
        SearchInput.TextChanged -= SearchInput_TextChanged;
        // The season filter starts at the current year.
        ViewModel.FilterSeason = Utils.CurrentYear;
    }

    private void FocusSearchInput(object sender, RoutedEventArgs evt)
    {
        // The search inputs are locked while editing or creating, so the shortcut does nothing
        // then.
        if (!IsEditing && !IsCreating)
        {
            SearchInput.Focus();
            SearchInput.SelectAll();
        }
    }

    private async Task RefreshList(bool updateSort = false)
    {
        var vm = ViewModel;

        // A caller such as SaveButton_Click may already show the wait cursor; in that case it is
        // neither set here nor cleared afterwards, so the caller keeps control of it.
        bool busy = Mouse.OverrideCursor is not null;
        if (!busy)
            Mouse.OverrideCursor = Cursors.Wait;
        
        // Snapshot of search text and season, compared after the background query to spot results
        // that are already outdated.
        var query = (vm.SearchQuery, vm.FilterSeason);
        // Runs on a worker thread with its own AppDbContext, so the UI stays responsive during the
        // queries.
        var (filterNames, filter, contracts, areaCmts, areaCmtCount, areaCmtToolTipData) = await Task.Run(async () =>
        {
            using var ctx = new AppDbContext();
            var (filterNames, contractQuery, areaCmtQuery, filter) = await AreaCmtService.GetFilters(vm, ctx);

            var contracts = await contractQuery
                .Include(c => c.Revisions).ThenInclude(a => a.Member)
                .ToListAsync();

            var areaCmts = await areaCmtQuery.ToListAsync();

            if (filter.Count > 0 && contracts.Count > 0)
            {
                // Scores each contract against the text filter and keeps only those scoring
                // strictly above three quarters of the best score. Integer division applies, so a
                // best score of 10 gives threshold 7 and keeps scores 8 to 10, best first.
                var sortable = contracts.AsParallel().ToDictionary(d => d, d => d.SearchScore(vm.TextFilter));
                int threshold = sortable.Max(a => a.Value) * 3 / 4;
                contracts = sortable.OrderByDescending(c => c.Value).Where(a => a.Value > threshold).Select(a => a.Key).ToList();
            }

            // Counts every commitment matching the query, used for the status bar when no filter
            // list is active.
            int areaCmtCount = await areaCmtQuery.CountAsync();
            var season = await ctx.FetchSeasons().FirstOrDefaultAsync();
            // Uses the first fetched season's MaxKgPerHa, or 10,000 when there is none.
            var areaCmtToolTipData = await AreaCmtService.GenerateToolTipData(areaCmtQuery, season?.MaxKgPerHa ?? 10_000);

            return (filterNames, filter, contracts, areaCmts, areaCmtCount, areaCmtToolTipData);
        });

        if (!busy)
            Mouse.OverrideCursor = null;

        // The search text or season changed while the query ran, so a newer refresh will show its
        // own results and these are dropped.
        if (query != (vm.SearchQuery, vm.FilterSeason))
            return; // Outdated

        vm.Title = Utils.GetTitle("Flächenbindungen", filterNames, filter);

        // With a text filter the first match is selected. keepSort is false only when updateSort
        // is set, as the search box requests.
        AreaCommitmentList.RenewItemsSource(contracts, AreaCommitmentList_SelectionChanged,
            vm.TextFilter.Count > 0 ? ControlUtils.RenewSourceDefault.First : ControlUtils.RenewSourceDefault.None,
            keepSort: !updateSort);

        RefreshInputs();

        // Without filters the status shows the precomputed totals and tooltip; with filters it
        // shows the count and area summed from the loaded rows.
        if (filter.Count == 0)
        {
            vm.StatusAreaCommitments = $"{areaCmtCount:N0}";
            (string text, var sums) = areaCmtToolTipData;
            vm.StatusArea = text;
            vm.StatusAreaToolTip = AreaCmtService.GenerateToolTip(sums);
        }
        else
        {
            vm.StatusAreaCommitments = $"{contracts.Count:N0}";
            vm.StatusArea = $"{areaCmts.Sum(a => a.Area):N0} m²";
            vm.StatusAreaToolTip = null;
        }

        // Groups the loaded commitments by SortId joined with AttrId, orders the groups by summed
        // area, largest first, and lists their keys after the group count.
        var catStatus = areaCmts.GroupBy(a => a.AreaCmtType.SortId + a.AreaCmtType.AttrId).Select(a => (a.Key, a.Sum(a => a.Area))).OrderByDescending(a => a.Item2).ToList();
        vm.StatusContracts = $"{catStatus.Count:N0}";
        if (catStatus.Count > 0)
            vm.StatusContracts += " (" + string.Join(", ", catStatus.Select(g => g.Key)) + ")";
    }

    private async Task RefreshRevisions()
    {
        using var ctx = new AppDbContext();

        if (AreaCommitmentList.SelectedItem is AreaCmtContract c)
        {
            // Revisions are shown highest RevNr first, and the first one is selected.
            RevisionList.RenewItemsSource(c.Revisions.OrderByDescending(p => p.RevNr).ToList(), RevisionList_SelectionChanged,
                ControlUtils.RenewSourceDefault.First);
        }
        else
        {
            RevisionList.ItemsSource = null;
        }
    }

    /// <summary>
    /// A selected revision takes precedence over a selected contract. With neither, the inputs and
    /// their original and default values are cleared and Edit/Delete are disabled.
    /// </summary>
    private void RefreshInputs(bool validate = false)
    {
        ClearInputStates();

        if (RevisionList.SelectedItem is AreaCmt a)
        {
            EditAreaCommitmentButton.IsEnabled = true;
            DeleteAreaCommitmentButton.IsEnabled = true;
            FillInputs(a);
        }
        else if (AreaCommitmentList.SelectedItem is AreaCmtContract c)
        {
            EditAreaCommitmentButton.IsEnabled = true;
            DeleteAreaCommitmentButton.IsEnabled = true;
            FillInputs(c);
        }
        else
        {
            EditAreaCommitmentButton.IsEnabled = false;
            DeleteAreaCommitmentButton.IsEnabled = false;
            ClearOriginalValues();
            ClearDefaultValues();
            ClearInputs(validate);
            ClearInputStates();
        }

        GC.Collect();
    }

    private void FillInputs(AreaCmtContract c)
    {
        ClearOriginalValues();
        ClearDefaultValues();

        AreaCmtService.FillInputs(ViewModel, c);

        FinishInputFilling();
    }

    /// <summary>
    /// Fills the contract's values first, then resets the originals and overwrites with the
    /// revision's values, so change tracking compares against the revision.
    /// </summary>
    private void FillInputs(AreaCmt a)
    {
        FillInputs(a.Contract);

        ClearOriginalValues();
        ClearDefaultValues();

        AreaCmtService.FillInputs(ViewModel, a);

        FinishInputFilling();
    }

    /// <summary>
    /// Prepares the inputs for a new commitment and records the FbNr it proposes as FbNrInput's
    /// default value before validating the required fields.
    /// </summary>
    private async Task InitInputs()
    {
        ClearOriginalValues();
        ClearDefaultValues();
        await AreaCmtService.InitInputs(ViewModel);
        SetDefaultValue(FbNrInput);
        ValidateRequiredInputs();
    }

    /// <summary>
    /// Hides the base method so the view model's fields are cleared by AreaCmtService before the
    /// base clears the controls.
    /// </summary>
    protected new void ClearInputs(bool validate = false)
    {
        AreaCmtService.ClearInputs(ViewModel);
        base.ClearInputs(validate);
    }

    /// <summary>
    /// Reloads the member and all lookup lists after a context change. The window closes if the
    /// member no longer exists.
    /// </summary>
    protected override async Task OnRenewContext(AppDbContext ctx)
    {
        await base.OnRenewContext(ctx);
        var m = await ctx.FetchMembers(ViewModel.FilterMember.MgNr).SingleOrDefaultAsync();
        if (m is null)
        {
            Close();
            return;
        }
        ViewModel.FilterMember = m;

        // Cadastral communities come through WbKgs with their Rds, sorted by name, feeding KgInput
        // and later RdInput.
        var k = await ctx.WbKgs.Include(k => k.AtKg.WbKg.Rds).Select(k => k.AtKg).OrderBy(k => k.Name).ToListAsync();
        ViewModel.KgSource = k;
        KgInput.RenewItemsSource(k);

        var c = await ctx.AreaCommitmentTypes.Include(c => c.WineVar).Include(c => c.WineAttr).OrderBy(v => v.VtrgId).ToListAsync();
        ViewModel.AreaCmtTypeSource = c;
        AreaCmtTypeInput.RenewItemsSource(c);

        // Inactive members are included so that existing commitments of inactive members can still
        // show their owner.
        var b = await ctx.FetchMembers(showInactive: true).ToListAsync();
        MemberInput.RenewItemsSource(b);

        var f = await ctx.FetchWineCultivations().Cast<object>().ToListAsync();
        // The "no value" entry is placed first and is selected by default.
        f.Insert(0, new NullItem("- Keine Angabe -"));
        ViewModel.WineCultSource = f;
        WineCultivationInput.RenewItemsSource(f, null, ControlUtils.RenewSourceDefault.First);

        await RefreshList();
    }

    /// <summary>
    /// Each Shortcut method acts only when its button is enabled and visible, then calls the click
    /// handler with null arguments, which these handlers never read.
    /// </summary>
    protected override void ShortcutNew()
    {
        if (!NewAreaCommitmentButton.IsEnabled || NewAreaCommitmentButton.Visibility != Visibility.Visible)
            return;

        NewAreaCommitmentButton_Click(null!, null!);
    }

    /// <summary>
    /// Clears the contract selection and disables both lists so no selection change overwrites the
    /// new entry's inputs.
    /// </summary>
    private async void NewAreaCommitmentButton_Click(object sender, RoutedEventArgs evt)
    {
        IsCreating = true;

        AreaCommitmentList.IsEnabled = false;
        AreaCommitmentList.SelectedItem = null;
        RevisionList.IsEnabled = false;

        HideNewEditDeleteButtons();
        ShowSaveResetCancelButtons();
        UnlockInputs();
        await InitInputs();
        LockSearchInputs();
    }

    protected override void ShortcutEdit()
    {
        if (!EditAreaCommitmentButton.IsEnabled || EditAreaCommitmentButton.Visibility != Visibility.Visible)
            return;

        EditAreaCommitmentButton_Click(null!, null!);
    }

    /// <summary>
    /// Editing needs a selected contract; the inputs are already filled from the selection.
    /// </summary>
    private void EditAreaCommitmentButton_Click(object sender, RoutedEventArgs evt)
    {
        if (AreaCommitmentList.SelectedItem is null)
            return;

        IsEditing = true;

        AreaCommitmentList.IsEnabled = false;
        RevisionList.IsEnabled = false;

        HideNewEditDeleteButtons();
        ShowSaveResetCancelButtons();
        UnlockInputs();
        LockSearchInputs();
    }

    protected override void ShortcutDelete()
    {
        if (!DeleteAreaCommitmentButton.IsEnabled || DeleteAreaCommitmentButton.Visibility != Visibility.Visible)
            return;

        DeleteAreaCommitmentButton_Click(null!, null!);
    }

    /// <summary>
    /// Acts on the selected revision. isNotInitial is true unless the revision is first in the
    /// list, which is the highest RevNr. If the dialog returns an end year, the revision is ended
    /// through an update; otherwise the whole contract (FbNr) is deleted.
    /// </summary>
    private async void DeleteAreaCommitmentButton_Click(object sender, RoutedEventArgs evt)
    {
        if (RevisionList.SelectedItem is not AreaCmt a)
            return;

        var diag = new AreaCmtModifyDialog(a.YearFrom, a.YearTo, a.Area,
            isNotEdit: true, isNotInitial: RevisionList.ItemsSource.Cast<object>().FirstOrDefault() != a);
        if (!(diag.ShowDialog() ?? false))
            return;

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            if (diag.YearTo is int year)
            {
                ViewModel.YearTo = year;
                await AreaCmtService.UpdateAreaCommitment(ViewModel, a.FbNr, a.RevNr);
            }
            else
            {
                await AreaCmtService.DeleteAreaCmt(a.FbNr);
            }
            App.HintContextChange();
        }
        catch (Exception e)
        {
            InteractionService.ShowDbException("Flächenbindung löschen", e);
        }

        // Cleared on both the success and the error path.
        Mouse.OverrideCursor = null;
    }

    protected override void ShortcutSave()
    {
        if (!SaveButton.IsEnabled || SaveButton.Visibility != Visibility.Visible)
            return;

        SaveButton_Click(null!, null!);
    }

    /// <summary>
    /// A change to area, type or member asks in a dialog whether the old revision ends at a given
    /// year. Cancelling re-enables Save and keeps the edit.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs evt)
    {
        SaveButton.IsEnabled = false;
        int? yearTo = null;

        if (InputHasChanged(AreaInput) || InputHasChanged(AreaCmtTypeInput) || InputHasChanged(MgNrInput))
        {
            var c = (AreaCmt) RevisionList.SelectedItem;
            var diag = new AreaCmtModifyDialog(c.YearFrom, c.YearTo, c.Area,
                isNotInitial: RevisionList.ItemsSource.Cast<object>().FirstOrDefault() != c);
            if (!(diag.ShowDialog() ?? false))
            {
                SaveButton.IsEnabled = true;
                return;
            }
            yearTo = diag.YearTo;
        }

        Mouse.OverrideCursor = Cursors.Wait;
        int id, rev;
        try
        {
            AreaCmt? next = null;
            // Splits the revision when the chosen end year comes before the current end, or the
            // current end is open. Example: revision 2020 to open, dialog year 2024: the edited
            // values go into next, RefreshInputs reloads the stored revision, which is saved as
            // 2020 to 2024, then next is saved as a new revision 2025 to open.
            if (yearTo is int && (ViewModel.YearTo is null || yearTo < ViewModel.YearTo))
            {
                next = new()
                {
                    MgNr = ViewModel.MgNr!.Value,
                    YearFrom = ViewModel.YearFrom,
                    YearTo = ViewModel.YearTo,
                    VtrgId = ViewModel.AreaCmtType.VtrgId,
                    CultId = ViewModel.WineCult?.CultId,
                    GstNr = ViewModel.GstNr?.Trim() ?? "-",
                    Area = ViewModel.Area!.Value,
                };
                RefreshInputs();
                (ViewModel.YearTo, next.YearFrom) = (yearTo, yearTo + 1);
            }

            (id, rev) = await AreaCmtService.UpdateAreaCommitment(ViewModel,
                fbnr: (AreaCommitmentList.SelectedItem as AreaCmtContract)?.FbNr,
                areaCmtRev: (RevisionList.SelectedItem as AreaCmt)?.RevNr);

            // The second save passes no revision number, so next is stored as a new revision of
            // the same contract.
            if (next is not null)
            {
                AreaCmtService.FillInputs(ViewModel, next);
                (id, rev) = await AreaCmtService.UpdateAreaCommitment(ViewModel,
                    fbnr: (AreaCommitmentList.SelectedItem as AreaCmtContract)?.FbNr,
                    areaCmtRev: null);
            }

            App.HintContextChange();
        }
        catch (Exception e)
        {
            InteractionService.ShowDbException("Flächenbindung aktualisieren", e);
            SaveButton.IsEnabled = true;
            Mouse.OverrideCursor = null;
            return;
        }

        IsEditing = false;
        IsCreating = false;

        AreaCommitmentList.IsEnabled = true;
        RevisionList.IsEnabled = true;

        HideSaveResetCancelButtons();
        ShowNewEditDeleteButtons();
        LockInputs();
        UnlockSearchInputs();

        FinishInputFilling();
        // The context is renewed before selecting, so the lists already hold the saved rows. The
        // search is cleared and the season set to YearTo, else YearFrom, so the saved commitment
        // is visible.
        await EnsureContextRenewed();
        Mouse.OverrideCursor = null;

        ViewModel.SearchQuery = "";
        ViewModel.FilterSeason = ViewModel.YearTo ?? ViewModel.YearFrom ?? ViewModel.FilterSeason;

        // Selects the saved contract by id, then its revision by (id, rev).
        ControlUtils.SelectItemWithPk(AreaCommitmentList, id);
        ControlUtils.SelectItemWithPk(RevisionList, id, rev);
    }

    protected override void ShortcutReset()
    {
        if (!ResetButton.IsEnabled || ResetButton.Visibility != Visibility.Visible)
            return;

        ResetButton_Click(null!, null!);
    }

    /// <summary>
    /// When editing, the inputs are reloaded from the selection; when creating, the defaults are
    /// set up again.
    /// </summary>
    private async void ResetButton_Click(object sender, RoutedEventArgs evt)
    {
        if (IsEditing)
        {
            RefreshInputs();
        }
        else if (IsCreating)
        {
            await InitInputs();
        }

        UpdateButtons();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs evt)
    {
        IsEditing = false;
        IsCreating = false;

        AreaCommitmentList.IsEnabled = true;
        RevisionList.IsEnabled = true;

        HideSaveResetCancelButtons();
        ShowNewEditDeleteButtons();
        RefreshInputs();
        ClearInputStates();
        LockInputs();
        UnlockSearchInputs();
    }

    /// <summary>
    /// Outside edit modes the Save/Reset state is left alone. Reset needs a change; Save needs a
    /// change and valid inputs.
    /// </summary>
    protected override void UpdateButtons()
    {
        if (!IsEditing && !IsCreating)
            return;

        bool hasChanged = HasChanged;
        bool isValid = IsValid;
        ResetButton.IsEnabled = hasChanged;
        SaveButton.IsEnabled = hasChanged && isValid;
    }

    private void DisableNewEditDeleteButtons()
    {
        NewAreaCommitmentButton.IsEnabled = false;
        EditAreaCommitmentButton.IsEnabled = false;
        DeleteAreaCommitmentButton.IsEnabled = false;
    }

    private void EnableNewEditDeleteButtons()
    {
        NewAreaCommitmentButton.IsEnabled = true;
        // Edit and Delete need a selected contract.
        EditAreaCommitmentButton.IsEnabled = AreaCommitmentList.SelectedItem is not null;
        DeleteAreaCommitmentButton.IsEnabled = AreaCommitmentList.SelectedItem is not null;
    }

    private void ShowSaveResetCancelButtons()
    {
        SaveButton.IsEnabled = false;
        ResetButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        SaveButton.Visibility = Visibility.Visible;
        ResetButton.Visibility = Visibility.Visible;
        CancelButton.Visibility = Visibility.Visible;
    }

    private void HideSaveResetCancelButtons()
    {
        SaveButton.IsEnabled = false;
        ResetButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        // Hidden keeps the buttons' layout space, unlike Collapsed, so the swapped button sets
        // occupy the same place.
        SaveButton.Visibility = Visibility.Hidden;
        ResetButton.Visibility = Visibility.Hidden;
        CancelButton.Visibility = Visibility.Hidden;
    }

    private void ShowNewEditDeleteButtons()
    {
        EnableNewEditDeleteButtons();
        NewAreaCommitmentButton.Visibility = Visibility.Visible;
        EditAreaCommitmentButton.Visibility = Visibility.Visible;
        DeleteAreaCommitmentButton.Visibility = Visibility.Visible;
    }

    private void HideNewEditDeleteButtons()
    {
        DisableNewEditDeleteButtons();
        NewAreaCommitmentButton.Visibility = Visibility.Hidden;
        EditAreaCommitmentButton.Visibility = Visibility.Hidden;
        DeleteAreaCommitmentButton.Visibility = Visibility.Hidden;
    }

    private void LockSearchInputs()
    {
        SearchInput.IsEnabled = false;
        SeasonInput.IsEnabled = false;
    }

    private void UnlockSearchInputs()
    {
        SearchInput.IsEnabled = true;
        SeasonInput.IsEnabled = true;
    }

    /// <summary>
    /// Reloading the revisions selects the first one, whose selection handler then refills the
    /// inputs.
    /// </summary>
    private async void AreaCommitmentList_SelectionChanged(object sender, SelectionChangedEventArgs evt)
    {
        if (AreaCommitmentList.SelectedItem is not null)
            AreaCommitmentList.ScrollIntoView(AreaCommitmentList.SelectedItem);

        await RefreshRevisions();
    }

    /// <summary>
    /// Edit is enabled only with a revision selected, overriding RefreshInputs, which also enables
    /// it for a contract alone.
    /// </summary>
    private void RevisionList_SelectionChanged(object sender, SelectionChangedEventArgs evt)
    {
        RefreshInputs();

        if (RevisionList.SelectedItem is AreaCmt)
        {
            EditAreaCommitmentButton.IsEnabled = true;
        }
        else
        {
            EditAreaCommitmentButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Selecting the member changes MemberInput, whose handler sets ViewModel.MgNr and may rewrite
    /// this box. Text and caret are restored so typing is not disturbed. An invalid number clears
    /// the member selection.
    /// </summary>
    private void MgNrInput_TextChanged(object sender, TextChangedEventArgs evt)
    {
        var valid = InputTextChanged((TextBox)sender, Validator.CheckMgNr);
        string text = MgNrInput.Text;
        int index = MgNrInput.CaretIndex;
        MemberInput.SelectItemWithPk(valid ? ViewModel.MgNr : null);
        MgNrInput.Text = text;
        MgNrInput.CaretIndex = index;
    }

    private void MgNrInput_LostFocus(object sender, RoutedEventArgs evt)
    {
        var valid = InputLostFocus((TextBox)sender, Validator.CheckMgNr);
        MemberInput.SelectItemWithPk(valid ? ViewModel.MgNr : null);
    }

    /// <summary>
    /// No selection sets MgNr to null.
    /// </summary>
    private void MemberInput_SelectionChanged(object sender, SelectionChangedEventArgs evt)
    {
        var m = MemberInput.SelectedItem as Member;
        ViewModel.MgNr = m?.MgNr;
    }

    /// <summary>
    /// Ignored until the context has loaded, since the list sources do not exist yet.
    /// </summary>
    private async void ActiveAreaCommitmentInput_Changed(object sender, RoutedEventArgs evt)
    {
        if (!HasContextLoaded)
            return;
        await RefreshList();
    }

    private async void SearchInput_TextChanged(object sender, RoutedEventArgs evt)
    {
        if (!HasContextLoaded)
            return;
        ((TextBox) sender).GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        await RefreshList(updateSort: true);
    }

    /// <summary>
    /// A null season, as from empty or unparsable text, leaves the list as it is.
    /// </summary>
    private async void SeasonInput_TextChanged(object sender, TextChangedEventArgs evt)
    {
        if (!HasContextLoaded || ViewModel.FilterSeason is null)
            return;
        await RefreshList();
    }

    /// <summary>
    /// Rebuilds the Rd choices for the chosen Kg, sorted by name, with "no value" first and
    /// selected. Without a Kg, only that entry remains. Then the common combo box handling runs.
    /// </summary>
    private void KgInput_SelectionChanged(object sender, SelectionChangedEventArgs evt)
    {
        if (KgInput.SelectedItem is AT_Kg k)
        {
            var rds = ((IEnumerable<object>) k.WbKg.Rds.OrderBy(r => r.Name)).ToList();
            rds.Insert(0, new NullItem("- Keine Angabe -"));
            ViewModel.RdSource = rds;
            RdInput.RenewItemsSource(rds, null, ControlUtils.RenewSourceDefault.First);
        }
        else
        {
            RdInput.RenewItemsSource(new object[] { new NullItem("- Keine Angabe -") }, null, ControlUtils.RenewSourceDefault.First);
        }
        ComboBox_SelectionChanged(sender, evt);
    }

    private void KgDetailsButton_Click(object sender, RoutedEventArgs evt)
    {
        if (KgInput.SelectedItem is AT_Kg k)
        {
            App.FocusOriginHierarchyKg(k.KgNr);
        }
        else
        {
            App.FocusOriginHierarchy();
        }
    }

    /// <summary>
    /// Add is possible only when the typed Rd name matches no list item.
    /// </summary>
    private void RdInput_SelectionChanged(object sender, SelectionChangedEventArgs evt)
    {
        RdAddButton.IsEnabled = RdInput.SelectedIndex == -1;
    }

    /// <summary>
    /// Adds an unsaved WbRd with RdNr 0 under the chosen Kg and selects it. rds still enumerates
    /// the old source, so its count is the new item's index: 3 existing items put the new one at
    /// index 3.
    /// </summary>
    private void RdAddButton_Click(object sender, RoutedEventArgs evt)
    {
        if (KgInput.SelectedItem is not AT_Kg k)
            return;

        var name = RdInput.Text.Trim();
        if (name.Length == 0)
            return;

        var rds = RdInput.ItemsSource.Cast<object>();
        RdInput.ItemsSource = rds.Append(new WbRd() { KgNr = k.KgNr, RdNr = 0, Name = name });
        RdInput.SelectedIndex = rds.Count();
    }

    /// <summary>
    /// Adapts the three-argument validators by supplying the required flag and the selected
    /// contract, then hands the result to the base handling.
    /// </summary>
    protected void InputTextChanged(TextBox input, Func<TextBox, bool, AreaCmtContract?, ValidationResult> checker)
    {
        base.InputTextChanged(input, checker(input, SenderIsRequired(input), (AreaCmtContract?) AreaCommitmentList.SelectedItem));
    }

    protected void InputLostFocus(TextBox input, Func<TextBox, bool, AreaCmtContract?, ValidationResult> checker, string? msg = null)
    {
        base.InputLostFocus(input, checker(input, SenderIsRequired(input), (AreaCmtContract?) AreaCommitmentList.SelectedItem), msg);
    }

    private void FbNrInput_TextChanged(object sender, RoutedEventArgs evt)
    {
        InputTextChanged((TextBox) sender, Validator.CheckFbNr);
    }

    private void FbNrInput_LostFocus(object sender, RoutedEventArgs evt)
    {
        InputLostFocus((TextBox) sender, Validator.CheckFbNr);
    }

    /// <summary>
    /// Opens the selected member elsewhere in the app; with no member selected it does nothing.
    /// </summary>
    private void MemberReferenceButton_Click(object sender, RoutedEventArgs evt)
    {
        if (MemberInput.SelectedItem is not Member m)
            return;

        App.FocusMember(m.MgNr);
    }
}
