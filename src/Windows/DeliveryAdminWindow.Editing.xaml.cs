/*
 * Runs the delivery and part editing workflow of the administration window. A delivery selection
 * reloads the part list, and a part selection fills the inputs. The shared IsCreating and
 * IsEditing flags decide which button group is visible, whether the inputs and search filters are
 * locked, and whether the lists can be used. Creating goes New delivery, then any number of New
 * part, then Finish; editing goes Edit, then Save, Reset or Cancel. Every save passes the selected
 * delivery and part keys to DeliveryService.UpdateDeliveryPart, calls App.HintContextChange, and
 * later awaits EnsureContextRenewed before it reselects anything.
 */
using Elwig.Documents;
using Elwig.Helpers;
using Elwig.Helpers.Weighing;
using Elwig.Models.Entities;
using Elwig.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace Elwig.Windows;

/// <summary>
/// Interaction logic for DeliveryAdminWindow.xaml
/// </summary>
public partial class DeliveryAdminWindow : AdministrationWindow
{
    /// <summary>
    /// The parts are refreshed first, so the part list and the inputs show the new delivery before
    /// the menu states are set. Document and export actions are only enabled outside edit and
    /// create mode. Email also needs SMTP to be configured, and upload needs a sync URL.
    /// </summary>
    private async void DeliveryList_SelectionChanged(object sender, SelectionChangedEventArgs evt)
    {
        await RefreshDeliveryParts();

        if (DeliveryList.SelectedItem is Delivery)
        {
            DeleteDeliveryButton.IsEnabled = true;
            Menu_DeliveryNote_Show.IsEnabled = !IsEditing && !IsCreating;
            Menu_DeliveryNote_SavePdf.IsEnabled = !IsEditing && !IsCreating;
            Menu_DeliveryNote_Print.IsEnabled = !IsEditing && !IsCreating;
            // With no member, the count is null, and null > 0 is false, so the email item stays
            // disabled.
            Menu_DeliveryNote_Email.IsEnabled = !IsEditing && !IsCreating && App.Config.Smtp != null && ViewModel.Member?.EmailAddresses.Count > 0;
            Menu_Export_ExportSelected.IsEnabled = !IsEditing && !IsCreating;
            Menu_Export_UploadSelected.IsEnabled = !IsEditing && !IsCreating && App.Config.SyncUrl != null;
        }
        else
        {
            DeleteDeliveryButton.IsEnabled = false;
            Menu_DeliveryNote_Show.IsEnabled = false;
            Menu_DeliveryNote_SavePdf.IsEnabled = false;
            Menu_DeliveryNote_Print.IsEnabled = false;
            Menu_DeliveryNote_Email.IsEnabled = false;
            Menu_Export_ExportSelected.IsEnabled = false;
            Menu_Export_UploadSelected.IsEnabled = false;
        }
    }

    /// <summary>
    /// Refills or clears the inputs for the selected part. Only a selected part allows depreciation
    /// and editing.
    /// </summary>
    private void DeliveryPartList_SelectionChanged(object sender, SelectionChangedEventArgs evt)
    {
        RefreshInputs(false);

        if (DeliveryPartList.SelectedItem is DeliveryPart p)
        {
            DepreciateButton.IsEnabled = true;
            EditDeliveryButton.IsEnabled = true;
        }
        else
        {
            DepreciateButton.IsEnabled = false;
            EditDeliveryButton.IsEnabled = false;
        }
    }

    #region Delivery edit/creation


    #region (Edit mode) Mg-Nr Eingabe

    /// <summary>
    /// Validates the typed member number and selects the matching member, or clears the selection
    /// when the number is invalid. That selection fires MemberInput_SelectionChanged, which writes
    /// ViewModel.MgNr back and can overwrite the box. The typed text and caret are saved and
    /// restored so typing goes on undisturbed.
    /// </summary>
    private void MgNrInput_TextChanged(object sender, TextChangedEventArgs evt)
    {
        var valid = InputTextChanged((TextBox)sender, Validator.CheckMgNr);
        var input = MgNrInput.Text;
        var caret = MgNrInput.CaretIndex;

        // Passing null deselects the member, and the member handler then sets ViewModel.MgNr to
        // null.
        ControlUtils.SelectItemWithPk(MemberInput, valid ? ViewModel.MgNr : null);

        MgNrInput.Text = input;
        MgNrInput.CaretIndex = caret;
    }

    /// <summary>
    /// Does the same member lookup when focus leaves the box. No text or caret restore is needed
    /// because the user is no longer typing.
    /// </summary>
    private async void MgNrInput_LostFocus(object sender, RoutedEventArgs evt)
    {
        var valid = InputLostFocus((TextBox)sender, Validator.CheckMgNr);

        ControlUtils.SelectItemWithPk(MemberInput, valid ? ViewModel.MgNr : null);
    }

    #endregion


    #region (Edit mode) Mitglieder Eingabe

    /// <summary>
    /// Copies the selected member into the view model and sets the cadastral-community input to the
    /// member's default. ComboBox_SelectionChanged is called by hand so the input state is updated
    /// for this selection made in code.
    /// </summary>
    private async void MemberInput_SelectionChanged(object sender, SelectionChangedEventArgs evt)
    {
        Member? m = MemberInput.SelectedItem as Member;
        ViewModel.MgNr = m?.MgNr;
        ViewModel.MemberAddress = m?.FullAddress;

        if (m is null)
        {
            // With no member there is no default, so the input is reset and later change checks
            // have nothing to compare against.
            UnsetDefaultValue(WineKgInput);
            WineKgInput.SelectedItem = null;
            ComboBox_SelectionChanged(WineKgInput, null);
        }
        else
        {
            if (m.DefaultKgNr.HasValue)
                ControlUtils.SelectItemWithPk(WineKgInput, m.DefaultKgNr);
            else
                WineKgInput.SelectedItem = null;
            // The member's default (or the empty selection) becomes the default value, which later
            // default and change checks compare against.
            SetDefaultValue(WineKgInput);
            ComboBox_SelectionChanged(WineKgInput, null);
        }

        // Only trigger check if not triggered by filter fill
        if (IsCreating && Mouse.OverrideCursor is null)
            await CheckOrganic(false);
    }

    #endregion


    #region Tools

    /// <summary>
    /// Finds the scale whose terminal id matches the weighing held in the view model. Only an
    /// ICommandScale can be emptied, so any other scale does nothing. So does having no terminal
    /// id, for example after a manual weighing has cleared it.
    /// </summary>
    private void EmptyScale()
    {
        var scale = App.Scales.Where(s => s.ScaleTerminalId == ViewModel.ScaleTerminalId).FirstOrDefault() as ICommandScale;
        if (scale is null) return;
        scale.Empty();
    }

    #endregion


    #region New/Edit/Delete delivery parts


    /// <summary>
    /// Saves the current part and stays in create mode so another part can be added to the same
    /// delivery. The keys of the selected delivery and part are passed, each null when nothing is
    /// selected. The three flags say whether date and time were changed and whether the time is
    /// still its default.
    /// </summary>
    private async void NewDeliveryPartButton_Click(object sender, RoutedEventArgs evt)
    {
        if (!await CheckOrganic(true)) return;

        // Buttons, the part list and the cursor are locked while saving. On failure they are all
        // restored and the inputs keep their values, so the user can correct them and retry.
        FinishButton.IsEnabled = false;
        NewDeliveryPartButton.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        DeliveryPartList.IsEnabled = false;

        DeliveryPart? dp;
        try
        {
            dp = await DeliveryService.UpdateDeliveryPart(
                ViewModel,
                (DeliveryList.SelectedItem as Delivery)?.Year,
                (DeliveryList.SelectedItem as Delivery)?.DId,
                (DeliveryPartList.SelectedItem as DeliveryPart)?.DPNr,
                InputHasChanged(DateInput),
                InputHasChanged(TimeInput),
                !InputIsNotDefault(TimeInput));

            App.HintContextChange();
        }
        catch (Exception ex)
        {
            InteractionService.ShowDbException("Lieferung aktualisieren", ex);

            FinishButton.IsEnabled = true;
            NewDeliveryPartButton.IsEnabled = true;
            Mouse.OverrideCursor = null;
            DeliveryPartList.IsEnabled = true;

            return;
        }

        // The scale is emptied only after the part was saved.
        EmptyScale();

        // Reselects the saved delivery by the returned part's keys, so that InitInputs takes over
        // its member, date and branch for the next part. The list is scrolled to its last entry.
        await EnsureContextRenewed();
        ControlUtils.SelectItemWithPk(DeliveryList, dp?.Year, dp?.DId);
        DeliveryPartList.SelectedItem = null;
        DeliveryPartList.ScrollIntoView(DeliveryPartList.ItemsSource.Cast<object>().LastOrDefault());

        InitInputs();

        Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Saves the part like NewDeliveryPartButton_Click, then ends the delivery. The note is
    /// produced in the background, and the delivery selection is cleared so InitInputs starts a
    /// fresh delivery. IsCreating is not reset here, so the window stays in create mode.
    /// </summary>
    private async void FinishButton_Click(object sender, RoutedEventArgs evt)
    {
        if (!await CheckOrganic(true)) return;

        FinishButton.IsEnabled = false;
        NewDeliveryPartButton.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        DeliveryPartList.IsEnabled = false;

        DeliveryPart dp;
        try
        {
            dp = await DeliveryService.UpdateDeliveryPart(
                ViewModel,
                (DeliveryList.SelectedItem as Delivery)?.Year,
                (DeliveryList.SelectedItem as Delivery)?.DId,
                (DeliveryPartList.SelectedItem as DeliveryPart)?.DPNr,
                InputHasChanged(DateInput),
                InputHasChanged(TimeInput),
                !InputIsNotDefault(TimeInput));

            App.HintContextChange();
        }
        catch (Exception ex)
        {
            InteractionService.ShowDbException("Lieferung aktualisieren", ex);

            FinishButton.IsEnabled = true;
            NewDeliveryPartButton.IsEnabled = true;
            Mouse.OverrideCursor = null;
            DeliveryPartList.IsEnabled = true;

            return;
        }

        EmptyScale();

        // The note is generated and printed without blocking the UI. It uses its own AppDbContext,
        // which is disposed right after generation. In debug configuration the note is shown
        // instead of printed.
        Utils.RunBackground("Lieferschein drucken", async () =>
        {
            using DeliveryNote deliveryNote = await DeliveryNote.Initialize(dp.Year, dp.DId);
            using (AppDbContext ctx = new())
                await deliveryNote.Generate(ctx);
            if (App.Config.Debug)
                deliveryNote.Show();
            else
                await deliveryNote.Print(2);
        });

        await EnsureContextRenewed();
        Mouse.OverrideCursor = null;

        DeliveryList.SelectedItem = null;
        InitInputs();
    }

    /// <summary>
    /// Asks for confirmation only when creating with unsaved changes. It then reloads the attribute
    /// list (with an empty NullItem first) and the member list.
    /// </summary>
    private async void CancelCreatingButton_Click(object sender, RoutedEventArgs evt)
    {
        if (IsCreating && HasChanged && !InteractionService.AskConfirmation("Abbrechen bestätigen", "Soll der Vorgang wirklich abgebrochen werden?"))
            return;

        using AppDbContext ctx = new();
        { // Attributes
            List<object> items = await ctx.FetchWineAttributes(true).Cast<object>().ToListAsync();
            items.Insert(0, new NullItem(""));
            ControlUtils.RenewItemsSource(AttributeInput, items, null, ControlUtils.RenewSourceDefault.First);
        }
        { // Members
            ControlUtils.RenewItemsSource(MemberInput, await ctx.FetchMembers(isCustomer: !ViewModel.IsReceipt, unfilteredInactive: true).ToListAsync());
        }

        // If no delivery has been saved yet, create mode is left completely. Otherwise only the
        // part list is re-enabled, and selecting the delivery's last part fills the inputs with
        // it.
        var del = DeliveryList.SelectedItem as Delivery;
        if (del is null)
        {
            IsCreating = false;
            IsEditing = false;
            DeliveryList.IsEnabled = true;
            DeliveryPartList.IsEnabled = true;
            DisableWeighingButtons();
            HideFinishNewPartDeliveryCancelButtons();
            ShowNewEditDeleteButtons();

            await EnsureContextRenewed();
            RefreshInputs(false);
            ClearInputStates();
            LockInputs();
            UnlockSearchInputs();
        }
        else
        {
            DeliveryPartList.IsEnabled = true;
            ControlUtils.SelectItem(DeliveryPartList, del.FilteredParts.Last());
        }
    }

    #endregion


    #region New delivery


    /// <summary>
    /// Keyboard shortcuts use the same guard as the visible button: they act only when it is shown
    /// and enabled. They pass null sender and arguments, which the handlers do not read.
    /// </summary>
    protected override void ShortcutNew()
    {
        if (!NewDeliveryButton.IsEnabled || NewDeliveryButton.Visibility != Visibility.Visible)
            return;
        NewDeliveryButton_Click(null!, null!);
    }

    /// <summary>
    /// Switches the list to today's deliveries and clears the search before creating. Only the
    /// active modifiers of the filtered season are offered. A null season is looked up as 0, and a
    /// season with no entry yields an empty list.
    /// </summary>
    private async void NewDeliveryButton_Click(object sender, RoutedEventArgs evt)
    {
        ViewModel.FilterTodayOnly = true;
        ViewModel.SearchQuery = "";

        using AppDbContext ctx = new();
        { // Attributes
            List<object> items = await ctx.FetchWineAttributes().Cast<object>().ToListAsync();
            items.Insert(0, new NullItem(""));
            ControlUtils.RenewItemsSource(AttributeInput, items, null, ControlUtils.RenewSourceDefault.First);
        }
        { // Modifiers
            ControlUtils.RenewItemsSource(ModifiersInput, Modifiers.GetValueOrDefault(ViewModel.FilterSeason ?? 0, []).Where(m => m.IsActive).ToList());
        }
        { // Members
            ControlUtils.RenewItemsSource(MemberInput, await ctx.FetchMembers(isCustomer: !ViewModel.IsReceipt, unfilteredInactive: true).ToListAsync());
        }

        // Lists are disabled and weighing is enabled before the inputs are initialised.
        IsCreating = true;
        DeliveryList.IsEnabled = false;
        DeliveryPartList.IsEnabled = false;

        EnableWeighingButtons();

        // Clearing the delivery selection makes InitInputs take its new-delivery branch and
        // generate a delivery note number.
        DeliveryList.SelectedItem = null;
        HideNewEditDeleteButtons();
        UnlockInputs();
        InitInputs();
        ShowFinishNewPartDeliveryCancelButtons();
        LockSearchInputs();
    }

    #endregion


    #region Depreciate delivery

    /// <summary>
    /// The dialog returns null when cancelled. A null code depreciates the chosen parts in place. A
    /// code of only ASCII digits is read as a member number, so "123" splits the parts off to
    /// member 123. Any other code is passed as a delivery note number to move the parts into. After
    /// a split, the resulting delivery is selected.
    /// </summary>
    private async void DepreciateButton_Click(object sender, RoutedEventArgs evt)
    {
        Delivery? del = DeliveryList.SelectedItem as Delivery;
        if (del is null) return;

        var options = Utils.ShowDeliverySplittingDialog(del);
        if (options is null) return;

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var (code, parts) = options.Value;
            if (code is null)
                await DeliveryService.DepreciateDelivery(del.Year, del.DId, parts!);
            else if (code.All(char.IsAsciiDigit))
            {
                var del2 = await DeliveryService.SplitDeliveryToMember(del.Year, del.DId, parts!, int.Parse(code));
                await Task.Delay(500);
                ControlUtils.SelectItemWithPk(DeliveryList, del2!.Year, del2.DId);
            }
            else
            {
                var del2 = await DeliveryService.SplitDeliveryToLsNr(del.Year, del.DId, parts!, code);
                ControlUtils.SelectItemWithPk(DeliveryList, del2!.Year, del2.DId);
            }

            App.HintContextChange();
        }
        catch (Exception ex)
        {
            InteractionService.ShowDbException("Lieferung aktualisieren", ex);
        }
        // The catch does not return, so the cursor is reset after both success and failure.
        Mouse.OverrideCursor = null;
    }

    #endregion


    #region Weighing button

    /// <summary>
    /// A manual weight replaces any scale result. The dialog is prefilled with the last scale
    /// error. The weight and reason are taken from it, and the terminal id and weighing data are
    /// cleared so the part carries no scale record.
    /// </summary>
    private void WeighingManualButton_Click(object sender, RoutedEventArgs evt)
    {
        var options = Utils.ShowManualWeighingDialog(ViewModel.LastScaleError);
        if (options is null) return;
        ViewModel.Weight = options?.Item1;
        ManualWeighingInput.IsChecked = true;
        ViewModel.ManualWeighingReason = options?.Item2;
        ViewModel.ScaleTerminalId = null;
        ViewModel.WeighingData = null;
    }

    #endregion


    #region Edit delivery


    protected override void ShortcutEdit()
    {
        if (!EditDeliveryButton.IsEnabled || EditDeliveryButton.Visibility != Visibility.Visible)
            return;
        EditDeliveryButton_Click(null!, null!);
    }

    /// <summary>
    /// Requires a selected part. Weighing is enabled only outside receipt mode. Save and Reset
    /// start disabled until UpdateButtons sees changes.
    /// </summary>
    private void EditDeliveryButton_Click(object sender, RoutedEventArgs evt)
    {
        if (DeliveryPartList.SelectedItem is null) return;
        IsEditing = true;
        DeliveryList.IsEnabled = false;
        DeliveryPartList.IsEnabled = false;

        if (!ViewModel.IsReceipt)
            EnableWeighingButtons();

        HideNewEditDeleteButtons();
        ShowSaveResetCancelButtons();
        UnlockInputs();
        LockSearchInputs();
        DepreciateButton.IsEnabled = false;
    }

    #endregion


    #region Delete delivery


    /// <summary>
    /// Same guard as the other shortcuts.
    /// </summary>
    protected override void ShortcutDelete()
    {
        if (!DeleteDeliveryButton.IsEnabled || DeleteDeliveryButton.Visibility != Visibility.Visible)
            return;
        DeleteDeliveryButton_Click(null!, null!);
    }

    /// <summary>
    /// Confirms with the delivery note number and member before deleting by delivery note number.
    /// On error the cursor is still reset because the catch does not return.
    /// </summary>
    private async void DeleteDeliveryButton_Click(object sender, RoutedEventArgs evt)
    {
        Delivery? del = DeliveryList.SelectedItem as Delivery;
        if (del is null) return;

        if (InteractionService.AskContinue("Lieferung löschen", $"Soll die Lieferung {del.LsNr} ({del.Member.AdministrativeName}, MgNr. {del.Member.MgNr}) wirklich unwiderruflich gelöscht werden?"))
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                await DeliveryService.DeleteDelivery(del.LsNr);
                App.HintContextChange();
            }
            catch (Exception ex)
            {
                InteractionService.ShowDbException("Lieferung löschen", ex);
            }
            Mouse.OverrideCursor = null;
        }
    }

    #endregion


    #region Save edit


    /// <summary>
    /// Same guard as the other shortcuts.
    /// </summary>
    protected override void ShortcutSave()
    {
        if (!SaveButton.IsEnabled || SaveButton.Visibility != Visibility.Visible)
            return;
        SaveButton_Click(null!, null!);
    }

    /// <summary>
    /// Saves the edited part with the same keys and flags as in create mode. On failure the window
    /// stays in edit mode with Save re-enabled.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs evt)
    {
        if (!await CheckOrganic(true)) return;

        SaveButton.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;

        try
        {
            await DeliveryService.UpdateDeliveryPart(
                ViewModel,
                (DeliveryList.SelectedItem as Delivery)?.Year,
                (DeliveryList.SelectedItem as Delivery)?.DId,
                (DeliveryPartList.SelectedItem as DeliveryPart)?.DPNr,
                InputHasChanged(DateInput),
                InputHasChanged(TimeInput),
                !InputIsNotDefault(TimeInput));

            App.HintContextChange();
        }
        catch (Exception ex)
        {
            InteractionService.ShowDbException("Lieferung aktualisieren", ex);
            SaveButton.IsEnabled = true;
            Mouse.OverrideCursor = null;
            return;
        }

        // Edit mode is left and the inputs are locked before the context renewal is awaited.
        IsEditing = false;
        IsCreating = false;
        DeliveryList.IsEnabled = true;
        DeliveryPartList.IsEnabled = true;

        if (!ViewModel.IsReceipt)
            DisableWeighingButtons();

        HideSaveResetCancelButtons();
        ShowNewEditDeleteButtons();
        LockInputs();
        UnlockSearchInputs();
        FinishInputFilling();

        await EnsureContextRenewed();
        Mouse.OverrideCursor = null;
        // This overrides the delivery-based value that ShowNewEditDeleteButtons set.
        DepreciateButton.IsEnabled = true;
    }

    #endregion


    #region Reset edit


    /// <summary>
    /// Same guard as the other shortcuts.
    /// </summary>
    protected override void ShortcutReset()
    {
        if (!ResetButton.IsEnabled || ResetButton.Visibility != Visibility.Visible)
            return;
        ResetButton_Click(null!, null!);
    }

    /// <summary>
    /// While editing, the inputs are restored from the selected part. While creating, they are
    /// cleared and rebuilt with the delivery and clock defaults. UpdateButtons then recomputes the
    /// buttons from the new state.
    /// </summary>
    private void ResetButton_Click(object sender, RoutedEventArgs evt)
    {
        if (IsEditing)
        {
            RefreshInputs(false);
        }
        else if (IsCreating)
        {
            ClearInputs(false);
            InitInputs();
        }

        UpdateButtons();
    }

    #endregion


    #region Cancel edit

    /// <summary>
    /// Discards edits without saving by refilling the inputs from the selected part. Depreciation
    /// then depends on the part selection, overriding the delivery-based value set just before.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs evt)
    {
        IsEditing = false;
        IsCreating = false;
        DeliveryList.IsEnabled = true;
        DeliveryPartList.IsEnabled = true;

        if (!ViewModel.IsReceipt)
            DisableWeighingButtons();

        HideSaveResetCancelButtons();
        ShowNewEditDeleteButtons();
        RefreshInputs(false);
        LockInputs();
        UnlockSearchInputs();
        DepreciateButton.IsEnabled = DeliveryPartList.SelectedItem is not null;
    }

    #endregion


    #region Helpers

    /// <summary>
    /// Save and Reset start disabled and wait for UpdateButtons, while Cancel is always available.
    /// Hidden keeps the buttons' layout space, unlike Collapsed.
    /// </summary>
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

        SaveButton.Visibility = Visibility.Hidden;
        ResetButton.Visibility = Visibility.Hidden;
        CancelButton.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// New is offered only in receipt mode and Depreciate only outside it. Edit needs a selected
    /// part, and Delete and Depreciate need a selected delivery.
    /// </summary>
    private void ShowNewEditDeleteButtons()
    {
        NewDeliveryButton.IsEnabled = ViewModel.IsReceipt;
        DepreciateButton.IsEnabled = DeliveryList.SelectedItem is not null;
        EditDeliveryButton.IsEnabled = DeliveryPartList.SelectedItem is not null;
        DeleteDeliveryButton.IsEnabled = DeliveryList.SelectedItem is not null;

        NewDeliveryButton.Visibility = ViewModel.IsReceipt ? Visibility.Visible : Visibility.Hidden;
        DepreciateButton.Visibility = !ViewModel.IsReceipt ? Visibility.Visible : Visibility.Hidden;
        EditDeliveryButton.Visibility = Visibility.Visible;
        DeleteDeliveryButton.Visibility = Visibility.Visible;
    }

    private void HideNewEditDeleteButtons()
    {
        NewDeliveryButton.IsEnabled = false;
        DepreciateButton.IsEnabled = false;
        EditDeliveryButton.IsEnabled = false;
        DeleteDeliveryButton.IsEnabled = false;

        NewDeliveryButton.Visibility = Visibility.Hidden;
        DepreciateButton.Visibility = Visibility.Hidden;
        EditDeliveryButton.Visibility = Visibility.Hidden;
        DeleteDeliveryButton.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Finish and New part stay disabled until UpdateButtons finds the inputs valid.
    /// </summary>
    private void ShowFinishNewPartDeliveryCancelButtons()
    {
        FinishButton.IsEnabled = false;
        NewDeliveryPartButton.IsEnabled = false;
        CancelCreatingButton.IsEnabled = true;

        FinishButton.Visibility = Visibility.Visible;
        NewDeliveryPartButton.Visibility = Visibility.Visible;
        CancelCreatingButton.Visibility = Visibility.Visible;
    }

    private void HideFinishNewPartDeliveryCancelButtons()
    {
        FinishButton.IsEnabled = false;
        NewDeliveryPartButton.IsEnabled = false;
        CancelCreatingButton.IsEnabled = false;

        FinishButton.Visibility = Visibility.Hidden;
        NewDeliveryPartButton.Visibility = Visibility.Hidden;
        CancelCreatingButton.Visibility = Visibility.Hidden;
    }

    #endregion


    #endregion

    #region Lists and inputs

    /// <summary>
    /// Runs synchronously and returns a completed task. The part list is renewed with the
    /// delivery's filtered parts, with the first part as the default selection, and the part
    /// selection handler is passed along.
    /// </summary>
    private Task RefreshDeliveryParts()
    {
        if (DeliveryList.SelectedItem is Delivery d)
        {
            ViewModel.SelectedDelivery = d;
            ControlUtils.RenewItemsSource(DeliveryPartList, d.FilteredParts.ToList(), DeliveryPartList_SelectionChanged,
                ControlUtils.RenewSourceDefault.First);
        }
        else
        {
            ViewModel.SelectedDelivery = null;
            DeliveryPartList.ItemsSource = null;
        }
        RefreshInputs(false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The validate flag only reaches ClearInputs when no part is selected.
    /// </summary>
    private void RefreshInputs(bool validate = false)
    {
        ClearInputStates();
        if (DeliveryPartList.SelectedItem is DeliveryPart p)
        {
            FillInputs(p);
        }
        else
        {
            ClearOriginalValues();
            ClearDefaultValues();
            ClearInputs(validate);
            ClearInputStates();
        }
        GC.Collect();
    }

    /// <summary>
    /// Original and default values are cleared first, so nothing from the previously shown part
    /// lingers.
    /// </summary>
    private void FillInputs(DeliveryPart p)
    {
        ClearOriginalValues();
        ClearDefaultValues();

        var d = p.Delivery;
        ViewModel.LsNr = d.LsNr;
        ViewModel.Date = $"{d.Date:dd.MM.yyyy}";
        ViewModel.Time = $"{d.Time:HH:mm}";
        ControlUtils.SelectItemWithPk(BranchInput, d.ZwstId);
        ViewModel.MgNr = d.MgNr;
        ControlUtils.SelectItemWithPk(MemberInput, d.MgNr);
        ViewModel.MemberAddress = d.Member.FullAddress;
        ViewModel.Comment = d.Comment;

        SortIdInput.Text = p.SortId;
        ControlUtils.SelectItemWithPk(WineVarietyInput, p.SortId);
        // A null attribute selects the first entry, which the attribute loads in this window fill
        // with an empty NullItem.
        if (p.AttrId == null) AttributeInput.SelectedIndex = 0;
        else ControlUtils.SelectItemWithPk(AttributeInput, p.AttrId);
        ControlUtils.SelectItemWithPk(CultivationInput, p.CultId);
        // Offers all modifiers of the part's year, not only the active ones. Each modifier of the
        // part is swapped for the list's entry with the same ModId, so the selection uses the
        // objects the list shows; the part's own object is the fallback.
        ControlUtils.RenewItemsSource(ModifiersInput, Modifiers.GetValueOrDefault(p.Year, []));
        ViewModel.Modifiers.Clear();
        foreach (var m in p.Modifiers) ViewModel.Modifiers.Add(ModifiersInput.ItemsSource.Cast<Modifier>().FirstOrDefault(i => i.ModId == m.ModId) ?? m);
        // Formatted to one decimal with the current culture, so 17.34 becomes 17.3 with that
        // culture's separator.
        ViewModel.GradationKmwString = $"{p.Kmw:N1}";
        ControlUtils.SelectItemWithPk(WineQualityLevelInput, p.QualId);
        ControlUtils.SelectItemWithPk(WineKgInput, p.KgNr);
        ControlUtils.SelectItemWithPk(WineRdInput, p.KgNr, p.RdNr);
        ControlUtils.SelectItemWithPk(WineOriginInput, p.HkId);
        ViewModel.Weight = p.Weight;
        ViewModel.ManualWeighingReason = p.WeighingReason;
        ViewModel.ScaleTerminalId = p.ScaleTerminalId;
        ViewModel.WeighingData = p.WeighingData;
        ManualWeighingInput.IsChecked = p.IsManualWeighing;
        GerebeltGewogenInput.IsChecked = p.IsNetWeight;
        HandPickedInput.IsChecked = p.IsHandPicked;
        ViewModel.IsContracted = p.IsContracted;
        ViewModel.Unloading = p.Unloading;
        ViewModel.Temperature = p.Temperature;
        ViewModel.Acid = p.Acid;
        ViewModel.PartComment = p.Comment;

        FinishInputFilling();
    }

    /// <summary>
    /// A new delivery (or a new part of the selected one): member, date and branch stay from
    /// the delivery, the part starts empty. Date and time of a new delivery follow the clock
    /// (OnSecondPassed).
    /// </summary>
    private async void InitInputs()
    {
        // Callers do not await this method. Code after a call runs as soon as the number lookup
        // below starts, before the date, time and defaults are set.
        ClearOriginalValues();
        ClearDefaultValues();
        var d = DeliveryList.SelectedItem as Delivery;
        ClearInputs(false);
        if (d == null)
        {
            // The delivery note number is provisional; saving numbers the delivery again.
            var now = DateTime.Now;
            // The number is built from today's date, this branch and the next free number the
            // database reports for them.
            using (var ctx = new AppDbContext())
                ViewModel.LsNr = Utils.GenerateLsNr(DateOnly.FromDateTime(now), App.ZwstId, await ctx.NextLNr(DateOnly.FromDateTime(now), App.ZwstId));
            ViewModel.Date = $"{now:dd.MM.yyyy}";
            ViewModel.Time = $"{now:HH:mm}";
            ControlUtils.SelectItemWithPk(BranchInput, App.ZwstId);
        }
        else
        {
            ViewModel.LsNr = d.LsNr;
            ViewModel.Date = $"{d.Date:dd.MM.yyyy}";
            ViewModel.Time = $"{d.Time:HH:mm}";
            ControlUtils.SelectItemWithPk(BranchInput, d.ZwstId);
            ViewModel.MgNr = d.MgNr;
            ControlUtils.SelectItemWithPk(MemberInput, d.MgNr);
            ViewModel.Comment = d.Comment;
        }
        // Date, time, branch and attribute become default values, which the save calls read
        // through InputIsNotDefault(TimeInput) and InputHasChanged.
        SetDefaultValue(DateInput);
        SetDefaultValue(TimeInput);
        SetDefaultValue(BranchInput);
        AttributeInput.SelectedIndex = 0;
        SetDefaultValue(AttributeInput);
        ViewModel.ManualWeighingReason = null;
        ViewModel.ScaleTerminalId = null;
        ViewModel.WeighingData = null;
        ViewModel.Modifiers.Clear();
        // In receipt mode whether the grapes were weighed destemmed must be answered each time.
        GerebeltGewogenInput.IsChecked = App.Config.WeighingMode == WeighingMode.Net ? true : ViewModel.IsReceipt ? null : false;
        ValidateRequiredInputs();
    }

    /// <summary>
    /// Hides the base method with new, so calls through a base-class reference skip the extra
    /// clearing of modifiers and the Oechsle text.
    /// </summary>
    protected new void ClearInputs(bool validate = false)
    {
        ViewModel.Modifiers.Clear();
        GradationOeInput.Text = "";
        base.ClearInputs(validate);
    }

    /// <summary>
    /// Does nothing outside edit and create mode. Reset needs changes, Save needs changes and
    /// validity, and Finish and New part need validity only. For example, valid but unchanged
    /// inputs leave Save off and Finish on.
    /// </summary>
    protected override void UpdateButtons()
    {
        if (!IsEditing && !IsCreating) return;
        bool ch = HasChanged, v = IsValid;
        ResetButton.IsEnabled = ch;
        SaveButton.IsEnabled = ch && v;
        FinishButton.IsEnabled = v;
        NewDeliveryPartButton.IsEnabled = v;
    }

    /// <summary>
    /// Keeps the search and season filters fixed while a delivery is being edited or created.
    /// </summary>
    private void LockSearchInputs()
    {
        SearchInput.IsEnabled = false;
        SeasonInput.IsEnabled = false;
        TodayOnlyInput.IsEnabled = false;
        AllSeasonsInput.IsEnabled = false;
    }

    private void UnlockSearchInputs()
    {
        SearchInput.IsEnabled = true;
        SeasonInput.IsEnabled = true;
        TodayOnlyInput.IsEnabled = true;
        AllSeasonsInput.IsEnabled = true;
    }

    /// <summary>
    /// Manual weighing is always enabled. Each command scale enables one button in order, and any
    /// buttons beyond the scale count stay off; with two scales and three buttons, the first two
    /// are enabled.
    /// </summary>
    private void EnableWeighingButtons()
    {
        WeighingManualButton.IsEnabled = true;
        var n = App.CommandScales.Count;
        for (int i = 0; i < WeighingButtons.Length; i++)
            WeighingButtons[i].IsEnabled = i < n;
    }

    private void DisableWeighingButtons()
    {
        WeighingManualButton.IsEnabled = false;
        foreach (var b in WeighingButtons)
            b.IsEnabled = false;
    }

    #endregion
}
