/*
 * Edits the cooperative's master data: its client details, document texts and billing parameters,
 * and list-and-detail editors for branches, wine attributes, cultivations, area commitment types,
 * seasons and season modifiers. OnRenewContext fills every list from the database, and the window
 * stays locked until Edit calls InitEditing. InitEditing gives each list section a working copy:
 * an observable list of entities and two dictionaries that keep each row's original id and its
 * current id, or null once the row is deleted. Detail-input handlers write straight into the
 * selected entity and set that section's changed flag. Save writes the client and season
 * parameters, then runs every section's save in one transaction, and FinishEditing reloads the
 * lists and drops the working copies.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Elwig.Dialogs;
using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.Services;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Windows;

/// <summary>
/// Interaction logic for BaseDataWindow.xaml
/// </summary>
public partial class BaseDataWindow : AdministrationWindow {
    private int? _focusSeason;

    /// <summary>
    /// Selects the season; a window just opened has no seasons yet, so it is selected once they are loaded.
    /// </summary>
    public void FocusSeason(int year) {
        if (this.SeasonList.ItemsSource == null) _focusSeason = year;
        else ControlUtils.SelectItemWithPk(this.SeasonList, year);
    }

    /// <summary>
    /// Sets up which inputs the base window treats specially, hides the fill-lower controls and
    /// starts with every input locked.
    /// </summary>
    public BaseDataWindow() {
        this.InitializeComponent();

        // Only the client's name parts, address, PLZ and Ort are listed, so only these must be
        // filled for IsValid to allow saving.
        this.RequiredInputs = new Control[] { this.ClientNameInput, this.ClientNameTypeInput, this.ClientNameTokenInput, this.ClientNameShortInput, this.ClientAddressInput, this.ClientPlzInput, this.ClientOrtInput };
        // The list boxes and detail inputs of the list sections are listed here because their
        // edits are recorded in this window's own per-section changed flags, which UpdateButtons
        // combines with HasChanged.
        this.ExemptInputs = new Control[] { this.BranchList, this.AreaCommitmentTypeList, this.WineAttributeList, this.WineCultivationList, this.SeasonList, this.SeasonModifierList, this.ClientNameFull,
            this.BranchIdInput, this.BranchNameInput, this.BranchPlzInput, this.BranchOrtInput, this.BranchAddressInput, this.BranchPhoneNrInput, this.BranchFaxNrInput, this.BranchMobileNrInput,
            this.WineAttributeIdInput, this.WineAttributeNameInput, this.WineAttributeActiveInput, this.WineAttributeMinQualityLevelInput, this.WineAttributeMaxQualityLevelInput, this.WineAttributeMaxKgPerHaInput, this.WineAttributeStrictInput, this.WineAttributeFillLowerInput,
            this.WineCultivationIdInput, this.WineCultivationNameInput, this.WineCultivationDescriptionInput, this.WineCultivationOrganicInput,
            this.AreaCommitmentTypeIdInput, this.AreaCommitmentTypeWineVariantInput, this.AreaCommitmentTypeWineAttributeInput, this.AreaCommitmentTypeMinKgPerHaInput, this.AreaCommitmentTypePenaltyPerKgInput, this.AreaCommitmentTypePenaltyInput, this.AreaCommitmentTypePenaltyNoneInput,
            this.SeasonMaxKgPerHaInput, this.SeasonVatNormalInput, this.SeasonVatFlatrateInput, this.SeasonStartInput, this.SeasonEndInput, this.SeasonMinKgPerShareInput, this.SeasonMaxKgPerShareInput, this.SeasonShareValueInput, this.SeasonPenaltyPerKgInput, this.SeasonPenaltyInput, this.SeasonPenaltyNoneInput, this.SeasonPenaltyPerShareInput, this.SeasonPenaltyPerShareNoneInput,
            this.SeasonModifierIdInput, this.SeasonModifierNameInput, this.SeasonModifierRelInput, this.SeasonModifierAbsInput };

        // The fill-lower choice only applies to strict attributes, so it stays hidden until
        // WineAttributeStrictInput_Changed shows it for a ticked Strict box.
        this.WineAttributeFillLowerInput.Visibility = Visibility.Collapsed;
        this.WineAttributeFillLowerLabel.Visibility = Visibility.Collapsed;

        // Everything from the first '(' on is cut off before the year is appended, so repeated
        // calls do not stack suffixes: "Flächenbindungen " becomes "Flächenbindungen (Y)" for
        // current last season Y.
        this.ParameterAreaCmtGroup.Header = this.ParameterAreaCmtGroup.Header.ToString().Split('(')[0] + $"({Utils.CurrentLastSeason})";

        // Inputs stay read-only until EditButton_Click has built the working copies and calls
        // UnlockInputs.
        this.LockInputs();
    }

    /// <summary>
    /// Rows are added and deleted with each section's own buttons, so the window-wide new and
    /// delete shortcuts do nothing here.
    /// </summary>
    protected override void ShortcutNew() { }

    protected override void ShortcutDelete() { }

    #region Common

    /// <summary>
    /// Hides the base method and calls it first, then locks the section inputs; text boxes get
    /// IsReadOnly so their text can still be selected, while combo boxes and check boxes are
    /// disabled instead.
    /// </summary>
    protected void LockInputs() {
        base.LockInputs();

        this.BranchIdInput.IsReadOnly = true;
        this.BranchNameInput.IsReadOnly = true;
        this.BranchPlzInput.IsReadOnly = true;
        this.BranchOrtInput.IsEnabled = false;
        this.BranchAddressInput.IsReadOnly = true;
        this.BranchPhoneNrInput.IsReadOnly = true;
        this.BranchFaxNrInput.IsReadOnly = true;
        this.BranchMobileNrInput.IsReadOnly = true;

        this.WineAttributeIdInput.IsReadOnly = true;
        this.WineAttributeNameInput.IsReadOnly = true;
        this.WineAttributeActiveInput.IsEnabled = false;
        this.WineAttributeMinQualityLevelInput.IsEnabled = false;
        this.WineAttributeMaxQualityLevelInput.IsEnabled = false;
        this.WineAttributeMaxKgPerHaInput.IsReadOnly = true;
        this.WineAttributeStrictInput.IsEnabled = false;
        this.WineAttributeFillLowerInput.IsEnabled = false;

        this.WineCultivationIdInput.IsReadOnly = true;
        this.WineCultivationNameInput.IsReadOnly = true;
        this.WineCultivationDescriptionInput.IsReadOnly = true;
        this.WineCultivationOrganicInput.IsEnabled = false;

        this.AreaCommitmentTypeWineVariantInput.IsEnabled = false;
        this.AreaCommitmentTypeWineAttributeInput.IsEnabled = false;
        this.AreaCommitmentTypeMinKgPerHaInput.IsReadOnly = true;
        this.AreaCommitmentTypePenaltyPerKgInput.IsReadOnly = true;
        this.AreaCommitmentTypePenaltyInput.IsReadOnly = true;
        this.AreaCommitmentTypePenaltyNoneInput.IsReadOnly = true;

        this.SeasonMaxKgPerHaInput.IsReadOnly = true;
        this.SeasonVatNormalInput.IsReadOnly = true;
        this.SeasonVatFlatrateInput.IsReadOnly = true;
        this.SeasonMinKgPerShareInput.IsReadOnly = true;
        this.SeasonMaxKgPerShareInput.IsReadOnly = true;
        this.SeasonPenaltyPerKgInput.IsReadOnly = true;
        this.SeasonPenaltyInput.IsReadOnly = true;
        this.SeasonPenaltyNoneInput.IsReadOnly = true;
        this.SeasonPenaltyPerShareInput.IsReadOnly = true;
        this.SeasonPenaltyPerShareNoneInput.IsReadOnly = true;
        this.SeasonShareValueInput.IsReadOnly = true;

        this.SeasonModifierIdInput.IsReadOnly = true;
        this.SeasonModifierNameInput.IsReadOnly = true;
        this.SeasonModifierRelInput.IsReadOnly = true;
        this.SeasonModifierAbsInput.IsReadOnly = true;
    }

    /// <summary>
    /// Must undo exactly what LockInputs sets, control for control, or a field would stay locked or
    /// open after switching modes.
    /// </summary>
    protected void UnlockInputs() {
        base.UnlockInputs();

        this.BranchIdInput.IsReadOnly = false;
        this.BranchNameInput.IsReadOnly = false;
        this.BranchPlzInput.IsReadOnly = false;
        this.BranchOrtInput.IsEnabled = true;
        this.BranchAddressInput.IsReadOnly = false;
        this.BranchPhoneNrInput.IsReadOnly = false;
        this.BranchFaxNrInput.IsReadOnly = false;
        this.BranchMobileNrInput.IsReadOnly = false;

        this.WineAttributeIdInput.IsReadOnly = false;
        this.WineAttributeNameInput.IsReadOnly = false;
        this.WineAttributeActiveInput.IsEnabled = true;
        this.WineAttributeMinQualityLevelInput.IsEnabled = true;
        this.WineAttributeMaxQualityLevelInput.IsEnabled = true;
        this.WineAttributeMaxKgPerHaInput.IsReadOnly = false;
        this.WineAttributeStrictInput.IsEnabled = true;
        this.WineAttributeFillLowerInput.IsEnabled = true;

        this.WineCultivationIdInput.IsReadOnly = false;
        this.WineCultivationNameInput.IsReadOnly = false;
        this.WineCultivationDescriptionInput.IsReadOnly = false;
        this.WineCultivationOrganicInput.IsEnabled = true;

        this.AreaCommitmentTypeWineVariantInput.IsEnabled = true;
        this.AreaCommitmentTypeWineAttributeInput.IsEnabled = true;
        this.AreaCommitmentTypeMinKgPerHaInput.IsReadOnly = false;
        this.AreaCommitmentTypePenaltyPerKgInput.IsReadOnly = false;
        this.AreaCommitmentTypePenaltyInput.IsReadOnly = false;
        this.AreaCommitmentTypePenaltyNoneInput.IsReadOnly = false;

        this.SeasonMaxKgPerHaInput.IsReadOnly = false;
        this.SeasonVatNormalInput.IsReadOnly = false;
        this.SeasonVatFlatrateInput.IsReadOnly = false;
        this.SeasonMinKgPerShareInput.IsReadOnly = false;
        this.SeasonMaxKgPerShareInput.IsReadOnly = false;
        this.SeasonPenaltyPerKgInput.IsReadOnly = false;
        this.SeasonPenaltyInput.IsReadOnly = false;
        this.SeasonPenaltyNoneInput.IsReadOnly = false;
        this.SeasonPenaltyPerShareInput.IsReadOnly = false;
        this.SeasonPenaltyPerShareNoneInput.IsReadOnly = false;
        this.SeasonShareValueInput.IsReadOnly = false;

        this.SeasonModifierIdInput.IsReadOnly = false;
        this.SeasonModifierNameInput.IsReadOnly = false;
        this.SeasonModifierRelInput.IsReadOnly = false;
        this.SeasonModifierAbsInput.IsReadOnly = false;
    }

    /// <summary>
    /// Reloads every list and the client form from the given context; selection lists for the
    /// detail combo boxes are filled before the section lists so SelectItemWithPk can find their
    /// entries.
    /// </summary>
    protected override async Task OnRenewContext(AppDbContext ctx) {
        await base.OnRenewContext(ctx);

        // Two variants of the quality levels: the receipt setting offers only visible levels,
        // while an attribute's minimum and maximum may point at any level, including hidden ones,
        // and must still be shown.
        var qualList = await ctx.FetchWineQualityLevels(includeHidden: false).Cast<object>().ToListAsync();
        var allQualList = await ctx.FetchWineQualityLevels(includeHidden: true).Cast<object>().ToListAsync();
        // The NullItem at index 0 stands for "no level"; WineAttributeList_SelectionChanged
        // selects index 0 to show an attribute without a limit.
        qualList.Insert(0, new NullItem("- Keine -"));
        allQualList.Insert(0, new NullItem("- Keine -"));
        ControlUtils.RenewItemsSource(this.WineAttributeMinQualityLevelInput, allQualList);
        ControlUtils.RenewItemsSource(this.WineAttributeMaxQualityLevelInput, allQualList);
        ControlUtils.RenewItemsSource(this.ParameterReceiptMaxQualityLevelInput, qualList);

        ControlUtils.RenewItemsSource(this.AreaCommitmentTypeWineVariantInput, await ctx.FetchWineVarieties().ToListAsync());
        var allAttrList = await ctx.FetchWineAttributes().Cast<object>().ToListAsync();
        // The blank first entry lets a commitment type have no attribute; it is not a WineAttr, so
        // AreaCommitmentType_Changed stores a null AttrId for it.
        allAttrList.Insert(0, new NullItem(""));
        ControlUtils.RenewItemsSource(this.AreaCommitmentTypeWineAttributeInput, allAttrList);

        // Seasons are loaded before the modifier list because the modifiers shown belong to the
        // season selected here.
        ControlUtils.RenewItemsSource(this.SeasonList, await ctx.FetchSeasons(fullList: true).ToListAsync(), null, ControlUtils.RenewSourceDefault.First);
        if (_focusSeason is int focusYear) {
            _focusSeason = null;
            ControlUtils.SelectItemWithPk(this.SeasonList, focusYear);
        }
        // Null when no season exists; year 0 is then passed to FetchModifiers below.
        var year = (this.SeasonList.SelectedItem as Season)?.Year;

        ControlUtils.RenewItemsSource(this.BranchList, await ctx.FetchBranches(fullList: true).ToListAsync(), null, ControlUtils.RenewSourceDefault.First);
        ControlUtils.RenewItemsSource(this.WineAttributeList, await ctx.FetchWineAttributes().ToListAsync(), null, ControlUtils.RenewSourceDefault.First);
        ControlUtils.RenewItemsSource(this.AreaCommitmentTypeList, await ctx.AreaCommitmentTypes.OrderBy(t => t.VtrgId).ToListAsync(), null, ControlUtils.RenewSourceDefault.First);
        ControlUtils.RenewItemsSource(this.WineCultivationList, await ctx.FetchWineCultivations().ToListAsync(), null, ControlUtils.RenewSourceDefault.First);
        ControlUtils.RenewItemsSource(this.SeasonModifierList, await ctx.FetchModifiers(year ?? 0, true).ToListAsync(), null, ControlUtils.RenewSourceDefault.First);

        var prm = App.Client;
        // SingleOrDefault gives null when the current last season is not in the database;
        // FillInputs then leaves the three billing check boxes unticked.
        var season = await ctx.FetchSeasons(Utils.CurrentLastSeason).SingleOrDefaultAsync();
        this.FillInputs(prm, season);
    }
    #endregion

    #region Editing

    /// <summary>
    /// Outside edit mode the buttons keep the state set by the FinishEditing methods, so nothing is
    /// recomputed.
    /// </summary>
    protected override void UpdateButtons() {
        if (!this.IsEditing && !this.IsCreating) return;

        // The per-section flags cover list edits, and HasChanged covers the client and parameter
        // inputs tracked by the base class.
        var changed = this._branchChanged || this._attrChanged || this._cultChanged || this._actChanged || this._seasonChanged || this._modChanged || this.HasChanged;
        var valid = this.IsValid;

        this.CancelButton.IsEnabled = true;
        this.ResetButton.IsEnabled = changed;
        // Saving needs both a change and valid required inputs; Reset only needs a change.
        this.SaveButton.IsEnabled = changed && valid;

        this.BranchAddButton.IsEnabled = true;
        this.BranchDeleteButton.IsEnabled = this.BranchList.SelectedIndex != -1;

        this.WineAttributeAddButton.IsEnabled = true;
        this.WineAttributeDeleteButton.IsEnabled = this.WineAttributeList.SelectedIndex != -1;

        this.WineCultivationAddButton.IsEnabled = true;
        this.WineCultivationDeleteButton.IsEnabled = this.WineCultivationList.SelectedIndex != -1;

        this.AreaCommitmentTypeAddButton.IsEnabled = true;
        this.AreaCommitmentTypeDeleteButton.IsEnabled = this.AreaCommitmentTypeList.SelectedIndex != -1;

        // Up needs a row above the selection, so index 0 and -1 leave it disabled.
        this.SeasonModifierUpButton.IsEnabled = (this.SeasonModifierList.SelectedIndex >= 1);
        // With three modifiers the limit is 2, so Down is enabled for indexes 0 and 1; without a
        // working list the limit falls back to 0 and Down stays disabled.
        this.SeasonModifierDownButton.IsEnabled = (this.SeasonModifierList.SelectedIndex != -1 && this.SeasonModifierList.SelectedIndex < (this._modList?.Count - 1 ?? 0));
        this.SeasonModifierAddButton.IsEnabled = true;
        this.SeasonModifierDeleteButton.IsEnabled = this.SeasonModifierList.SelectedIndex != -1;
    }

    private void OriginButton_Click(object sender, RoutedEventArgs evt) {
        App.FocusOriginHierarchy();
    }

    /// <summary>
    /// Each section loads its own working copy with one shared short-lived context.
    /// </summary>
    private async Task InitEditing() {
        using var ctx = new AppDbContext();
        await this.BranchesInitEditing(ctx);
        await this.WineAttributesInitEditing(ctx);
        await this.WineCultivationsInitEditing(ctx);
        await this.AreaCommitmentTypesInitEditing(ctx);
        // Seasons must be reloaded before modifiers: ModifiersInitEditing reads the selected
        // season, and SeasonList_SelectionChanged sets the modifier list that ModifiersInitEditing
        // then replaces with the working copy.
        await this.SeasonsInitEditing(ctx);
        await this.ModifiersInitEditing(ctx);
    }

    private async Task Save() {
        // App.Client gets the new values before the transaction opens, and the season billing
        // flags are written with their own context, so neither is undone if a section save below
        // fails.
        await this.UpdateClientParameters(App.Client);
        await this.UpdateParameters(Utils.CurrentLastSeason);

        using var ctx = new AppDbContext();
        // All section saves share this transaction; if any of them throws, the transaction is
        // disposed without commit and its changes roll back.
        using var tx = await ctx.Database.BeginTransactionAsync();
        await this.BranchesSave(ctx);
        await this.WineAttributesSave(ctx);
        await this.WineCultivationsSave(ctx);
        await this.AreaCommitmentTypesSave(ctx);
        await this.SeasonsSave(ctx);
        await this.ModifiersSave(ctx);
        await tx.CommitAsync();
    }

    /// <summary>
    /// Each section reloads its list from the database, which drops all unsaved in-memory edits,
    /// and clears its working copy and changed flag.
    /// </summary>
    private async Task FinishEditing() {
        using var ctx = new AppDbContext();
        await this.BranchesFinishEditing(ctx);
        await this.WineAttributesFinishEditing(ctx);
        await this.WineCultivationsFinishEditing(ctx);
        await this.AreaCommitmentTypesFinishEditing(ctx);
        await this.SeasonsFinishEditing(ctx);
        await this.ModifiersFinishEditing(ctx);
    }

    #region Shortcuts

    /// <summary>
    /// The same guard as the visible button, so the shortcut cannot enter edit mode while editing
    /// is already active.
    /// </summary>
    protected override void ShortcutEdit() {
        if (!this.EditButton.IsEnabled || this.EditButton.Visibility != Visibility.Visible) return;
        this.EditButton_Click(null, null);
    }

    /// <summary>
    /// Switches to edit mode: the Edit button is swapped for Reset, working copies are built and
    /// only then are the inputs unlocked.
    /// </summary>
    private async void EditButton_Click(object? sender, RoutedEventArgs? evt) {
        this.IsEditing = true;
        this.EditButton.Visibility = Visibility.Collapsed;
        this.ResetButton.Visibility = Visibility.Visible;
        // Awaited before UnlockInputs so the detail inputs already show the working copies when
        // they become editable.
        await this.InitEditing();
        this.UnlockInputs();
        this.UpdateButtons();
    }

    /// <summary>
    /// Leaves edit mode without saving; the working copies are simply reloaded away by
    /// FinishEditing.
    /// </summary>
    private async void CancelButton_Click(object? sender, RoutedEventArgs? evt) {
        this.IsEditing = this.IsCreating = false;
        this.EditButton.Visibility = Visibility.Visible;
        this.ResetButton.Visibility = Visibility.Collapsed;
        this.CancelButton.IsEnabled = false;
        this.SaveButton.IsEnabled = false;
        this.ResetButton.IsEnabled = false;
        await this.FinishEditing();

        using var ctx = new AppDbContext();
        this.ClearInputStates();
        // App.Client still holds the saved values because only Save writes the inputs into it, so
        // refilling from it restores the client form.
        var prm = App.Client;
        var season = await ctx.FetchSeasons(Utils.CurrentLastSeason).SingleOrDefaultAsync();
        this.FillInputs(prm, season);
        this.LockInputs();
    }

    /// <summary>
    /// Only acts while Reset is visible and enabled, which means during editing with changes
    /// present.
    /// </summary>
    protected override void ShortcutReset() {
        if (!this.ResetButton.IsEnabled || this.ResetButton.Visibility != Visibility.Visible) return;
        this.ResetButton_Click(null, null);
    }

    /// <summary>
    /// Discards all edits but stays in edit mode by rebuilding the working copies from the database
    /// and refilling the client form.
    /// </summary>
    private async void ResetButton_Click(object? sender, RoutedEventArgs? evt) {
        this._branchChanged = false;
        this._attrChanged = false;
        this._cultChanged = false;
        this._actChanged = false;
        this._seasonChanged = false;
        this._modChanged = false;
        // Replaces the working lists and their id dictionaries, so edited, added and deleted rows
        // return to their stored state.
        await this.InitEditing();
        using var ctx = new AppDbContext();
        this.ClearInputStates();
        var prm = App.Client;
        var season = await ctx.FetchSeasons(Utils.CurrentLastSeason).SingleOrDefaultAsync();
        this.FillInputs(prm, season);
        this.UpdateButtons();
    }

    protected override void ShortcutSave() {
        if (!this.SaveButton.IsEnabled || this.SaveButton.Visibility != Visibility.Visible) return;
        this.SaveButton_Click(null, null);
    }

    private async void SaveButton_Click(object? sender, RoutedEventArgs? evt) {
        // Disabled at once so a second click or shortcut cannot start another save while this one
        // is awaited.
        this.SaveButton.IsEnabled = false;

        Mouse.OverrideCursor = Cursors.Wait;
        try {
            await this.Save();
        } catch (Exception ex) {
            InteractionService.ShowDbException("Stammdaten aktualisieren", ex);
            this.SaveButton.IsEnabled = true;
            Mouse.OverrideCursor = null;
            return;
        }

        // Only reached after the commit; the window now leaves edit mode like Cancel does.
        this.IsEditing = this.IsCreating = false;
        this.EditButton.Visibility = Visibility.Visible;
        this.ResetButton.Visibility = Visibility.Collapsed;
        this.CancelButton.IsEnabled = false;
        this.SaveButton.IsEnabled = false;
        this.ResetButton.IsEnabled = false;
        await this.FinishEditing();

        using var ctx = new AppDbContext();
        this.ClearInputStates();
        var prm = App.Client;
        var season = await ctx.FetchSeasons(Utils.CurrentLastSeason).SingleOrDefaultAsync();
        this.FillInputs(prm, season);
        this.LockInputs();
        // Signals a context change after saving, since other windows may show this master data.
        App.HintContextChange();

        Mouse.OverrideCursor = null;
    }
    #endregion
    #endregion
    #region Client

    /// <summary>
    /// Fills the client and parameter inputs from the client parameters and the optional season; a
    /// null season unticks the three season billing options.
    /// </summary>
    private void FillInputs(ClientParameters p, Season? s) {
        // Stored original and default values from an earlier fill are cleared first, and
        // FinishInputFilling is called once all inputs hold the loaded values.
        this.ClearOriginalValues();
        this.ClearDefaultValues();

        this.ClientNameInput.Text = p.Name;
        this.ClientNameSuffixInput.Text = p.NameSuffix;
        this.ClientNameTypeInput.Text = p.NameType;
        this.ClientNameTokenInput.Text = p.NameToken;
        this.ClientNameShortInput.Text = p.NameShort;
        this.ClientAddressInput.Text = p.Address;
        this.ClientPlzInput.Text = p.Plz.ToString();
        this.ClientOrtInput.Text = p.Ort;
        this.ClientIbanInput.Text = p.Iban;
        this.ClientBicInput.Text = p.Bic;
        this.ClientUstIdNrInput.Text = p.UstIdNr;
        this.ClientLfbisNrInput.Text = p.LfbisNr;
        this.ClientOrganicOperatorIdInput.Text = p.OrganicOperatorId;
        this.ClientOrganicAuthorityCodeInput.Text = p.OrganicAuthorityCode;
        this.ClientPhoneNrInput.Text = p.PhoneNr;
        this.ClientFaxNrInput.Text = p.FaxNr;
        this.ClientEmailAddressInput.Text = p.EmailAddress;
        this.ClientWebsiteInput.Text = p.Website;

        // Any positive mode ticks the box; UpdateClientParameters writes it back as 1 or 0.
        this.ModeMemberDataSheetShares.IsChecked = p.ModeMemberDataSheetShares > 0;
        this.TextElementDeliveryNote.Text = p.TextDeliveryNote;
        // A stored value outside 0 to 3 leaves the radio buttons as they were.
        switch (p.ModeDeliveryNoteStats) {
            case 0: this.ModeDeliveryNoteNone.IsChecked = true; break;
            case 1: this.ModeDeliveryNoteGaOnly.IsChecked = true; break;
            case 2: this.ModeDeliveryNoteShort.IsChecked = true; break;
            case 3: this.ModeDeliveryNoteFull.IsChecked = true; break;
        }
        this.TextElementDeliveryConfirmation.Text = p.TextDeliveryConfirmation;
        this.TextElementCreditNote.Text = p.TextCreditNote;

        this.ParameterBusinessShareModeInput.SelectedIndex = p.ModeBusinessShares;
        this.ParameterBusinessShareHistoryInput.IsChecked = p.EnableMemberHistory;
        ControlUtils.SelectItemWithPk(this.ParameterReceiptMaxQualityLevelInput, p.ReceiptMaxQualId);
        // These three settings belong to the season, not to the client parameters, and are written
        // back by UpdateParameters.
        this.ParameterAllowAttrIntoLowerInput.IsChecked = s?.Billing_AllowAttrsIntoLower ?? false;
        this.ParameterAvoidUnderDeliveriesInput.IsChecked = s?.Billing_AvoidUnderDeliveries ?? false;
        this.ParameterHonorContractedInput.IsChecked = s?.Billing_HonorContracted ?? false;
        // The version list starts at version 3, so the stored version minus 3 is the list index:
        // version 4 selects index 1, and UpdateClientParameters adds 3 back.
        this.ParameterExportEbicsVersion.SelectedIndex = p.ExportEbicsVersion - 3;
        this.ParameterExportEbicsAddress.SelectedIndex = p.ExportEbicsAddress;

        this.FinishInputFilling();
    }

    /// <summary>
    /// Copies the client inputs into the given parameters; optional fields that are blank or
    /// whitespace become null rather than empty strings.
    /// </summary>
    private async Task UpdateClientParameters(ClientParameters p) {
        p.Name = this.ClientNameInput.Text;
        p.NameSuffix = string.IsNullOrWhiteSpace(this.ClientNameSuffixInput.Text) ? null : this.ClientNameSuffixInput.Text;
        p.NameType = this.ClientNameTypeInput.Text;
        p.NameToken = this.ClientNameTokenInput.Text;
        p.NameShort = this.ClientNameShortInput.Text;
        p.Address = this.ClientAddressInput.Text;
        // int.Parse throws on a non-numeric PLZ; Save awaits this before anything else, so
        // SaveButton_Click catches it before any database write.
        p.Plz = int.Parse(this.ClientPlzInput.Text);
        p.Ort = this.ClientOrtInput.Text;
        p.Iban = string.IsNullOrWhiteSpace(this.ClientIbanInput.Text) ? null : this.ClientIbanInput.Text;
        p.Bic = string.IsNullOrWhiteSpace(this.ClientBicInput.Text) ? null : this.ClientBicInput.Text;
        p.UstIdNr = string.IsNullOrWhiteSpace(this.ClientUstIdNrInput.Text) ? null : this.ClientUstIdNrInput.Text;
        p.LfbisNr = string.IsNullOrWhiteSpace(this.ClientLfbisNrInput.Text) ? null : this.ClientLfbisNrInput.Text;
        p.OrganicOperatorId = string.IsNullOrWhiteSpace(this.ClientOrganicOperatorIdInput.Text) ? null : this.ClientOrganicOperatorIdInput.Text;
        p.OrganicAuthorityCode = string.IsNullOrWhiteSpace(this.ClientOrganicAuthorityCodeInput.Text) ? null : this.ClientOrganicAuthorityCodeInput.Text;
        p.PhoneNr = string.IsNullOrWhiteSpace(this.ClientPhoneNrInput.Text) ? null : this.ClientPhoneNrInput.Text;
        p.FaxNr = string.IsNullOrWhiteSpace(this.ClientFaxNrInput.Text) ? null : this.ClientFaxNrInput.Text;
        p.EmailAddress = string.IsNullOrWhiteSpace(this.ClientEmailAddressInput.Text) ? null : this.ClientEmailAddressInput.Text;
        p.Website = string.IsNullOrWhiteSpace(this.ClientWebsiteInput.Text) ? null : this.ClientWebsiteInput.Text;

        p.ModeBusinessShares = this.ParameterBusinessShareModeInput.SelectedIndex;
        p.EnableMemberHistory = this.ParameterBusinessShareHistoryInput.IsChecked == true;
        p.ModeMemberDataSheetShares = (this.ModeMemberDataSheetShares.IsChecked == true) ? 1 : 0;
        p.TextDeliveryNote = string.IsNullOrWhiteSpace(this.TextElementDeliveryNote.Text) ? null : this.TextElementDeliveryNote.Text;
        // Checks the radio buttons in order and falls back to 2 when none of them is ticked.
        p.ModeDeliveryNoteStats 
            = this.ModeDeliveryNoteNone.IsChecked == true ? 0 :
              this.ModeDeliveryNoteGaOnly.IsChecked == true ? 1 :
              this.ModeDeliveryNoteShort.IsChecked == true ? 2 :
              this.ModeDeliveryNoteFull.IsChecked == true ? 3 :
              2;
        p.TextDeliveryConfirmation = string.IsNullOrWhiteSpace(this.TextElementDeliveryConfirmation.Text) ? null : this.TextElementDeliveryConfirmation.Text;
        p.TextCreditNote = string.IsNullOrWhiteSpace(this.TextElementCreditNote.Text) ? null : this.TextElementCreditNote.Text;

        p.ExportEbicsVersion = this.ParameterExportEbicsVersion.SelectedIndex + 3;
        p.ExportEbicsAddress = this.ParameterExportEbicsAddress.SelectedIndex;
        // The "none" placeholder is not a WineQualLevel, so choosing it stores null.
        p.ReceiptMaxQualId = (this.ParameterReceiptMaxQualityLevelInput.SelectedItem as WineQualLevel)?.QualId;

        // UpdateValues is awaited only after every property has been assigned, so it sees the
        // complete new set of values.
        await p.UpdateValues();
    }

    /// <summary>
    /// Rebuilds the read-only full name from name, optional suffix and legal form: "A", suffix "B"
    /// and type "C" give "A, B, C"; without a suffix, "A C".
    /// </summary>
    private void ClientNames_TextChanged(object sender, TextChangedEventArgs evt) {
        // Unlike UpdateClientParameters, a suffix of only spaces counts here and is shown.
        var suffix = this.ClientNameSuffixInput.Text.Length > 0 ? this.ClientNameSuffixInput.Text : null;
        this.ClientNameFull.Text = this.ClientNameInput.Text + (suffix != null ? ", " + suffix + "," : "") + " " + this.ClientNameTypeInput.Text;
        // The base handler runs afterwards so the changed text is also tracked and validated.
        this.TextBox_TextChanged(sender, evt);
    }
    #endregion
    #region Parameters

    /// <summary>
    /// Writes the three billing options into the given season with its own context; any exception
    /// is caught and discarded, so the save continues.
    /// </summary>
    private async Task UpdateParameters(int year) {
        try {
            using var ctx = new AppDbContext();
            var season = await ctx.FetchSeasons(year).SingleOrDefaultAsync();
            // Without such a season there is nowhere to store the options, and they are not saved.
            if (season == null) return;
            season.Billing_AllowAttrsIntoLower = this.ParameterAllowAttrIntoLowerInput.IsChecked == true;
            season.Billing_AvoidUnderDeliveries = this.ParameterAvoidUnderDeliveriesInput.IsChecked == true;
            season.Billing_HonorContracted = this.ParameterHonorContractedInput.IsChecked == true;
            // Update marks the whole season as modified, so all its columns are written, not just
            // the three options.
            ctx.Update(season);
            await ctx.SaveChangesAsync();
        } catch { }
    }
    #endregion
    #region Modifier

    /// <summary>
    /// Maps each modifier id loaded for editing to its current id, or to null once it is deleted;
    /// ModifiersSave turns it into deletes and renames.
    /// </summary>
    private Dictionary<string, string?>? _mods = null;
    /// <summary>
    /// Maps each loaded modifier instance to the id it had when loaded; instances missing here were
    /// added during this edit.
    /// </summary>
    private Dictionary<Modifier, string>? _modIds = null;
    /// <summary>
    /// The working list bound to the modifier list box while editing; its order becomes the
    /// Ordering values on save.
    /// </summary>
    private ObservableCollection<Modifier>? _modList = null;
    /// <summary>
    /// Set by any modifier edit, add, move or delete; ModifiersSave does nothing while it is false.
    /// </summary>
    private bool _modChanged = false;
    /// <summary>
    /// True while SeasonModifierList_SelectionChanged fills the detail inputs, so their change
    /// events do not write back into the modifier.
    /// </summary>
    private bool _modUpdate = false;

    /// <summary>
    /// Builds the modifier working copy for the selected season and locks the season list so the
    /// year cannot change while its modifiers are being edited.
    /// </summary>
    private async Task ModifiersInitEditing(AppDbContext ctx) {
        this.SeasonList.IsEnabled = false;
        var year = (this.SeasonList.SelectedItem as Season)?.Year;
        // Year 0 is used when no season is selected, so the list is then built from FetchModifiers
        // for year 0.
        this._modList = new(await ctx.FetchModifiers(year ?? 0, true).ToListAsync());
        // Both dictionaries start with every id mapped to itself, so an entry only differs once a
        // row is renamed or deleted.
        this._mods = this._modList.ToDictionary(m => m.ModId, m => m.ModId);
        this._modIds = this._modList.ToDictionary(m => m, m => m.ModId);
        ControlUtils.RenewItemsSource(this.SeasonModifierList, this._modList);
        // Called directly so the detail inputs and buttons match the new list even though no
        // selection event fired.
        this.SeasonModifierList_SelectionChanged(null, null);
    }

    /// <summary>
    /// Reloads the selected season's modifiers from the database, drops the working copy and
    /// unlocks the season list again.
    /// </summary>
    private async Task ModifiersFinishEditing(AppDbContext ctx) {
        var year = (this.SeasonList.SelectedItem as Season)?.Year;
        var mods = await ctx.FetchModifiers(year ?? 0, true).ToListAsync();
        ControlUtils.RenewItemsSource(this.SeasonModifierList, mods);
        this._modList = null;
        this._mods = null;
        this._modIds = null;
        this._modChanged = false;
        this.SeasonModifierUpButton.IsEnabled = false;
        this.SeasonModifierDownButton.IsEnabled = false;
        this.SeasonModifierAddButton.IsEnabled = false;
        this.SeasonModifierDeleteButton.IsEnabled = false;
        this.SeasonList.IsEnabled = true;
    }

    /// <summary>
    /// Applies the modifier working copy in four steps: renumber, delete, update existing rows
    /// under their loaded ids, then rename ids in SQL and add new rows.
    /// </summary>
    private async Task ModifiersSave(AppDbContext ctx) {
        if (!this._modChanged || this._modList == null || this._mods == null || this._modIds == null) return;
        var year = (this.SeasonList.SelectedItem as Season)?.Year;

        // Ordering
        var i = 0;
        // Ordering follows the list position starting at 1: a list of A, B, C after moving C up
        // gives A=1, C=2, B=3.
        foreach (var mod in this._modList)
            mod.Ordering = ++i;

        // Ids marked with null by the delete button; ExecuteDeleteAsync removes them in the
        // database at once, inside the open transaction.
        var deleteModIds = this._mods.Where(b => b.Value == null).Select(b => b.Key).ToList();
        await ctx.Modifiers.Where(b => b.Year == year && deleteModIds.Contains(b.ModId)).ExecuteDeleteAsync();

        // EF Core does not allow a key value to change on a tracked entity, so each existing
        // modifier gets its loaded id back, is saved with its other changes, and is renamed by SQL
        // afterwards.
        ctx.UpdateRange(this._modList.Where(this._modIds.ContainsKey).Select(m => {
            m.ModId = this._modIds[m];
            ctx.Entry(m).State = EntityState.Modified;
            return m;
        }));
        await ctx.SaveChangesAsync();

        // For each surviving entry the row with the loaded id (the key) gets the current id (the
        // value); entries whose id did not change update a row onto itself. The interpolated
        // values are sent as SQL parameters.
        foreach (var (old, modid) in this._mods.Where(m => m.Value != null)!) {
            await ctx.Database.ExecuteSqlAsync($"UPDATE modifier SET modid = {modid} WHERE (year, modid) = ({year}, {old})");
        }

        // New modifiers are added last, after deletes and renames have run, so an id freed by them
        // can be used again.
        ctx.AddRange(this._modList.Where(m => !this._modIds.ContainsKey(m) && m.ModId != null));
        await ctx.SaveChangesAsync();
    }

    /// <summary>
    /// Moves the selected modifier one place up: at index 2 it is removed and inserted at 1, and
    /// the selection follows it.
    /// </summary>
    private void SeasonModifierUpButton_Click(object sender, RoutedEventArgs evt) {
        if (this._modList == null) return;
        this._modChanged = true;
        var i = this.SeasonModifierList.SelectedIndex;
        var mod = this._modList[i];
        this._modList.RemoveAt(i);
        this._modList.Insert(--i, mod);
        this.SeasonModifierList.SelectedIndex = i;
        this.UpdateButtons();
    }

    /// <summary>
    /// Moves the selected modifier one place down; UpdateButtons only enables this while a row
    /// below the selection exists.
    /// </summary>
    private void SeasonModifierDownButton_Click(object sender, RoutedEventArgs evt) {
        if (this._modList == null) return;
        this._modChanged = true;
        var i = this.SeasonModifierList.SelectedIndex;
        var mod = this._modList[i];
        this._modList.RemoveAt(i);
        this._modList.Insert(++i, mod);
        this.SeasonModifierList.SelectedIndex = i;
        this.UpdateButtons();
    }

    /// <summary>
    /// Inserts a new empty modifier for the selected season right after the selection, or at the
    /// end when nothing is selected: with row 1 selected it goes to index 2.
    /// </summary>
    private void SeasonModifierAddButton_Click(object sender, RoutedEventArgs evt) {
        if (this._modList == null) return;
        if (this.SeasonList.SelectedItem is not Season season) return;
        this._modChanged = true;
        var i = this.SeasonModifierList.SelectedIndex != -1 ? this.SeasonModifierList.SelectedIndex + 1 : this._modList.Count;
        // Id and name start empty and are filled through the detail inputs, which
        // SeasonModifier_Changed writes into this instance.
        var mod = new Modifier {
            Year = season.Year,
            ModId = "",
            Name = "",
        };
        this._modList.Insert(i, mod);
        this.SeasonModifierList.SelectedIndex = i;
        this.UpdateButtons();
    }

    /// <summary>
    /// Removes the selected modifier from the working list and marks its id for deletion on save.
    /// </summary>
    private void SeasonModifierDeleteButton_Click(object sender, RoutedEventArgs evt) {
        if (this._modList == null || this._mods == null) return;
        this._modChanged = true;
        var i = this.SeasonModifierList.SelectedIndex;
        var mod = this._modList[i];
        // The loaded id is used as key here; a row added in this edit falls back to its current id.
        this._mods[this._modIds?.GetValueOrDefault(mod) ?? mod.ModId] = null;
        this._modList.RemoveAt(i);
        // Keeps a selection near the deleted row: deleting index 2 of three rows selects the new
        // last row at 1, and deleting the only row leaves -1.
        this.SeasonModifierList.SelectedIndex = i < this._modList.Count ? i : i - 1;
        this.UpdateButtons();
    }

    /// <summary>
    /// Shows the selected modifier in the detail inputs, or clears them when nothing is selected.
    /// </summary>
    private void SeasonModifierList_SelectionChanged(object? sender, SelectionChangedEventArgs? evt) {
        this.UpdateButtons();
        // Set around the filling below so the change handlers of these inputs ignore the text set
        // by code.
        this._modUpdate = true;
        if (this.SeasonModifierList.SelectedItem is not Modifier mod) {
            this.SeasonModifierIdInput.Text = "";
            this.SeasonModifierNameInput.Text = "";
            this.SeasonModifierRelInput.Text = "";
            this.SeasonModifierAbsInput.Text = "";
            this.SeasonModifierActiveInput.IsChecked = false;
            this.SeasonModifierRedactedInput.IsChecked = false;
        } else {
            this.SeasonModifierIdInput.Text = mod.ModId;
            this.SeasonModifierNameInput.Text = mod.Name;
            // Rel is stored as a fraction and shown as a percentage: 0.125 is shown as "12.50".
            this.SeasonModifierRelInput.Text = $"{mod.Rel * 100:0.00}";
            // Shows at least two and at most six decimals, so 0.5 is shown as "0.50" and 0.123456
            // unchanged.
            this.SeasonModifierAbsInput.Text = $"{mod.Abs:0.00####}";
            this.SeasonModifierActiveInput.IsChecked = mod.IsActive;
            this.SeasonModifierRedactedInput.IsChecked = mod.IsRedacted;
        }
        this._modUpdate = false;
    }

    /// <summary>
    /// Writes all modifier detail inputs into the selected modifier and records its new id against
    /// its loaded id.
    /// </summary>
    private void SeasonModifier_Changed(object? sender, RoutedEventArgs? evt) {
        if (this._modUpdate || (!this.IsEditing && !this.IsCreating)) return;
        if (this.SeasonModifierList.SelectedItem is not Modifier mod || this.SeasonList.SelectedItem is not Season season || this._mods == null || this._modIds == null) return;
        this._modChanged = true;
        // Null for a modifier added in this edit, which then has no entry in the id map to update.
        var key = this._modIds.GetValueOrDefault(mod);
        var id = this.SeasonModifierIdInput.Text ?? "";
        if (key != null) this._mods[key] = id;
        mod.ModId = id;
        mod.Name = this.SeasonModifierNameInput.Text;
        // The percentage input is divided by 100, so "12.5" stores 0.125; text that does not parse
        // clears the relative value.
        mod.Rel = decimal.TryParse(this.SeasonModifierRelInput.Text, out var rel) ? rel / 100 : null;
        // The absolute value is converted with the season's precision by Utils.DecToDb; text that
        // does not parse clears it.
        mod.AbsValue = decimal.TryParse(this.SeasonModifierAbsInput.Text, out var abs) ? Utils.DecToDb(abs, season.Precision) : null;
        mod.IsActive = this.SeasonModifierActiveInput.IsChecked == true;
        mod.IsRedacted = this.SeasonModifierRedactedInput.IsChecked == true;
        // Refreshes the list view so the list box shows the changed id and name at once.
        CollectionViewSource.GetDefaultView(this._modList).Refresh();
        this.UpdateButtons();
    }

    /// <summary>
    /// The upper-case handler runs before the change handler, so the modifier receives the text as
    /// it stands after that handler.
    /// </summary>
    private void SeasonModifierIdInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.UpperCaseInput_TextChanged(sender, evt);
        this.SeasonModifier_Changed(sender, evt);
    }

    /// <summary>
    /// A modifier is either relative or absolute: typing a relative value clears the absolute one,
    /// which fires its own change event and writes the modifier again.
    /// </summary>
    private void SeasonModifierRelInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.InputTextChanged(sender as TextBox, Validator.CheckDecimal(sender as TextBox, false, 3, 2, true));
        if (this.SeasonModifierRelInput.Text.Length > 0 && this.SeasonModifierAbsInput.Text.Length > 0)
            this.SeasonModifierAbsInput.Text = "";
        this.SeasonModifier_Changed(sender, evt);
    }

    private void SeasonModifierAbsInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        // The allowed decimals depend on the season's precision, so without a selected season the
        // input is neither checked nor written.
        if (this.SeasonList.SelectedItem is not Season season) return;
        this.InputTextChanged(sender as TextBox, Validator.CheckDecimal(sender as TextBox, false, 2, season.Precision, true));
        if (this.SeasonModifierAbsInput.Text.Length > 0 && this.SeasonModifierRelInput.Text.Length > 0)
            this.SeasonModifierRelInput.Text = "";
        this.SeasonModifier_Changed(sender, evt);
    }
    #endregion
    #region Season

    /// <summary>
    /// Set once a season input is edited; SeasonsSave only writes the selected season while it is
    /// true.
    /// </summary>
    private bool _seasonChanged = false;
    /// <summary>
    /// True while SeasonList_SelectionChanged fills the season inputs, so Season_Changed ignores
    /// those events.
    /// </summary>
    private bool _seasonUpdate = false;

    /// <summary>
    /// Season add and remove write to the database at once, so they are disabled while other edits
    /// are pending.
    /// </summary>
    private async Task SeasonsInitEditing(AppDbContext ctx) {
        this.SeasonAddButton.IsEnabled = false;
        this.SeasonRemoveButton.IsEnabled = false;
        // Freshly loaded season objects take the edits of this session; the selection event below
        // fills the inputs from them.
        ControlUtils.RenewItemsSource(this.SeasonList, await ctx.FetchSeasons(fullList: true).ToListAsync());
        this.SeasonList_SelectionChanged(null, null);
    }

    /// <summary>
    /// Reloads the season list, which drops in-memory edits, and enables add and remove again.
    /// </summary>
    private async Task SeasonsFinishEditing(AppDbContext ctx) {
        this.SeasonAddButton.IsEnabled = true;
        this.SeasonRemoveButton.IsEnabled = true;
        ControlUtils.RenewItemsSource(this.SeasonList, await ctx.FetchSeasons(fullList: true).ToListAsync());
        this._seasonChanged = false;
    }

    /// <summary>
    /// Saves only the season selected at save time; SeasonModifierList cannot change the selection
    /// during editing because the list is disabled.
    /// </summary>
    private async Task SeasonsSave(AppDbContext ctx) {
        if (!this._seasonChanged || this.SeasonList.SelectedItem is not Season season) return;
        // Update attaches the season together with everything reachable from it and marks it as
        // modified.
        ctx.Update(season);
        await ctx.SaveChangesAsync();
    }

    /// <summary>
    /// Fills the season inputs and currency units from the selected season, or clears them when
    /// none is selected.
    /// </summary>
    private void SeasonList_SelectionChanged(object? sender, SelectionChangedEventArgs? evt) {
        this._seasonUpdate = true;
        if (this.SeasonList.SelectedItem is Season season) {
            // Shows the season's modifiers by Ordering; while editing, ModifiersInitEditing
            // replaces this with the working list.
            this.SeasonModifierList.ItemsSource = season.Modifiers.OrderBy(m => m.Ordering).ToList();
            this.SeasonMaxKgPerHaInput.Text = season.MaxKgPerHa.ToString();
            // VAT is stored as a fraction and shown as a percentage without trailing zeros: 0.1 is
            // shown as "10" and 0.125 as "12.5".
            this.SeasonVatNormalInput.Text = $"{season.VatNormal * 100:0.##}";
            this.SeasonVatFlatrateInput.Text = $"{season.VatFlatrate * 100:0.##}";
            this.SeasonStartInput.Text = $"{season.StartDate:dd.MM.yyyy}";
            this.SeasonEndInput.Text = $"{season.EndDate:dd.MM.yyyy}";

            // One input shows the share limit: the shared value if set, else the red one, else the
            // white one, else "0".
            this.SeasonMinKgPerShareInput.Text = season.MinKgPerShare?.ToString() ?? season.MinKgPerShareRed?.ToString() ?? season.MinKgPerShareWhite?.ToString() ?? "0";
            this.SeasonMaxKgPerShareInput.Text = season.MaxKgPerShare?.ToString() ?? season.MaxKgPerShareRed?.ToString() ?? season.MaxKgPerShareWhite?.ToString() ?? "0";
            this.SeasonPenaltyPerKgInput.Text = season.PenaltyPerKg + "";
            this.SeasonPenaltyInput.Text = season.PenaltyAmount + "";
            this.SeasonPenaltyNoneInput.Text = season.PenaltyNone + "";
            this.SeasonPenaltyPerShareInput.Text = season.PenaltyPerShareAmount + "";
            this.SeasonPenaltyPerShareNoneInput.Text = season.PenaltyPerShareNone + "";
            this.SeasonShareValueInput.Text = season.BusinessShareValue + "";

            // The currency symbol is used if present, else its code; the per-share units use the
            // suffix "/GA".
            var unit = season.Currency.Symbol ?? season.Currency.Code;
            this.SeasonModifierAbsInput.Unit = unit + "/kg";
            this.SeasonPenaltyPerKgInput.Unit = unit + "/kg";
            this.SeasonPenaltyInput.Unit = unit;
            this.SeasonPenaltyNoneInput.Unit = unit;
            this.SeasonPenaltyPerShareInput.Unit = unit + "/GA";
            this.SeasonPenaltyPerShareNoneInput.Unit = unit + "/GA";
            this.SeasonShareValueInput.Unit = unit + "/GA";
            this.AreaCommitmentTypePenaltyPerKgInput.Unit = unit + "/kg";
            this.AreaCommitmentTypePenaltyInput.Unit = unit;
            this.AreaCommitmentTypePenaltyNoneInput.Unit = unit;
        } else {
            this.SeasonModifierList.ItemsSource = null;
            this.SeasonMaxKgPerHaInput.Text = "";
            this.SeasonVatNormalInput.Text = "";
            this.SeasonVatFlatrateInput.Text = "";
            this.SeasonStartInput.Text = "";
            this.SeasonEndInput.Text = "";
            this.SeasonMinKgPerShareInput.Text = "";
            this.SeasonMaxKgPerShareInput.Text = "";
            this.SeasonPenaltyPerKgInput.Text = "";
            this.SeasonPenaltyInput.Text = "";
            this.SeasonPenaltyNoneInput.Text = "";
            this.SeasonPenaltyPerShareInput.Text = "";
            this.SeasonPenaltyPerShareNoneInput.Text = "";
            this.SeasonShareValueInput.Text = "";
        }
        this._seasonUpdate = false;
    }

    /// <summary>
    /// Writes the season inputs into the selected season; nothing happens outside edit mode or
    /// while the inputs are being filled by code.
    /// </summary>
    private void Season_Changed(object? sender, RoutedEventArgs? evt) {
        if (this._seasonUpdate || (!this.IsEditing && !this.IsCreating)) return;
        if (this.SeasonList.SelectedItem is not Season season) return;
        this._seasonChanged = true;
        // For yield and VAT an empty input keeps the previous value, while the optional amounts
        // below become null.
        if (this.SeasonMaxKgPerHaInput.Text.Length > 0)
            season.MaxKgPerHa = int.Parse(this.SeasonMaxKgPerHaInput.Text);
        if (this.SeasonVatNormalInput.Text.Length > 0)
            season.VatNormal = double.Parse(this.SeasonVatNormalInput.Text) / 100;
        if (this.SeasonVatFlatrateInput.Text.Length > 0)
            season.VatFlatrate = double.Parse(this.SeasonVatFlatrateInput.Text) / 100;

        // Business share mode 0 keeps one limit for all wine; any other mode splits it by colour.
        if (this.ParameterBusinessShareModeInput.SelectedIndex == 0) {
            season.MinKgPerShare = this.SeasonMinKgPerShareInput.Text.Length > 0 ? int.Parse(this.SeasonMinKgPerShareInput.Text) : null;
            season.MaxKgPerShare = this.SeasonMaxKgPerShareInput.Text.Length > 0 ? int.Parse(this.SeasonMaxKgPerShareInput.Text) : null;
            season.MinKgPerShareRed = null;
            season.MaxKgPerShareRed = null;
            season.MinKgPerShareWhite = null;
            season.MaxKgPerShareWhite = null;
        } else {
            // In split mode one input value is written to both colours: min 500 gives
            // MinKgPerShareRed = MinKgPerShareWhite = 500 and a null shared minimum.
            season.MinKgPerShare = null;
            season.MaxKgPerShare = null;
            season.MinKgPerShareRed = this.SeasonMinKgPerShareInput.Text.Length > 0 ? int.Parse(this.SeasonMinKgPerShareInput.Text) : null;
            season.MaxKgPerShareRed = this.SeasonMaxKgPerShareInput.Text.Length > 0 ? int.Parse(this.SeasonMaxKgPerShareInput.Text) : null;
            season.MinKgPerShareWhite = season.MinKgPerShareRed;
            season.MaxKgPerShareWhite = season.MaxKgPerShareRed;
        }
        // Empty inputs clear these amounts to null rather than keeping the old value.
        season.PenaltyPerKg = this.SeasonPenaltyPerKgInput.Text.Length > 0 ? decimal.Parse(this.SeasonPenaltyPerKgInput.Text) : null;
        season.PenaltyAmount = this.SeasonPenaltyInput.Text.Length > 0 ? decimal.Parse(this.SeasonPenaltyInput.Text) : null;
        season.PenaltyNone = this.SeasonPenaltyNoneInput.Text.Length > 0 ? decimal.Parse(this.SeasonPenaltyNoneInput.Text) : null;
        season.PenaltyPerShareAmount = this.SeasonPenaltyPerShareInput.Text.Length > 0 ? decimal.Parse(this.SeasonPenaltyPerShareInput.Text) : null;
        season.PenaltyPerShareNone = this.SeasonPenaltyPerShareNoneInput.Text.Length > 0 ? decimal.Parse(this.SeasonPenaltyPerShareNoneInput.Text) : null;
        season.BusinessShareValue = this.SeasonShareValueInput.Text.Length > 0 ? decimal.Parse(this.SeasonShareValueInput.Text) : null;
        this.UpdateButtons();
    }

    /// <summary>
    /// Also used for the maximum yield input; the integer check runs before the season is updated.
    /// </summary>
    private void SeasonMinMaxKgInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.InputTextChanged(sender as TextBox, Validator.CheckInteger(sender as TextBox, true, 5));
        this.Season_Changed(sender, evt);
    }

    private void SeasonVatInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.InputTextChanged(sender as TextBox, Validator.CheckDecimal(sender as TextBox, true, 2, 1));
        this.Season_Changed(sender, evt);
    }

    /// <summary>
    /// The allowed decimals of the per-kg penalty follow the season's precision, so the input is
    /// only handled while a season is selected.
    /// </summary>
    private void SeasonPenaltyPerKgInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        if (this.SeasonList.SelectedItem is not Season season) return;
        this.InputTextChanged(sender as TextBox, Validator.CheckDecimal(sender as TextBox, false, 2, season.Precision));
        this.Season_Changed(sender, evt);
    }

    /// <summary>
    /// Also handles the share value and no-delivery penalty inputs, all checked with fixed limits.
    /// </summary>
    private void SeasonPenaltyInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.InputTextChanged(sender as TextBox, Validator.CheckDecimal(sender as TextBox, false, 4, 2));
        this.Season_Changed(sender, evt);
    }

    /// <summary>
    /// Also handles the per-share no-delivery penalty; its decimals follow the season's precision
    /// like the per-kg penalty.
    /// </summary>
    private void SeasonPenaltyPerShareInput_TextChanged(object sender, TextChangedEventArgs evt) {
        if (this.SeasonList.SelectedItem is not Season season) return;
        this.InputTextChanged(sender as TextBox, Validator.CheckDecimal(sender as TextBox, false, 4, season.Precision));
        this.Season_Changed(sender, evt);
    }

    /// <summary>
    /// Creates a season with its own context and saves it at once, taking the first listed season
    /// as template.
    /// </summary>
    private async void SeasonAddButton_Click(object sender, RoutedEventArgs evt) {
        var s = this.SeasonList.ItemsSource.Cast<Season>().FirstOrDefault();
        // The new season gets the current year, or the next one if the template already has it:
        // with current year Y and a template for Y, the new season is Y + 1.
        var year = Utils.CurrentYear;
        if (year == s?.Year) year++;

        List<Currency> currs;
        // Currencies are loaded in a short-lived context before the dialog opens, so no context
        // stays open while it is shown.
        using (var ctx = new AppDbContext()) {
            currs = await ctx.Currencies.OrderBy(c => c.Code).ToListAsync();
        }

        var dlg = new NewSeasonDialog(s, currs);
        if (dlg.ShowDialog() == true) {
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                using var ctx = new AppDbContext();
                // Limits, VAT, penalties, share value and calculation mode come from the template;
                // currency and precision come from the dialog.
                ctx.Add(new Season {
                    Year = year,
                    CurrencyCode = dlg.CurrencyCode,
                    Precision = dlg.Precision,
                    MaxKgPerHa = s?.MaxKgPerHa ?? 10_000,
                    VatNormal = s?.VatNormal ?? 0.1,
                    VatFlatrate = s?.VatFlatrate ?? 0.13,
                    MinKgPerShare = s?.MinKgPerShare,
                    MaxKgPerShare = s?.MaxKgPerShare,
                    PenaltyPerKgValue = s?.PenaltyPerKgValue,
                    PenaltyAmoutValue = s?.PenaltyAmoutValue,
                    PenaltyNoneValue = s?.PenaltyNoneValue,
                    PenaltyPerShareAmountValue = s?.PenaltyPerShareAmountValue,
                    PenaltyPerShareNoneValue = s?.PenaltyPerShareNoneValue,
                    BusinessShareValueValue = s?.BusinessShareValueValue,
                    CalcMode = s?.CalcMode ?? 0,
                });
                // Modifiers are only copied when a template exists and the dialog asks for it.
                if (s != null && dlg.CopyModifiers) {
                    // Stored absolute values are rescaled to the new precision: from precision 2
                    // to 4 the factor is 100, so 150 becomes 15000; from 4 to 2 the divisor is
                    // 100, so 15000 becomes 150.
                    var mult = dlg.Precision > s.Precision ? (int)Math.Pow(10, dlg.Precision - s.Precision) : 1;
                    var div = dlg.Precision < s.Precision ? (int)Math.Pow(10, s.Precision - dlg.Precision) : 1;
                    ctx.AddRange(s.Modifiers.Select(m => new Modifier {
                        Year = year,
                        ModId = m.ModId,
                        Ordering = m.Ordering,
                        Name = m.Name,
                        AbsValue = m.AbsValue * mult / div,
                        RelValue = m.RelValue,
                        IsActive = m.IsActive,
                        IsRedacted = m.IsRedacted
                    }));
                }
                await ctx.SaveChangesAsync();
            } catch (Exception ex) {
                InteractionService.ShowDbException("Saison anlegen", ex);
            }
            App.HintContextChange();
            Mouse.OverrideCursor = null;

            // Selects the first entry of the season list.
            this.SeasonList.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Deletes the selected season after confirmation, saving at once with its own context.
    /// </summary>
    private async void SeasonRemoveButton_Click(object sender, RoutedEventArgs evt) {
        if (this.SeasonList.SelectedItem is not Season season) return;
        if (InteractionService.AskContinue("Saison löschen", $"Soll die Saison {season.Year} wirklich unwiderruflich gelöscht werden?")) {
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                using var ctx = new AppDbContext();
                // The season comes from another context; Remove attaches it here and marks it for
                // deletion.
                ctx.Remove(season);
                await ctx.SaveChangesAsync();
            } catch (Exception ex) { 
                InteractionService.ShowDbException("Saison löschen", ex);
            }
            App.HintContextChange();
            Mouse.OverrideCursor = null;
        }
    }
    #endregion
    #region WineAttributes

    /// <summary>
    /// Maps each attribute id loaded for editing to its current id, or to null once deleted.
    /// </summary>
    private Dictionary<string, string?>? _attrs = null;
    /// <summary>
    /// Maps each loaded attribute instance to its loaded id; instances missing here were added
    /// during this edit.
    /// </summary>
    private Dictionary<WineAttr, string>? _attrIds = null;
    private ObservableCollection<WineAttr>? _attrList = null;
    /// <summary>
    /// Set by attribute edits, adds and deletes; once true it stays true until FinishEditing or
    /// Reset clears it.
    /// </summary>
    private bool _attrChanged = false;
    private bool _attrUpdate = false;

    /// <summary>
    /// Builds the attribute working copy in the same way as the modifiers, inactive attributes
    /// included.
    /// </summary>
    private async Task WineAttributesInitEditing(AppDbContext ctx) {
        this._attrList = new(await ctx.FetchWineAttributes().ToListAsync());
        this._attrs = this._attrList.ToDictionary(a => a.AttrId, a => a.AttrId);
        this._attrIds = this._attrList.ToDictionary(a => a, a => a.AttrId);
        ControlUtils.RenewItemsSource(this.WineAttributeList, this._attrList);
        this.WineAttributeList_SelectionChanged(null, null);
    }

    /// <summary>
    /// Reloads the attribute list from the database and drops the working copy.
    /// </summary>
    private async Task WineAttributesFinishEditing(AppDbContext ctx) {
        ControlUtils.RenewItemsSource(this.WineAttributeList, await ctx.FetchWineAttributes().ToListAsync());
        this._attrList = null;
        this._attrs = null;
        this._attrIds = null;
        this._attrChanged = false;
        this.WineAttributeAddButton.IsEnabled = false;
        this.WineAttributeDeleteButton.IsEnabled = false;
    }

    /// <summary>
    /// Applies the attribute working copy: delete, update under loaded ids, rename in SQL including
    /// dependent data, then add new rows.
    /// </summary>
    private async Task WineAttributesSave(AppDbContext ctx) {
        if (!this._attrChanged || this._attrList == null || this._attrs == null || this._attrIds == null) return;

        var deleteAttrIds = this._attrs.Where(a => a.Value == null).Select(a => a.Key).ToList();
        // Runs at once in the database inside the open transaction, before the updates below.
        await ctx.WineAttributes.Where(a => deleteAttrIds.Contains(a.AttrId)).ExecuteDeleteAsync();

        // Key values cannot change on tracked entities, so each attribute is saved under its
        // loaded id and renamed by SQL afterwards.
        ctx.UpdateRange(this._attrList.Where(this._attrIds.ContainsKey).Select(a => {
            a.AttrId = this._attrIds[a];
            ctx.Entry(a).State = EntityState.Modified;
            return a;
        }));
        await ctx.SaveChangesAsync();

        // Runs for every surviving attribute, also those not renamed, where the statements change
        // nothing.
        foreach (var (old, attrid) in this._attrs.Where(a => a.Value != null)!) {
            await ctx.Database.ExecuteSqlAsync($"UPDATE wine_attribute SET attrid = {attrid} WHERE attrid = {old}");
            // Rebuilds the ids of commitment types that now carry the new attribute id from sort
            // id, attribute id and disc, with null parts counted as empty.
            await ctx.Database.ExecuteSqlAsync($"UPDATE area_commitment_type SET vtrgid = (sortid || COALESCE(attrid, '') || COALESCE(disc, '')) WHERE attrid = {attrid}");
            // Payment variant data is text, so the attribute id is replaced where it follows "/"
            // and precedes a quote or "-": renaming "B" to "K" turns "/B\"" into "/K\"" and "/B-"
            // into "/K-".
            await ctx.Database.ExecuteSqlAsync($"UPDATE payment_variant SET data = REPLACE(REPLACE(data, {"/" + old + "\""}, {"/" + attrid + "\""}), {"/" + old + "-"}, {"/" + attrid + "-"})");
        }

        // New attributes are added last, after deletes and renames have run.
        ctx.AddRange(this._attrList.Where(a => !this._attrIds.ContainsKey(a) && a.AttrId != null));
        await ctx.SaveChangesAsync();
    }

    /// <summary>
    /// Shows the selected attribute in the detail inputs, or resets them when nothing is selected.
    /// </summary>
    private void WineAttributeList_SelectionChanged(object? sender, SelectionChangedEventArgs? evt) {
        this.UpdateButtons();
        this._attrUpdate = true;
        if (this.WineAttributeList.SelectedItem is not WineAttr att) {
            this.WineAttributeIdInput.Text = "";
            this.WineAttributeNameInput.Text = "";
            this.WineAttributeActiveInput.IsChecked = false;
            // Index 0 is the "- Keine -" placeholder inserted in OnRenewContext, so no level is
            // shown.
            this.WineAttributeMinQualityLevelInput.SelectedIndex = 0;
            this.WineAttributeMaxQualityLevelInput.SelectedIndex = 0;
            this.WineAttributeMaxKgPerHaInput.Text = "";
            this.WineAttributeStrictInput.IsChecked = false;
            this.WineAttributeFillLowerInput.SelectedItem = null;
        } else {
            this.WineAttributeIdInput.Text = att.AttrId;
            this.WineAttributeNameInput.Text = att.Name;
            this.WineAttributeActiveInput.IsChecked = att.IsActive;
            // A null level id selects no entry, so SelectItemWithPk decides what is shown for an
            // attribute without a limit.
            ControlUtils.SelectItemWithPk(this.WineAttributeMinQualityLevelInput, att.MinQualId);
            ControlUtils.SelectItemWithPk(this.WineAttributeMaxQualityLevelInput, att.MaxQualId);
            this.WineAttributeMaxKgPerHaInput.Text = att.MaxKgPerHa?.ToString() ?? "";
            this.WineAttributeStrictInput.IsChecked = att.IsStrict;
            // FillLower is used directly as the index of the two fill-lower choices.
            this.WineAttributeFillLowerInput.SelectedIndex = att.FillLower;
        }
        this._attrUpdate = false;
    }

    /// <summary>
    /// Appends a new empty attribute and selects it, so its detail inputs are filled in next.
    /// </summary>
    private void WineAttributeAddButton_Click(object sender, RoutedEventArgs evt) {
        if (this._attrList == null) return;
        this._attrChanged = true;
        var @new = new WineAttr {
            AttrId = "",
            Name = "",
        };
        this._attrList.Add(@new);
        this.WineAttributeList.SelectedItem = @new;
        this.UpdateButtons();
    }

    /// <summary>
    /// Removes the selected attribute and marks its id for deletion on save; the selection moves as
    /// with modifiers.
    /// </summary>
    private void WineAttributeDeleteButton_Click(object sender, RoutedEventArgs evt) {
        if (this._attrList == null || this._attrs == null) return;
        this._attrChanged = true;
        var i = this.WineAttributeList.SelectedIndex;
        var attr = this._attrList[i];
        this._attrs[this._attrIds?.GetValueOrDefault(attr) ?? attr.AttrId] = null;
        this._attrList.RemoveAt(i);
        this.WineAttributeList.SelectedIndex = i < this._attrList.Count ? i : i - 1;
        this.UpdateButtons();
    }

    /// <summary>
    /// Writes the attribute detail inputs into the selected attribute and records its new id
    /// against the loaded one.
    /// </summary>
    private void WineAttribute_Changed(object? sender, RoutedEventArgs? evt) {
        if (this._attrUpdate || (!this.IsEditing && !this.IsCreating)) return;
        if (this.WineAttributeList.SelectedItem is not WineAttr att || this._attrs == null || this._attrIds == null) return;
        // The flag becomes true if it already was or if any input differs from the attribute; an
        // unchanged event leaves it false, and an earlier change is never cleared here.
        this._attrChanged = !(!this._attrChanged
            && this.WineAttributeIdInput.Text == att.AttrId
            && this.WineAttributeNameInput.Text == att.Name
            && this.WineAttributeActiveInput.IsChecked == att.IsActive
            && this.WineAttributeMinQualityLevelInput.SelectedItem as WineQualLevel == att.MinQualityLevel
            && this.WineAttributeMaxQualityLevelInput.SelectedItem as WineQualLevel == att.MaxQualityLevel
            && this.WineAttributeMaxKgPerHaInput.Text == att.MaxKgPerHa?.ToString()
            && this.WineAttributeStrictInput.IsChecked == att.IsStrict
            && this.WineAttributeFillLowerInput.SelectedIndex == att.FillLower);
        // Null for an attribute added in this edit, which then has no entry in the id map.
        var key = this._attrIds.GetValueOrDefault(att);
        var id = this.WineAttributeIdInput.Text;
        if (key != null) this._attrs[key] = id;
        att.AttrId = id;
        att.Name = this.WineAttributeNameInput.Text ?? "";
        att.IsActive = this.WineAttributeActiveInput.IsChecked == true;
        // The "- Keine -" placeholder is not a WineQualLevel, so it stores a null level.
        att.MinQualId = (this.WineAttributeMinQualityLevelInput.SelectedItem as WineQualLevel)?.QualId;
        att.MaxQualId = (this.WineAttributeMaxQualityLevelInput.SelectedItem as WineQualLevel)?.QualId;
        // Empty text clears the limit; other text is parsed after
        // WineAttributeMaxKgPerHaInput_TextChanged has checked it.
        att.MaxKgPerHa = this.WineAttributeMaxKgPerHaInput.Text.Length > 0 ? int.Parse(this.WineAttributeMaxKgPerHaInput.Text) : null;
        att.IsStrict = this.WineAttributeStrictInput.IsChecked == true;
        att.FillLower = this.WineAttributeFillLowerInput.SelectedIndex;
        CollectionViewSource.GetDefaultView(this._attrList).Refresh();
        CollectionViewSource.GetDefaultView(this._attrList).Refresh();
        this.UpdateButtons();
    }

    /// <summary>
    /// The upper-case handler runs first, then the attribute takes the resulting text.
    /// </summary>
    private void WineAttributeIdInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.UpperCaseInput_TextChanged(sender, evt);
        this.WineAttribute_Changed(sender, evt);
    }

    /// <summary>
    /// The integer check runs before the value is written.
    /// </summary>
    private void WineAttributeMaxKgPerHaInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.InputTextChanged(sender as TextBox, Validator.CheckInteger(sender as TextBox, false, 5));
        this.WineAttribute_Changed(sender, evt);
    }

    /// <summary>
    /// Shows the fill-lower choice only for strict attributes, then records the change.
    /// </summary>
    private void WineAttributeStrictInput_Changed(object? sender, RoutedEventArgs? evt) {
        this.WineAttributeFillLowerInput.Visibility = this.WineAttributeStrictInput.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        this.WineAttributeFillLowerLabel.Visibility = this.WineAttributeFillLowerInput.Visibility;
        this.WineAttribute_Changed(sender, evt);
    }
    #endregion
    #region WineCultivations

    /// <summary>
    /// Maps each cultivation id loaded for editing to its current id, or to null once deleted.
    /// </summary>
    private Dictionary<string, string?>? _cults = null;
    /// <summary>
    /// Maps each loaded cultivation instance to its loaded id; instances missing here were added
    /// during this edit.
    /// </summary>
    private Dictionary<WineCult, string>? _cultIds = null;
    private ObservableCollection<WineCult>? _cultList = null;
    /// <summary>
    /// Set by cultivation edits, adds and deletes; cleared by FinishEditing and Reset.
    /// </summary>
    private bool _cultChanged = false;
    private bool _cultUpdate = false;

    /// <summary>
    /// Builds the cultivation working copy the same way as for attributes.
    /// </summary>
    private async Task WineCultivationsInitEditing(AppDbContext ctx) {
        this._cultList = new(await ctx.FetchWineCultivations().ToListAsync());
        this._cults = this._cultList.ToDictionary(c => c.CultId, c => c.CultId);
        this._cultIds = this._cultList.ToDictionary(c => c, c => c.CultId);
        ControlUtils.RenewItemsSource(this.WineCultivationList, this._cultList);
        this.WineCultivationList_SelectionChanged(null, null);
    }

    /// <summary>
    /// Reloads the cultivation list from the database and drops the working copy.
    /// </summary>
    private async Task WineCultivationsFinishEditing(AppDbContext ctx) {
        ControlUtils.RenewItemsSource(this.WineCultivationList, await ctx.FetchWineCultivations().ToListAsync());
        this._cultList = null;
        this._cults = null;
        this._cultIds = null;
        this._cultChanged = false;
        this.WineCultivationAddButton.IsEnabled = false;
        this.WineCultivationDeleteButton.IsEnabled = false;
    }

    /// <summary>
    /// Applies the cultivation working copy in the same four steps as for attributes.
    /// </summary>
    private async Task WineCultivationsSave(AppDbContext ctx) {
        if (!this._cultChanged || this._cultList == null || this._cults == null || this._cultIds == null) return;

        var deleteCultIds = this._cults.Where(c => c.Value == null).Select(c => c.Key).ToList();
        await ctx.WineCultivations.Where(c => deleteCultIds.Contains(c.CultId)).ExecuteDeleteAsync();

        // Saved under the loaded id first, since key values cannot change on tracked entities.
        ctx.UpdateRange(this._cultList.Where(this._cultIds.ContainsKey).Select(c => {
            c.CultId = this._cultIds[c];
            ctx.Entry(c).State = EntityState.Modified;
            return c;
        }));
        await ctx.SaveChangesAsync();

        // Runs for every surviving cultivation; for unchanged ids the statements change nothing.
        foreach (var (old, cultid) in this._cults.Where(c => c.Value != null)!) {
            await ctx.Database.ExecuteSqlAsync($"UPDATE wine_cultivation SET cultid = {cultid} WHERE cultid = {old}");
            // In payment variant data the cultivation id follows "-" and precedes a quote:
            // renaming "X" to "Y" turns "-X\"" into "-Y\"".
            await ctx.Database.ExecuteSqlAsync($"UPDATE payment_variant SET data = REPLACE(data, {"-" + old + "\""}, {"-" + cultid + "\""})");
        }

        // New cultivations are added last, after deletes and renames have run.
        ctx.AddRange(this._cultList.Where(c => !this._cultIds.ContainsKey(c) && c.CultId != null));
        await ctx.SaveChangesAsync();
    }

    /// <summary>
    /// Shows the selected cultivation in the detail inputs, or clears them when nothing is
    /// selected.
    /// </summary>
    private void WineCultivationList_SelectionChanged(object? sender, SelectionChangedEventArgs? evt) {
        this.UpdateButtons();
        this._cultUpdate = true;
        if (this.WineCultivationList.SelectedItem is not WineCult cult) {
            this.WineCultivationIdInput.Text = "";
            this.WineCultivationNameInput.Text = "";
            this.WineCultivationDescriptionInput.Text = "";
            this.WineCultivationOrganicInput.IsChecked = false;
        } else {
            this.WineCultivationIdInput.Text = cult.CultId;
            this.WineCultivationNameInput.Text = cult.Name;
            this.WineCultivationDescriptionInput.Text = cult.Description;
            this.WineCultivationOrganicInput.IsChecked = cult.IsOrganic;
        }
        this._cultUpdate = false;
    }

    /// <summary>
    /// Appends a new empty cultivation and selects it for editing.
    /// </summary>
    private void WineCultivationAddButton_Click(object sender, RoutedEventArgs evt) {
        if (this._cultList == null) return;
        this._cultChanged = true;
        var @new = new WineCult {
            CultId = "",
            Name = "",
        };
        this._cultList.Add(@new);
        this.WineCultivationList.SelectedItem = @new;
        this.UpdateButtons();
    }

    /// <summary>
    /// Removes the selected cultivation and marks its id for deletion on save.
    /// </summary>
    private void WineCultivationDeleteButton_Click(object sender, RoutedEventArgs evt) {
        if (this._cultList == null || this._cults == null) return;
        this._cultChanged = true;
        var i = this.WineCultivationList.SelectedIndex;
        var cult = this._cultList[i];
        this._cults[this._cultIds?.GetValueOrDefault(cult) ?? cult.CultId] = null;
        this._cultList.RemoveAt(i);
        this.WineCultivationList.SelectedIndex = i < this._cultList.Count ? i : i - 1;
        this.UpdateButtons();
    }

    /// <summary>
    /// Writes the cultivation detail inputs into the selected cultivation and records its new id
    /// against the loaded one.
    /// </summary>
    private void WineCultivation_Changed(object? sender, RoutedEventArgs? evt) {
        if (this._cultUpdate || (!this.IsEditing && !this.IsCreating)) return;
        if (this.WineCultivationList.SelectedItem is not WineCult cult || this._cults == null || this._cultIds == null) return;
        // The flag becomes true if it already was or if any input differs; a null description
        // compares as empty text.
        this._cultChanged = !(!this._cultChanged
            && this.WineCultivationIdInput.Text == cult.CultId
            && this.WineCultivationNameInput.Text == cult.Name
            && this.WineCultivationDescriptionInput.Text == (cult.Description ?? "")
            && this.WineCultivationOrganicInput.IsChecked == cult.IsOrganic);
        var key = this._cultIds.GetValueOrDefault(cult);
        var id = this.WineCultivationIdInput.Text ?? "";
        if (key != null) this._cults[key] = id;
        cult.CultId = id;
        cult.Name = this.WineCultivationNameInput.Text ?? "";
        cult.Description = this.WineCultivationDescriptionInput.Text ?? "";
        cult.IsOrganic = this.WineCultivationOrganicInput.IsChecked == true;
        // A blank description is stored as null, which the comparison above treats as equal to an
        // empty input.
        if (string.IsNullOrWhiteSpace(cult.Description))
            cult.Description = null;
        CollectionViewSource.GetDefaultView(this._cultList).Refresh();
        this.UpdateButtons();
    }

    private void WineCultivationIdInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.UpperCaseInput_TextChanged(sender, evt);
        this.WineCultivation_Changed(sender, evt);
    }
    #endregion
    #region AreaCommitmentTypes

    /// <summary>
    /// Maps each commitment type id loaded for editing to its current id, or to null once deleted.
    /// </summary>
    private Dictionary<string, string?>? _acts = null;
    /// <summary>
    /// Maps each loaded commitment type instance to its loaded id; instances missing here were
    /// added during this edit.
    /// </summary>
    private Dictionary<AreaCmtType, string>? _actIds = null;
    private ObservableCollection<AreaCmtType>? _actList = null;
    /// <summary>
    /// Set by any commitment type edit, add or delete; cleared by FinishEditing.
    /// </summary>
    private bool _actChanged = false;
    private bool _actUpdate = false;

    /// <summary>
    /// Builds the commitment type working copy ordered by id, the same order as in OnRenewContext.
    /// </summary>
    private async Task AreaCommitmentTypesInitEditing(AppDbContext ctx) {
        this._actList = new(await ctx.AreaCommitmentTypes.OrderBy(v => v.VtrgId).ToListAsync());
        this._acts = this._actList.ToDictionary(v => v.VtrgId, v => v.VtrgId);
        this._actIds = this._actList.ToDictionary(v => v, v => v.VtrgId);
        ControlUtils.RenewItemsSource(this.AreaCommitmentTypeList, this._actList);
        this.AreaCommitmentTypeList_SelectionChanged(null, null);
    }

    /// <summary>
    /// Reloads the types with their variety and attribute loaded alongside, and drops the working
    /// copy.
    /// </summary>
    private async Task AreaCommitmentTypesFinishEditing(AppDbContext ctx) {
        ControlUtils.RenewItemsSource(this.AreaCommitmentTypeList, await ctx.AreaCommitmentTypes.OrderBy(t => t.VtrgId).Include(t => t.WineVar).Include(t => t.WineAttr).ToListAsync());
        this._actList = null;
        this._acts = null;
        this._actIds = null;
        this._actChanged = false;
        this.AreaCommitmentTypeAddButton.IsEnabled = false;
        this.AreaCommitmentTypeDeleteButton.IsEnabled = false;
    }

    /// <summary>
    /// Applies the commitment type working copy in the same order as the other sections.
    /// </summary>
    private async Task AreaCommitmentTypesSave(AppDbContext ctx) {
        if (!this._actChanged || this._actList == null || this._acts == null || this._actIds == null) return;

        var delete = this._acts.Where(a => a.Value == null).Select(a => a.Key).ToList();
        await ctx.AreaCommitmentTypes.Where(v => delete.Contains(v.VtrgId)).ExecuteDeleteAsync();

        // Saved under the loaded id first, since key values cannot change on tracked entities.
        ctx.UpdateRange(this._actList.Where(this._actIds.ContainsKey).Select(t => {
            t.VtrgId = this._actIds[t];
            ctx.Entry(t).State = EntityState.Modified;
            return t;
        }));
        await ctx.SaveChangesAsync();

        // Only ids that actually changed are renamed.
        foreach (var (old, vtrgid) in this._acts.Where(a => a.Value != null && a.Key != a.Value)!) {
            await ctx.Database.ExecuteSqlAsync($"UPDATE area_commitment_type SET vtrgid = {vtrgid} WHERE vtrgid = {old}");
        }

        // New commitment types are added last, after deletes and renames.
        ctx.AddRange(this._actList.Where(t => !this._actIds.ContainsKey(t) && t.VtrgId != null));
        await ctx.SaveChangesAsync();
    }

    /// <summary>
    /// Shows the selected commitment type in the detail inputs, or clears them when nothing is
    /// selected.
    /// </summary>
    private void AreaCommitmentTypeList_SelectionChanged(object? sender, SelectionChangedEventArgs? evt) {
        this.UpdateButtons();
        this._actUpdate = true;
        if (this.AreaCommitmentTypeList.SelectedItem is not AreaCmtType act) {
            this.AreaCommitmentTypeIdInput.Text = "";
            this.AreaCommitmentTypeWineVariantInput.SelectedItem = null;
            this.AreaCommitmentTypeWineAttributeInput.SelectedItem = null;
            this.AreaCommitmentTypeMinKgPerHaInput.Text = "";
            this.AreaCommitmentTypePenaltyPerKgInput.Text = "";
            this.AreaCommitmentTypePenaltyInput.Text = "";
            this.AreaCommitmentTypePenaltyNoneInput.Text = "";
        } else {
            // The id shown is built from sort id and attribute id, the same way
            // AreaCommitmentType_Changed builds it.
            this.AreaCommitmentTypeIdInput.Text = act.SortId + act.AttrId;
            ControlUtils.SelectItemWithPk(this.AreaCommitmentTypeWineVariantInput, act.SortId);
            ControlUtils.SelectItemWithPk(this.AreaCommitmentTypeWineAttributeInput, act.AttrId);
            this.AreaCommitmentTypeMinKgPerHaInput.Text = $"{act.MinKgPerHa}";
            this.AreaCommitmentTypePenaltyPerKgInput.Text = $"{act.PenaltyPerKg}";
            this.AreaCommitmentTypePenaltyInput.Text = $"{act.PenaltyAmount}";
            this.AreaCommitmentTypePenaltyNoneInput.Text = $"{act.PenaltyNone}";
        }
        this._actUpdate = false;
    }

    /// <summary>
    /// Appends a new commitment type with empty id and sort id and selects it.
    /// </summary>
    private void AreaCommitmentTypeAddButton_Click(object sender, RoutedEventArgs evt) {
        if (this._actList == null) return;
        this._actChanged = true;
        var act = new AreaCmtType {
            VtrgId = "",
            SortId = "",
        };
        this._actList.Add(act);
        this.AreaCommitmentTypeList.SelectedItem = act;
        this.UpdateButtons();
    }

    /// <summary>
    /// Removes the selected commitment type and marks its id for deletion on save.
    /// </summary>
    private void AreaCommitmentTypeDeleteButton_Click(object sender, RoutedEventArgs evt) {
        if (this._actList == null || this._acts == null) return;
        this._actChanged = true;
        var i = this.AreaCommitmentTypeList.SelectedIndex;
        var act = this._actList[i];
        this._acts[this._actIds?.GetValueOrDefault(act) ?? act.VtrgId] = null;
        this._actList.RemoveAt(i);
        this.AreaCommitmentTypeList.SelectedIndex = i < this._actList.Count ? i : i - 1;
        this.UpdateButtons();
    }

    /// <summary>
    /// Derives the commitment type id from the chosen variety and attribute and writes all inputs
    /// into the selected type.
    /// </summary>
    private void AreaCommitmentType_Changed(object sender, RoutedEventArgs evt) {
        if (this._actUpdate || ((!this.IsEditing && !this.IsCreating) ||
            this.AreaCommitmentTypeList.SelectedItem is not AreaCmtType act ||
            this._acts == null || this._actIds == null))
            return;
        this._actChanged = true;

        var vt = this.AreaCommitmentTypeWineVariantInput.SelectedItem as WineVar;
        var at = this.AreaCommitmentTypeWineAttributeInput.SelectedItem as WineAttr;
        // The id is the variety's sort id followed by the attribute id: sort id "GV" with
        // attribute "B" gives "GVB", and with the blank attribute just "GV".
        this.AreaCommitmentTypeIdInput.Text = vt?.SortId + at?.AttrId;

        var key = this._actIds.GetValueOrDefault(act);
        var actid = this.AreaCommitmentTypeIdInput.Text;
        // Records the derived id against the loaded one, so a changed variety or attribute becomes
        // a rename on save.
        if (key != null) this._acts[key] = actid;
        
        act.VtrgId = actid;
        // With no variety chosen the sort id becomes empty rather than null.
        act.SortId = vt?.SortId ?? "";
        act.AttrId = at?.AttrId;

        // Empty inputs clear these values to null; other text has already passed the input checks.
        act.MinKgPerHa = this.AreaCommitmentTypeMinKgPerHaInput.Text.Length > 0 ? int.Parse(this.AreaCommitmentTypeMinKgPerHaInput.Text) : null;
        act.PenaltyPerKg = this.AreaCommitmentTypePenaltyPerKgInput.Text.Length > 0 ? decimal.Parse(this.AreaCommitmentTypePenaltyPerKgInput.Text) : null;
        act.PenaltyAmount = this.AreaCommitmentTypePenaltyInput.Text.Length > 0 ? decimal.Parse(this.AreaCommitmentTypePenaltyInput.Text) : null;
        act.PenaltyNone = this.AreaCommitmentTypePenaltyNoneInput.Text.Length > 0 ? decimal.Parse(this.AreaCommitmentTypePenaltyNoneInput.Text) : null;

        // Refreshes the list view so the list box shows the new id.
        CollectionViewSource.GetDefaultView(this._actList).Refresh();
        this.UpdateButtons();
    }

    private void AreaCommitmentTypeIdInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.UpperCaseInput_TextChanged(sender, evt);
        this.AreaCommitmentType_Changed(sender, evt);
    }

    private void AreaCommitmentTypeMinKgPerHa_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.InputTextChanged(sender as TextBox, Validator.CheckInteger(sender as TextBox, false, 5));
        this.AreaCommitmentType_Changed(sender, evt);
    }

    /// <summary>
    /// The allowed decimals of the per-kg penalty follow the selected season's precision, so the
    /// input is only handled while a season is selected.
    /// </summary>
    private void AreaCommitmentTypePenaltyPerKgInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        if (this.SeasonList.SelectedItem is not Season season) return;
        this.InputTextChanged(sender as TextBox, Validator.CheckDecimal(sender as TextBox, false, 2, season.Precision));
        this.AreaCommitmentType_Changed(sender, evt);
    }

    /// <summary>
    /// Also handles the no-delivery penalty input, both with fixed decimal limits.
    /// </summary>
    private void AreaCommitmentTypePenaltyInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.InputTextChanged(sender as TextBox, Validator.CheckDecimal(sender as TextBox, false, 4, 2));
        this.AreaCommitmentType_Changed(sender, evt);
    }
    #endregion
    #region Branches

    /// <summary>
    /// Maps each branch id loaded for editing to its current id, or to null once deleted.
    /// </summary>
    private Dictionary<string, string?>? _branches = null;
    /// <summary>
    /// Maps each loaded branch instance to its loaded id; instances missing here were added during
    /// this edit.
    /// </summary>
    private Dictionary<Branch, string>? _branchIds = null;
    private ObservableCollection<Branch>? _branchList = null;
    /// <summary>
    /// Set by branch edits, adds and deletes; once true it stays true until FinishEditing or Reset
    /// clears it.
    /// </summary>
    private bool _branchChanged = false;
    private bool _branchUpdate = false;

    /// <summary>
    /// Builds the branch working copy from the full branch list.
    /// </summary>
    private async Task BranchesInitEditing(AppDbContext ctx) {
        this._branchList = new(await ctx.FetchBranches(fullList: true).ToListAsync());
        this._branches = this._branchList.ToDictionary(b => b.ZwstId, b => b.ZwstId);
        this._branchIds = this._branchList.ToDictionary(b => b, b => b.ZwstId);
        ControlUtils.RenewItemsSource(this.BranchList, this._branchList);
        this.BranchList_SelectionChanged(null, null);
    }

    /// <summary>
    /// Reloads the branch list from the database and drops the working copy.
    /// </summary>
    private async Task BranchesFinishEditing(AppDbContext ctx) {
        ControlUtils.RenewItemsSource(this.BranchList, await ctx.FetchBranches(fullList: true).ToListAsync());
        this._branchList = null;
        this._branches = null;
        this._branchIds = null;
        this._branchChanged = false;
        this.BranchAddButton.IsEnabled = false;
        this.BranchDeleteButton.IsEnabled = false;
    }

    /// <summary>
    /// Applies the branch working copy: delete, update under loaded ids, rename changed ids in SQL,
    /// then add new branches.
    /// </summary>
    private async Task BranchesSave(AppDbContext ctx) {
        if (!this._branchChanged || this._branchList == null || this._branches == null || this._branchIds == null) return;

        var deleteZwstIds = this._branches.Where(b => b.Value == null).Select(b => b.Key).ToList();
        await ctx.Branches.Where(b => deleteZwstIds.Contains(b.ZwstId)).ExecuteDeleteAsync();

        // Saved under the loaded id first, since key values cannot change on tracked entities.
        ctx.UpdateRange(this._branchList.Where(this._branchIds.ContainsKey).Select(b => {
            b.ZwstId = this._branchIds[b];
            ctx.Entry(b).State = EntityState.Modified;
            return b;
        }));
        await ctx.SaveChangesAsync();

        // Only ids that actually changed are renamed.
        foreach (var (old, zwstid) in this._branches.Where(b => b.Value != null && b.Key != b.Value)!) {
            await ctx.Database.ExecuteSqlAsync($"UPDATE branch SET zwstid = {zwstid} WHERE zwstid = {old}");
        }
        
        // New branches are added last, after deletes and renames have run.
        ctx.AddRange(this._branchList.Where(b => !this._branchIds.ContainsKey(b) && b.ZwstId != null));
        await ctx.SaveChangesAsync();
    }

    /// <summary>
    /// Shows the selected branch in the detail inputs, or clears them when nothing is selected.
    /// </summary>
    private void BranchList_SelectionChanged(object? sender, SelectionChangedEventArgs? evt) {
        this.UpdateButtons();
        this._branchUpdate = true;
        if (this.BranchList.SelectedItem is not Branch branch) {
            this.BranchIdInput.Text = "";
            this.BranchNameInput.Text = "";
            this.BranchPlzInput.Text = "";
            this.BranchAddressInput.Text = "";
            this.BranchPhoneNrInput.Text = "";
            this.BranchFaxNrInput.Text = "";
            this.BranchMobileNrInput.Text = "";
        } else {
            this.BranchIdInput.Text = branch.ZwstId;
            this.BranchNameInput.Text = branch.Name;
            // Branches without a postal destination show an empty PLZ.
            this.BranchPlzInput.Text = branch.PostalDest?.AtPlz?.Plz.ToString() ?? "";
            ControlUtils.SelectItem(this.BranchOrtInput, branch.PostalDest?.AtPlz);
            this.BranchAddressInput.Text = branch.Address;
            this.BranchPhoneNrInput.Text = branch.PhoneNr;
            this.BranchFaxNrInput.Text = branch.FaxNr;
            this.BranchMobileNrInput.Text = branch.MobileNr;
        }
        this._branchUpdate = false;
    }

    /// <summary>
    /// Appends a new branch with empty id and name and selects it for editing.
    /// </summary>
    private void BranchAddButton_Click(object sender, RoutedEventArgs evt) {
        if (this._branchList == null) return;
        this._branchChanged = true;
        var branch = new Branch {
            ZwstId = "",
            Name = "",
        };
        this._branchList.Add(branch);
        this.BranchList.SelectedItem = branch;
        this.UpdateButtons();
    }

    /// <summary>
    /// Removes the selected branch and marks its id for deletion on save.
    /// </summary>
    private void BranchDeleteButton_Click(object sender, RoutedEventArgs evt) {
        if (this._branchList == null || this._branches == null) return;
        this._branchChanged = true;
        var i = this.BranchList.SelectedIndex;
        var branch = this._branchList[i];
        this._branches[this._branchIds?.GetValueOrDefault(branch) ?? branch.ZwstId] = null;
        this._branchList.RemoveAt(i);
        this.BranchList.SelectedIndex = i < this._branchList.Count ? i : i - 1;
        this.UpdateButtons();
    }

    /// <summary>
    /// Writes the branch detail inputs into the selected branch and records its new id against the
    /// loaded one.
    /// </summary>
    private void Branch_Changed(object? sender, RoutedEventArgs? evt) {
        if (this._branchUpdate || (!this.IsEditing && !this.IsCreating)) return;
        if (this.BranchList.SelectedItem is not Branch branch || this._branches == null || this._branchIds == null) return;
        // The flag becomes true if it already was or if any input differs; missing phone numbers
        // and postal data compare as empty text.
        this._branchChanged = !(!this._branchChanged
            && this.BranchIdInput.Text == branch.ZwstId
            && this.BranchNameInput.Text == branch.Name
            && this.BranchPlzInput.Text == (branch.PostalDest?.AtPlz?.Plz.ToString() ?? "")
            && (this.BranchOrtInput.SelectedItem as AT_PlzDest)?.Okz == branch.PostalDest?.AtPlz?.Okz
            && this.BranchAddressInput.Text == branch.Address
            && this.BranchPhoneNrInput.Text == (branch.PhoneNr ?? "")
            && this.BranchFaxNrInput.Text == (branch.FaxNr ?? "")
            && this.BranchMobileNrInput.Text == (branch.MobileNr ?? ""));
        var key = this._branchIds.GetValueOrDefault(branch);
        var id = this.BranchIdInput.Text;
        if (key != null) this._branches[key] = id;
        branch.ZwstId = id;
        branch.Name = this.BranchNameInput.Text;
        branch.CountryNum = 40;
        // The postal destination comes from the chosen Ort entry; with no entry chosen it becomes
        // null.
        branch.PostalDestId = (this.BranchOrtInput.SelectedItem as AT_PlzDest)?.Id;
        branch.Address = this.BranchAddressInput.Text;
        branch.PhoneNr = this.BranchPhoneNrInput.Text;
        branch.FaxNr = this.BranchFaxNrInput.Text;
        branch.MobileNr = this.BranchMobileNrInput.Text;
        // Empty phone, fax and mobile numbers are stored as null, matching how the comparison
        // above treats them.
        if (branch.PhoneNr.Length == 0) branch.PhoneNr = null;
        if (branch.FaxNr.Length == 0) branch.FaxNr = null;
        if (branch.MobileNr.Length == 0) branch.MobileNr = null;
        CollectionViewSource.GetDefaultView(this._branchList).Refresh();
        this.UpdateButtons();
    }

    /// <summary>
    /// The base PLZ handler runs first, then the branch records the change.
    /// </summary>
    private void BranchPlzInput_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.PlzInput_TextChanged(sender, evt);
        this.Branch_Changed(sender, evt);
    }

    /// <summary>
    /// Shared by phone, fax and mobile inputs: the base phone handler runs first, then the branch
    /// takes the resulting text.
    /// </summary>
    private void BranchPhoneNr_TextChanged(object? sender, TextChangedEventArgs? evt) {
        this.PhoneNrInput_TextChanged(sender, evt);
        this.Branch_Changed(sender, evt);
    }
    #endregion
}
