/*
 * Lists the payment variants of one harvest year and edits the selected one. OnRenewContext
 * reloads the list from the database, and Update then fills or clears the view model inputs
 * through PaymentVariantService before UpdateButtons works out which actions are enabled. Each
 * input handler compares its control with the selected variant or its BillingData, marks the
 * control as changed or invalid, sets the matching flag field and calls UpdateButtons. The action
 * handlers hand the database work to PaymentVariantService and call App.HintContextChange so that
 * the next context renewal reloads the list. Saving writes the inputs, recalculates the variant on
 * a worker thread, waits for the renewal and then reruns the input handlers against the reloaded
 * data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Elwig.Controls;
using Elwig.Helpers;
using Elwig.Helpers.Billing;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.Services;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Windows;

public partial class PaymentVariantsWindow : ContextWindow
{
    /// <summary>
    /// Fixed at construction. It filters the listed variants and is passed on when variants are
    /// created and when the adjustment and season base data windows are opened.
    /// </summary>
    public readonly int Year;

    public PaymentVariantsViewModel ViewModel => (PaymentVariantsViewModel) DataContext;

    /// <summary>
    /// The flags below are written only by the input handlers and read only by UpdateButtons. A
    /// Changed flag counts towards enabling Save only while its paired Valid flag is true.
    /// </summary>
    private bool DataValid = false;

    /// <summary>
    /// Each Changed flag is true while its input differs from the selected variant's stored value.
    /// The handler resets it once the text matches again.
    /// </summary>
    private bool DataChanged = false;
    private bool NameChanged = false;
    private bool CommentChanged = false;
    /// <summary>
    /// DateValid starts false, so a changed date cannot enable Save until DateInput_TextChanged has
    /// validated the text.
    /// </summary>
    private bool DateValid = false;
    private bool DateChanged = false;
    private bool TransferDateValid = false;
    private bool TransferDateChanged = false;

    /// <summary>
    /// These gestures supply the shortcuts shown in the menu. Oem1 is the key listed there as Ü.
    /// </summary>
    private readonly RoutedCommand CtrlL = new("CtrlL", typeof(MemberAdminWindow), new InputGestureCollection { new KeyGesture(Key.L, ModifierKeys.Control) });
    private readonly RoutedCommand CtrlP = new("CtrlP", typeof(MemberAdminWindow), new InputGestureCollection { new KeyGesture(Key.P, ModifierKeys.Control) });
    private readonly RoutedCommand CtrlÜ = new("CtrlÜ", typeof(MemberAdminWindow), new InputGestureCollection { new KeyGesture(Key.Oem1, ModifierKeys.Control) });
    private readonly RoutedCommand CtrlShiftP = new("CtrlShiftP", typeof(MemberAdminWindow), new InputGestureCollection { new KeyGesture(Key.P, ModifierKeys.Control | ModifierKeys.Shift) });

    public PaymentVariantsWindow(int year)
    {
        InitializeComponent();
        // Binds the gestures to their handlers: Ctrl+L exports the accounting list, Ctrl+P shows
        // the summary, Ctrl+Ü saves the EBICS file and Ctrl+Shift+P prints the summary.
        CommandBindings.Add(new CommandBinding(CtrlL, Menu_ExportSave_Click));
        CommandBindings.Add(new CommandBinding(CtrlP, Menu_SummaryShow_Click));
        CommandBindings.Add(new CommandBinding(CtrlÜ, Menu_EbicsSave_Click));
        CommandBindings.Add(new CommandBinding(CtrlShiftP, Menu_SummaryPrint_Click));
        Year = year;
        Title = $"Auszahlungsvarianten - Lese {Year} - Elwig";
        // The raw JSON billing data input is visible only when the configuration enables debug.
        if (!App.Config.Debug)
        {
            DataInput.Visibility = Visibility.Collapsed;
        }
        // For this client the checkbox label is shortened by plain text replacement and a
        // parenthetical note is appended. Every other client gets the SolvolixNote element hidden
        // instead.
        if (App.Client.IsSolvolix)
        {
            ConsiderCustomInput.Content = ConsiderCustomInput.Content.ToString()?.Replace("Benutzerdefinierte", "Bentz.def.").Replace("Mitglied", "Mg.") + " (inkl. Treuebonus)";
        }
        else
        {
            SolvolixNote.Visibility = Visibility.Collapsed;
        }
    }

    protected override async Task OnRenewContext(AppDbContext ctx)
    {
        // Replaces the list items with this year's variants, ordered by AvNr.
        ControlUtils.RenewItemsSource(
            PaymentVariantList,
            await ctx.PaymentVariants.Where(v => v.Year == Year).OrderBy(v => v.AvNr).ToListAsync()
        );
        // When nothing is selected after renewal, the last and therefore highest AvNr is selected.
        // For example, with AvNr 1, 2 and 3 in the list, variant 3 becomes selected. An empty list
        // keeps no selection.
        if (PaymentVariantList.SelectedItem is null && PaymentVariantList.Items.Count > 0)
        {
            PaymentVariantList.SelectedIndex = PaymentVariantList.Items.Count - 1;
        }
        // Runs after every renewal so that the inputs and buttons reflect the reloaded entity
        // rather than the old one.
        Update();
    }

    private void Update()
    {
        if (PaymentVariantList.SelectedItem is PaymentVar v)
        {
            PaymentVariantService.FillInputs(ViewModel, v);
        }
        else
        {
            PaymentVariantService.ClearInputs(ViewModel);
        }
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Save needs a selection plus at least one pending change. Billing data, date and transfer
        // date count only when both changed and valid. Name and comment count as soon as they
        // differ. The checkbox options are compared with BillingData directly, and the
        // null-conditional access keeps a missing BillingData from throwing.
        ViewModel.SaveIsEnabled = PaymentVariantList.SelectedItem is not null &&
            (
                (
                    DataChanged
                    && DataValid
                ) ||
                NameChanged ||
                CommentChanged ||
                (
                    DateChanged
                    && DateValid
                ) ||
                (
                    TransferDateChanged
                    && TransferDateValid
                ) ||
                ViewModel.ConsiderModifiers != ViewModel.BillingData?.ConsiderDelieryModifiers ||
                ViewModel.ConsiderPenalties != ViewModel.BillingData?.ConsiderContractPenalties ||
                ViewModel.ConsiderPenalty != ViewModel.BillingData?.ConsiderTotalPenalty ||
                ViewModel.ConsiderAuto != ViewModel.BillingData?.ConsiderAutoBusinessShares ||
                ViewModel.ConsiderCustom != ViewModel.BillingData?.ConsiderCustomModifiers ||
                ViewModel.WeightModifierChanged
            );
        // Calculate and Commit are enabled only with no unsaved edits and a test variant selected.
        // For example, editing the name of a test variant disables both until the edit is saved or
        // undone.
        ViewModel.CalculateIsEnabled = !ViewModel.SaveIsEnabled && PaymentVariantList.SelectedItem is PaymentVar { TestVariant: true };
        ViewModel.CommitIsEnabled = ViewModel.CalculateIsEnabled;
    }

    private void PaymentVariantList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs evt)
    {
        Update();
    }

    /// <summary>
    /// The wait cursor is reset after the try/catch, so it is cleared on both success and failure.
    /// </summary>
    private async void AddButton_Click(object sender, RoutedEventArgs evt)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var pv = await PaymentVariantService.CreatePaymentVariant(Year);
            App.HintContextChange();
            // Selects the new variant. The list itself is refreshed by the context change hinted
            // on the line above.
            ControlUtils.SelectItem(PaymentVariantList, pv);
        }
        catch (Exception exc)
        {
            InteractionService.ShowDbException("Auszahlungsvariante erstellen", exc);
        }
        Mouse.OverrideCursor = null;
    }

    private async void CopyButton_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Duplicate returns the new entity, which is then selected just as a newly created
            // variant is.
            var npv = await PaymentVariantService.Duplicate(pv);
            App.HintContextChange();
            ControlUtils.SelectItem(PaymentVariantList, npv);
        }
        catch (Exception exc)
        {
            InteractionService.ShowDbException("Auszahlungsvariante kopieren", exc);
        }
        Mouse.OverrideCursor = null;
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;
        // Only test variants can be deleted. For any other variant the handler returns without a
        // message.
        if (!pv.TestVariant) return;
        if (!InteractionService.AskContinue(
            "Auszahlungsvariante löschen",
            $"Soll die Auszahlungsvariante \"{pv.Name}\" wirklich unwiderruflich gelöscht werden?"
        )) return;

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Deletes by year and AvNr. The entry disappears from the list through the hinted
            // context renewal rather than by direct removal.
            await PaymentVariantService.DeletePaymentVariant(pv.Year, pv.AvNr);
            App.HintContextChange();
        }
        catch (Exception exc)
        {
            InteractionService.ShowDbException("Auszahlungsvariante löschen", exc);
        }
        Mouse.OverrideCursor = null;
    }

    private async void CalculateButton_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;
        // Disabled while the calculation runs so that repeated clicks cannot start it twice. It is
        // re-enabled afterwards even if the calculation threw.
        ViewModel.CalculateIsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            await PaymentVariantService.Calculate(pv.Year, pv.AvNr);
            App.HintContextChange();
        }
        catch (Exception exc)
        {
            // Calculation failures are reported through the general exception dialog, not the
            // database error dialog that create, copy and delete use.
            InteractionService.ShowException("Berechnungsfehler", exc, false, true);
        }
        Mouse.OverrideCursor = null;
        ViewModel.CalculateIsEnabled = true;
    }

    private void EditButton_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;
        App.FocusChartWindow(pv.Year, pv.AvNr);
    }

    private void PaymentAdjustmentButton_Click(object sender, RoutedEventArgs evt)
    {
        App.FocusPaymentAdjustment(Year);
    }

    private async void MailButton_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;
        using var ctx = new AppDbContext();
        // The mail window receives the variant's position among this year's variants ordered by
        // AvNr, not the AvNr itself. For example, with AvNr values [1, 3, 4] and variant 3
        // selected, it receives index 1.
        var avnrs = await ctx.PaymentVariants.Where(v => pv.Year == v.Year).OrderBy(v => v.AvNr).Select(v => v.AvNr).ToArrayAsync();
        App.FocusMailWindow(pv.Year).AddCreditNote(Array.IndexOf(avnrs, pv.AvNr));
    }

    private async void Menu_SummaryExport_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;
        // The four summary handlers differ only in the ExportMode passed to GenerateSummary.
        await PaymentVariantService.GenerateSummary(pv, ExportMode.SaveList);
    }

    private async void Menu_SummaryShow_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;
        await PaymentVariantService.GenerateSummary(pv, ExportMode.Show);
    }

    private async void Menu_SummarySave_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;
        await PaymentVariantService.GenerateSummary(pv, ExportMode.SavePdf);
    }

    private async void Menu_SummaryPrint_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;
        await PaymentVariantService.GenerateSummary(pv, ExportMode.Print);
    }

    private async void CommitButton_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;
        // Commit is disabled during the operation. Revert is enabled afterwards whether or not
        // Commit threw.
        ViewModel.CommitIsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            await PaymentVariantService.Commit(pv.Year, pv.AvNr);
            App.HintContextChange();
        }
        catch (Exception exc)
        {
            InteractionService.ShowException(exc, false, true);
        }
        Mouse.OverrideCursor = null;
        ViewModel.RevertIsEnabled = true;
    }

    private async void RevertButton_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;
        // Asks for explicit confirmation before any change. Declining leaves both buttons as they
        // are.
        if (!InteractionService.AskConfirmation("Traubengutschriften löschen", "Sollen wirklich alle festgesetzten Traubengutschriften der ausgewählten Auszahlungsvariante unwiderruflich gelöscht werden?\n\nDies ist im Allgemeinen nie empfohlen. Handelt es sich um die aktuellste Auszahlungsvariante könnte das eine Ausnahme sein.")) return;
        // Mirrors CommitButton_Click: Revert is disabled while running and Commit is enabled
        // afterwards, even after a failure.
        ViewModel.RevertIsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            await PaymentVariantService.Revert(pv.Year, pv.AvNr);
            App.HintContextChange();
        }
        catch (Exception exc)
        {
            InteractionService.ShowException(exc, false, true);
        }
        Mouse.OverrideCursor = null;
        ViewModel.CommitIsEnabled = true;
    }

    private async void Menu_EbicsSave_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;

        // Checks the stored TransferDate, not the input text, so a transfer date that has been
        // typed but not saved does not allow the export.
        if (pv.TransferDate is null)
        {
            InteractionService.ShowError("Exportieren nicht möglich", "Überweisungsdatum muss gesetzt sein!");
            return;
        }
        await PaymentVariantService.GenerateEbics(pv.Year, pv.AvNr);
    }

    private async void Menu_ExportSave_Click(object sender, RoutedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar pv) return;
        // The variant name is passed along with year and AvNr, unlike the EBICS and summary
        // exports.
        await PaymentVariantService.GenerateAccountingList(pv.Year, pv.AvNr, pv.Name);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs evt)
    {
        // Saving needs both a selected variant and loaded BillingData, because the inputs being
        // written come from the view model.
        if (PaymentVariantList.SelectedItem is not PaymentVar { } pv || ViewModel.BillingData is not { } bd) return;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            await PaymentVariantService.UpdatePaymentVariant(ViewModel, pv.Year, pv.AvNr);
        }
        catch (Exception exc)
        {
            // After a failed update the context is force-reloaded before the error is shown.
            // Execution still continues to the recalculation below.
            await ForceContextReload();
            InteractionService.ShowDbException("Auszahlungsvariante aktualisieren", exc);
        }
        try
        {
            // Recalculates the saved variant on a worker thread with Calculate(false), using a
            // fresh BillingVariant built from year and AvNr.
            await Task.Run(async () =>
            {
                var variant = await BillingVariant.Create(pv.Year, pv.AvNr);
                await variant.Calculate(false);
            });
        }
        catch (KeyNotFoundException exc)
        {
            // A KeyNotFoundException is reported as information, with its message shown, and is
            // treated as prices not yet being complete rather than as a failure.
            InteractionService.ShowInformation("Noch nicht alle Preise festgelegt", exc.Message);
        }
        catch (Exception exc)
        {
            InteractionService.ShowException("Berechnungsfehler", exc, false, true);
        }
        App.HintContextChange();
        Mouse.OverrideCursor = null;
        // The handlers below must run only after renewal, so that they compare the inputs with the
        // reloaded variant and reset the Changed flags. They take nullable arguments because they
        // are called here with null.
        await EnsureContextRenewed();
        NameInput_TextChanged(null, null);
        CommentInput_TextChanged(null, null);
        DateInput_TextChanged(null, null);
        TransferDateInput_TextChanged(null, null);
        ConsiderModifiersInput_Changed(null, null);
        ConsiderPenaltiesInput_Changed(null, null);
        ConsiderPenaltyInput_Changed(null, null);
        ConsiderAutoInput_Changed(null, null);
        ConsiderCustomInput_Changed(null, null);
        WeightModifierInput_TextChanged(null, null);
    }

    private void ModifierButton_Click(object sender, RoutedEventArgs evt)
    {
        App.FocusBaseDataSeason(Year);
    }

    /// <summary>
    /// Exact text comparison against the stored name. No trimming or case folding is applied.
    /// </summary>
    private void NameInput_TextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs? evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar v)
        {
            ControlUtils.ClearInputState(NameInput);
            return;
        }
        if (NameInput.Text != v.Name)
        {
            ControlUtils.SetInputChanged(NameInput);
            NameChanged = true;
        }
        else
        {
            ControlUtils.ClearInputState(NameInput);
            NameChanged = false;
        }
        UpdateButtons();
    }

    private void CommentInput_TextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs? evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar v)
        {
            ControlUtils.ClearInputState(CommentInput);
            return;
        }
        // A null stored comment is treated as empty text, so an empty input does not count as a
        // change.
        if (CommentInput.Text != (v.Comment ?? ""))
        {
            ControlUtils.SetInputChanged(CommentInput);
            CommentChanged = true;
        }
        else
        {
            ControlUtils.ClearInputState(CommentInput);
            CommentChanged = false;
        }
        UpdateButtons();
    }

    private void DateInput_TextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs? evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar v)
        {
            ControlUtils.ClearInputState(DateInput);
            return;
        }
        // An invalid date clears DateValid but leaves DateChanged as it was. UpdateButtons still
        // ignores it, because it requires both flags.
        if (!Validator.CheckDate(DateInput, true).IsValid)
        {
            ControlUtils.SetInputInvalid(DateInput);
            DateValid = false;
        }
        else if (DateInput.Text != $"{v.Date:dd.MM.yyyy}")
        {
            ControlUtils.SetInputChanged(DateInput);
            DateValid = true;
            DateChanged = true;
        }
        else
        {
            ControlUtils.ClearInputState(DateInput);
            DateValid = true;
            DateChanged = false;
        }
        UpdateButtons();
    }

    private void TransferDateInput_TextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs? evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar v)
        {
            ControlUtils.ClearInputState(TransferDateInput);
            return;
        }
        // Same logic as DateInput_TextChanged, but with false as the second CheckDate argument. A
        // null TransferDate formats as an empty string, so an empty input then counts as
        // unchanged.
        if (!Validator.CheckDate(TransferDateInput, false).IsValid)
        {
            ControlUtils.SetInputInvalid(TransferDateInput);
            TransferDateValid = false;
        }
        else if (TransferDateInput.Text != $"{v.TransferDate:dd.MM.yyyy}")
        {
            ControlUtils.SetInputChanged(TransferDateInput);
            TransferDateValid = true;
            TransferDateChanged = true;
        }
        else
        {
            ControlUtils.ClearInputState(TransferDateInput);
            TransferDateValid = true;
            TransferDateChanged = false;
        }
        UpdateButtons();
    }

    private void DataInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs evt)
    {
        if (PaymentVariantList.SelectedItem is not PaymentVar v)
        {
            ControlUtils.ClearInputState(DataInput);
            return;
        }
        try
        {
            // Any parse failure of the input jumps to the outer catch and marks the input invalid.
            var bd = BillingData.FromJson(DataInput.Text);
            // The reference text is the stored JSON re-serialized through BillingData, so
            // whitespace-only differences are not reported as changes. If the stored JSON does not
            // parse, the raw stored string is used as the reference instead.
            var text = v.Data;
            try
            {
                text = JsonSerializer.Serialize(BillingData.FromJson(v.Data).Data);
            }
            catch { }
            DataValid = true;
            if (JsonSerializer.Serialize(bd.Data) != text)
            {
                ControlUtils.SetInputChanged(DataInput);
                DataChanged = true;
            }
            else
            {
                ControlUtils.ClearInputState(DataInput);
                DataChanged = false;
            }
        }
        catch
        {
            ControlUtils.SetInputInvalid(DataInput);
            DataValid = false;
        }
        UpdateButtons();
    }

    private void ConsiderModifiersInput_Changed(object? sender, RoutedEventArgs? evt)
    {
        // Each checkbox handler compares IsChecked, a nullable bool, with the stored BillingData
        // option. With no BillingData the marking is cleared and UpdateButtons is not called.
        if (ViewModel.BillingData is null)
        {
            ControlUtils.ClearInputState(ConsiderModifiersInput);
            return;
        }
        if (ViewModel.BillingData.ConsiderDelieryModifiers != ConsiderModifiersInput.IsChecked)
        {
            ControlUtils.SetInputChanged(ConsiderModifiersInput);
        }
        else
        {
            ControlUtils.ClearInputState(ConsiderModifiersInput);
        }
        UpdateButtons();
    }

    private void ConsiderPenaltiesInput_Changed(object? sender, RoutedEventArgs? evt)
    {
        if (ViewModel.BillingData is null)
        {
            ControlUtils.ClearInputState(ConsiderPenaltiesInput);
            return;
        }
        if (ViewModel.BillingData.ConsiderContractPenalties != ConsiderPenaltiesInput.IsChecked)
        {
            ControlUtils.SetInputChanged(ConsiderPenaltiesInput);
        }
        else
        {
            ControlUtils.ClearInputState(ConsiderPenaltiesInput);
        }
        UpdateButtons();
    }

    private void ConsiderPenaltyInput_Changed(object? sender, RoutedEventArgs? evt)
    {
        if (ViewModel.BillingData is null)
        {
            ControlUtils.ClearInputState(ConsiderPenaltyInput);
            return;
        }
        if (ViewModel.BillingData.ConsiderTotalPenalty != ConsiderPenaltyInput.IsChecked)
        {
            ControlUtils.SetInputChanged(ConsiderPenaltyInput);
        }
        else
        {
            ControlUtils.ClearInputState(ConsiderPenaltyInput);
        }
        UpdateButtons();
    }

    private void ConsiderAutoInput_Changed(object? sender, RoutedEventArgs? evt)
    {
        if (ViewModel.BillingData is null)
        {
            ControlUtils.ClearInputState(ConsiderAutoInput);
            return;
        }
        if (ViewModel.BillingData.ConsiderAutoBusinessShares != ConsiderAutoInput.IsChecked)
        {
            ControlUtils.SetInputChanged(ConsiderAutoInput);
        }
        else
        {
            ControlUtils.ClearInputState(ConsiderAutoInput);
        }
        UpdateButtons();
    }

    private void ConsiderCustomInput_Changed(object? sender, RoutedEventArgs? evt)
    {
        if (ViewModel.BillingData is null)
        {
            ControlUtils.ClearInputState(ConsiderCustomInput);
            return;
        }
        if (ViewModel.BillingData.ConsiderCustomModifiers != ConsiderCustomInput.IsChecked)
        {
            ControlUtils.SetInputChanged(ConsiderCustomInput);
        }
        else
        {
            ControlUtils.ClearInputState(ConsiderCustomInput);
        }
        UpdateButtons();
    }

    private void WeightModifierInput_TextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs? evt)
    {
        // Validation runs before the BillingData null check, so it takes place even when the
        // handler then returns early.
        var res = Validator.CheckDecimal(WeightModifierInput, false, 3, 2, true);
        if (ViewModel.BillingData is null)
        {
            ControlUtils.ClearInputState(WeightModifierInput);
            return;
        }
        // An empty or invalid input is treated as 0. The value is a percentage, compared with the
        // stored modifiers multiplied by 100.
        var weightModifier = WeightModifierInput.Text.Length > 0 && res.IsValid ? double.Parse(WeightModifierInput.Text) : 0;
        // A change is reported when the input differs from both the net and the gross modifier, or
        // when the input is 0 while either modifier is nonzero. For example, net 0 and gross 0.02
        // with input 0: the first part is false because 0 equals net times 100, but the second
        // part is true, so the input is marked changed. Rounding to 8 places hides floating-point
        // noise from the multiplication.
        ViewModel.WeightModifierChanged =
            weightModifier != Math.Round(ViewModel.BillingData.NetWeightModifier * 100, 8) &&
            weightModifier != Math.Round(ViewModel.BillingData.GrossWeightModifier * 100, 8) ||
            weightModifier == 0 && (ViewModel.BillingData.NetWeightModifier != 0 || ViewModel.BillingData.GrossWeightModifier != 0);
        if (ViewModel.WeightModifierChanged)
        {
            ControlUtils.SetInputChanged(WeightModifierInput);
        }
        else
        {
            ControlUtils.ClearInputState(WeightModifierInput);
        }
        UpdateButtons();
    }

    private void WeightModifierInput_LostFocus(object sender, RoutedEventArgs evt)
    {
        // Removes one trailing comma when focus leaves the field, so "2," becomes "2".
        if (WeightModifierInput.Text.EndsWith(','))
        {
            WeightModifierInput.Text = WeightModifierInput.Text[0..^1];
        }
    }
}
