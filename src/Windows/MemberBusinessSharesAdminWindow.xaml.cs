/*
 * Lists every share-history entry where the viewed member is either sender or receiver, and lets
 * staff create, edit or delete entries through MemberBusinessSharesService. OnRenewContext reloads
 * the member, the other-member choices and the info text, then calls RefreshList, whose selection
 * changes drive RefreshInputs to fill or clear the form. IsEditing and IsCreating gate the input
 * handlers and button updates, and the New/Edit/Delete and Save/Reset/Cancel groups are always
 * swapped together. After a save, the window awaits EnsureContextRenewed before focusing an entry.
 * Reason and notice date derive the effective date, deduct year and enabled inputs, while shares
 * times value per share gives the total.
 */
using Elwig.Helpers;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.Services;
using Elwig.ViewModels;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elwig.Windows {
    public partial class MemberBusinessSharesAdminWindow : AdministrationWindow {
        /// <summary>
        /// Casts DataContext on every access, so it throws if the DataContext is another type;
        /// "new" hides the base property, so base-typed callers get the untyped one.
        /// </summary>
        public new MemberBusinessSharesViewModel ViewModel => (MemberBusinessSharesViewModel) DataContext;

        public MemberBusinessSharesAdminWindow(int mgnr) {
            InitializeComponent();

            using AppDbContext ctx = new();
            // The constructor's context is disposed when the constructor ends, so this member is
            // only a first copy; OnRenewContext later replaces it with a fresh load.
            ViewModel.FilterMember = ctx.Members.Find(mgnr) ?? throw new ArgumentException("MgNr argument has invalid value");
            ViewModel.Title = $"Geschäftsanteilbewegungen - {ViewModel.FilterMember.AdministrativeName} - Elwig";

            ExemptInputs = [MemberHistoryList, TotalAmountInput];
            RequiredInputs = [ReasonInput, DateNoticeInput, DateEffeciveInput, SharesInput];
        }

        /// <summary>
        /// Does nothing while an entry is being edited or created, so a selection change cannot
        /// overwrite unsaved inputs.
        /// </summary>
        public void FocusMemberHistory(int histnr) {
            if (IsEditing || IsCreating)
                return;

            var h = ViewModel.History.FirstOrDefault(h => h.HistNr == histnr);
            if (h != null) ControlUtils.SelectItem(MemberHistoryList, h);
        }

        /// <summary>
        /// Sets the wait cursor only if no caller set one, so a call made during a save does not
        /// clear the save's cursor early.
        /// </summary>
        private async Task RefreshList() {
            // Captured on the UI thread because ViewModel reads DataContext, a dependency property
            // that cannot be read from the Task.Run thread.
            var vm = ViewModel;

            var cursor = Mouse.OverrideCursor != null;
            if (!cursor)
                Mouse.OverrideCursor = Cursors.Wait;

            var l = await Task.Run(async () => {
                using AppDbContext ctx = new();
                return await ctx.MemberHistory
                    .Where(h => h.FromMgNr == vm.FilterMember.MgNr || h.ToMgNr == vm.FilterMember.MgNr)
                    .OrderBy(h => h.DateNoticeString)
                    .ThenBy(h => h.HistNr).ToListAsync();
            });

            if (!cursor)
                Mouse.OverrideCursor = null;

            // Every loaded entry gets the viewed member's number as PoVMgNr before the list is
            // rebound.
            l.ForEach(h => h.PoVMgNr = vm.FilterMember.MgNr);
            vm.History = l;
            ControlUtils.RenewItemsSource(MemberHistoryList, l, MemberHistoryList_SelectionChanged, ControlUtils.RenewSourceDefault.None);

            // Called explicitly so the inputs match whatever selection remains after the list
            // renewal.
            RefreshInputs();
        }

        /// <summary>
        /// With a selection, Edit and Delete are enabled and the inputs filled from the entry;
        /// without one, originals, defaults and inputs are all cleared, passing validate on to
        /// ClearInputs.
        /// </summary>
        private void RefreshInputs(bool validate = false) {
            ClearInputStates();

            var h = ViewModel.SelectedHistoryEntry;
            if (h != null) {
                EditHistoryButton.IsEnabled = true;
                DeleteHistoryButton.IsEnabled = true;
                FillInputs(h);
            } else {
                EditHistoryButton.IsEnabled = false;
                DeleteHistoryButton.IsEnabled = false;
                
                ClearOriginalValues();
                ClearDefaultValues();
                ClearInputs(validate);
                ClearInputStates();
            }

            GC.Collect();
        }

        private void FillInputs(MemberHistory h) {
            ClearOriginalValues();
            ClearDefaultValues();
            MemberBusinessSharesService.FillInputs(ViewModel, h);

            // The combo box holds direction-specific transfer values: a transfer from member 5 to
            // 7 shows "transfer_to" when viewing member 5 and "transfer_from" when viewing 7;
            // other reasons pass through unchanged.
            ReasonInput.SelectedValue = h.Reason + (h.Reason == "transfer" ? "_" + (h.FromMgNr == ViewModel.FilterMember.MgNr ? "to" : "from") : "");

            FinishInputFilling();
        }

        /// <summary>
        /// Prepares a new entry: the service supplies start values, the notice date and any value
        /// per share become defaults, and validation runs so Save stays disabled until the required
        /// inputs are filled.
        /// </summary>
        private async Task InitInputs() {
            ClearOriginalValues();
            ClearDefaultValues();
            await MemberBusinessSharesService.InitInputs(ViewModel);

            SetDefaultValue(DateNoticeInput);
            if (ViewModel.ValuePerShare != null) SetDefaultValue(ValuePerShareInput);

            ValidateRequiredInputs();
        }

        /// <summary>
        /// Hides rather than overrides the base method, so only calls through this class also reset
        /// the view model via the service.
        /// </summary>
        protected new void ClearInputs(bool validate = false) {
            MemberBusinessSharesService.ClearInputs(ViewModel);
            base.ClearInputs(validate);
        }

        /// <summary>
        /// Save needs inputs that are both valid and changed; Reset needs only a change.
        /// </summary>
        protected override void UpdateButtons() {
            if (!IsEditing && !IsCreating)
                return;
            bool hasChanged = HasChanged;
            bool isValid = IsValid;
            ResetButton.IsEnabled = hasChanged;
            SaveButton.IsEnabled = isValid && hasChanged;
        }

        protected override async Task OnRenewContext(AppDbContext ctx) {
            await base.OnRenewContext(ctx);

            var f = await ctx.FetchMembers(ViewModel.FilterMember.MgNr).SingleOrDefaultAsync();
            // The member no longer exists, so the window closes instead of showing stale data.
            if (f == null) {
                Close();
                return;
            }

            ViewModel.FilterMember = f;
            ViewModel.Title = $"Geschäftsanteilbewegungen - {ViewModel.FilterMember.AdministrativeName} - Elwig";

            var mm = await ctx.FetchMembers(null, true).ToListAsync();
            ControlUtils.RenewItemsSource(OtherMemberInput, mm);

            MemberInfo.Text = $"{f.FullAdministrativeName}\nGA: {f.Shares:N0} (normal) / {f.SharesRed:N0} (rot) / {f.SharesWhite:N0} (weiß) / {f.SharesDormant:N0} (ruhend)";

            // The list is reloaded last, after FilterMember holds the fresh member that its query
            // filters by.
            await RefreshList();
        }

        private void MemberHistoryList_SelectionChanged(object sender, SelectionChangedEventArgs evt)
            => RefreshInputs();

        /// <summary>
        /// Keyboard shortcuts act only when the matching button is enabled and visible, so they
        /// obey the same state as a mouse click.
        /// </summary>
        protected override void ShortcutNew() {
            if (!NewHistoryButton.IsEnabled || NewHistoryButton.Visibility != Visibility.Visible)
                return;

            NewHistoryButton_Click(null, null);
        }

        /// <summary>
        /// Entering create mode: the list is disabled and the selection cleared so the form belongs
        /// to the new entry alone.
        /// </summary>
        private async void NewHistoryButton_Click(object? sender, RoutedEventArgs evt) {
            IsCreating = true;

            MemberHistoryList.IsEnabled = false;
            ViewModel.SelectedHistoryEntry = null;
            HideNewEditDeleteButtons();
            ShowSaveResetCancelButtons();

            UnlockInputs();
            await InitInputs();

            // Disabled after UnlockInputs and InitInputs on purpose; ReasonInput_SelectionChanged
            // enables these once a reason that uses them is chosen.
            DeductInput.IsEnabled = false;
            OtherMgNrInput.IsEnabled = false;
            OtherMemberInput.IsEnabled = false;
        }

        protected override void ShortcutEdit() {
            if (!EditHistoryButton.IsEnabled || EditHistoryButton.Visibility != Visibility.Visible)
                return;

            EditHistoryButton_Click(null, null);
        }

        private void EditHistoryButton_Click(object? sender, RoutedEventArgs evt) {
            if (ViewModel.SelectedHistoryEntry == null)
                return;

            IsEditing = true;

            MemberHistoryList.IsEnabled = false;
            HideNewEditDeleteButtons();
            ShowSaveResetCancelButtons();

            UnlockInputs();
            // Deduct applies only to purchase and prescription, and the other member only to
            // transfer_to and transfer_from, which StartsWith covers.
            DeductInput.IsEnabled = ViewModel.Reason == "purchase" || ViewModel.Reason == "prescription";
            OtherMgNrInput.IsEnabled = ViewModel.Reason?.StartsWith("transfer") ?? false;
            OtherMemberInput.IsEnabled = OtherMgNrInput.IsEnabled;
        }

        protected override void ShortcutDelete() {
            if (!DeleteHistoryButton.IsEnabled || DeleteHistoryButton.Visibility != Visibility.Visible)
                return;

            DeleteHistoryButton_Click(null, null);
        }

        private async void DeleteHistoryButton_Click(object? sender, RoutedEventArgs evt) {
            if (ViewModel.SelectedHistoryEntry == null)
                return;
            var histnr = ViewModel.SelectedHistoryEntry.HistNr;

            var adjust = InteractionService.AskContinueYesNo("Geschäftsanteilbewegung löschen", "" +
                "Soll die Geschäftsanteilbewegung wirklich unwiderruflich\n" +
                "gelöscht werden?\n" +
                "\n" +
                "Falls ja:\n" +
                "Soll die Änderung der aktuellen GA wieder rückgängig gemacht werden?");
            // A null answer aborts; otherwise the bool tells the service whether to undo the
            // entry's effect on the current shares.
            if (adjust == null)
                return;

            // The finally block resets the cursor on both success and failure.
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                await MemberBusinessSharesService.DeleteMemberHistory(histnr, (bool) adjust);
                App.HintContextChange();
            } catch (Exception ex) {
                InteractionService.ShowDbException("Geschäftsanteilbewegung löschen", ex);
                return;
            } finally {
                Mouse.OverrideCursor = null;
            }
        }

        protected override void ShortcutSave() {
            if (!SaveButton.IsEnabled || SaveButton.Visibility != Visibility.Visible)
                return;

            SaveButton_Click(null, null);
        }

        private async void SaveButton_Click(object? sender, RoutedEventArgs evt) {
            Mouse.OverrideCursor = Cursors.Wait;
            SaveButton.IsEnabled = false;

            int histnr;
            try {
                // HistNr is null when creating. The last argument is true when editing, or when a
                // new entry's notice date is at most 14 days old or in the future: a notice from
                // 10 days ago gives true, one from 20 days ago gives false, and no date gives
                // false.
                histnr = await MemberBusinessSharesService.UpdateMemberHistory(ViewModel, ViewModel.SelectedHistoryEntry?.HistNr, IsEditing || ((ViewModel.DateNotice != null) && (ViewModel.DateNotice >= DateOnly.FromDateTime(DateTime.Today).AddDays(-14))));
                App.HintContextChange();
            } catch (Exception ex) {
                InteractionService.ShowDbException("Geschäftsanteilbewegung aktualisieren", ex);
                // On failure the window stays in edit or create mode with the inputs intact and
                // Save enabled again, so the user can retry.
                SaveButton.IsEnabled = true;
                Mouse.OverrideCursor = null;
                return;
            }

            IsEditing = false;
            IsCreating = false;

            MemberHistoryList.IsEnabled = true;
            OtherMgNrInput.IsEnabled = true;
            HideSaveResetCancelButtons();
            ShowNewEditDeleteButtons();
            LockInputs();
            FinishInputFilling();

            // Awaited so the list holds the saved entry before it is focused below.
            await EnsureContextRenewed();

            Mouse.OverrideCursor = null;

            // Works here only because IsEditing and IsCreating were cleared above;
            // FocusMemberHistory ignores calls during editing.
            FocusMemberHistory(histnr);
        }

        protected override void ShortcutReset() {
            if (!ResetButton.IsEnabled || ResetButton.Visibility != Visibility.Visible)
                return;

            ResetButton_Click(null, null);
        }

        /// <summary>
        /// Reset refills from the stored entry when editing, or clears and reapplies the start
        /// values when creating, then recomputes the buttons.
        /// </summary>
        private async void ResetButton_Click(object? sender, RoutedEventArgs evt) {
            if (IsEditing) {
                RefreshInputs();
            } else if (IsCreating) {
                ClearInputs();
                await InitInputs();
            }
            UpdateButtons();
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs evt) {
            IsEditing = false;
            IsCreating = false;

            MemberHistoryList.IsEnabled = true;
            OtherMgNrInput.IsEnabled = true;
            HideSaveResetCancelButtons();
            ShowNewEditDeleteButtons();
            // Refilling from the still-selected entry discards the unsaved changes before the
            // inputs are locked again.
            RefreshInputs();
            LockInputs();
        }

        private void ShowSaveResetCancelButtons() {
            SaveButton.IsEnabled = false;
            ResetButton.IsEnabled = false;
            CancelButton.IsEnabled = true;
            ViewModel.EditingButtonsVisibility = System.Windows.Visibility.Visible;
        }

        private void HideSaveResetCancelButtons() {
            SaveButton.IsEnabled = false;
            ResetButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            ViewModel.EditingButtonsVisibility = System.Windows.Visibility.Collapsed;
        }

        private void ShowNewEditDeleteButtons() {
            NewHistoryButton.IsEnabled = true;
            // Edit and Delete are enabled only while an entry is selected.
            EditHistoryButton.IsEnabled = ViewModel.SelectedHistoryEntry != null;
            DeleteHistoryButton.IsEnabled = ViewModel.SelectedHistoryEntry != null;
            ViewModel.ControlButtonsVisibility = System.Windows.Visibility.Visible;
        }

        private void HideNewEditDeleteButtons() {
            NewHistoryButton.IsEnabled = false;
            EditHistoryButton.IsEnabled = false;
            DeleteHistoryButton.IsEnabled = false;
            ViewModel.ControlButtonsVisibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Selecting the matching member in the combo box fires OtherMemberInput_SelectionChanged,
        /// which writes OtherMgNr back and may rewrite this text box, so the typed text and caret
        /// position are saved and restored around it.
        /// </summary>
        private void OtherMgNrInput_TextChanged(object sender, TextChangedEventArgs evt) {
            var valid = InputTextChanged((TextBox) sender, Validator.CheckMgNr);
            var t = OtherMgNrInput.Text;
            var c = OtherMgNrInput.CaretIndex;
            // An invalid number clears the combo selection instead of keeping an outdated member.
            ControlUtils.SelectItemWithPk(OtherMemberInput, valid ? ViewModel.OtherMgNr : null);
            OtherMgNrInput.Text = t;
            OtherMgNrInput.CaretIndex = c;
        }

        private void OtherMgNrInput_LostFocus(object sender, RoutedEventArgs evt) {
            var valid = InputLostFocus((TextBox) sender, Validator.CheckMgNr);
            ControlUtils.SelectItemWithPk(OtherMemberInput, valid ? ViewModel.OtherMgNr : null);
        }

        private void OtherMemberInput_SelectionChanged(object sender, SelectionChangedEventArgs evt) {
            var f = OtherMemberInput.SelectedItem as Member;
            // No selection sets OtherMgNr to null.
            ViewModel.OtherMgNr = f?.MgNr;
        }

        private void OtherMemberReferenceButton_Click(object sender, RoutedEventArgs evt) {
            var f = OtherMemberInput.SelectedItem as Member;
            if (f == null)
                return;

            App.FocusMember(f.MgNr);
        }

        /// <summary>
        /// Runs the base combo-box handling first, then returns before changing anything outside
        /// edit or create mode, or when the notice date is empty or invalid.
        /// </summary>
        private void ReasonInput_SelectionChanged(object? sender, RoutedEventArgs evt) {
            ComboBox_SelectionChanged(sender, evt);
            if (!IsEditing && !IsCreating)
                return;

            if (ViewModel.DateNotice is not DateOnly date)
                return;

            // Exclusion, death and retirement take effect at the end of the year after notice: a
            // notice in year N gives "31.12." of N+1. Every other reason takes effect on the
            // notice date. Unlike the notice-date handler, this overwrites any effective date
            // already entered.
            if (ViewModel.Reason == "exclusion" || ViewModel.Reason == "deceased" || ViewModel.Reason == "retirement") {
                ViewModel.DateEffectiveString = $"31.12.{date.Year + 1}";
            } else {
                ViewModel.DateEffectiveString = ViewModel.DateNoticeString;
            }

            DeductInput.IsEnabled = ViewModel.Reason == "purchase" || ViewModel.Reason == "prescription";
            // Inputs that do not apply to the new reason are reset, so an earlier deduct tick or
            // other-member number is not saved with it.
            if (!DeductInput.IsEnabled)
                DeductInput.IsChecked = false;
            OtherMgNrInput.IsEnabled = ViewModel.Reason?.StartsWith("transfer") ?? false;
            OtherMemberInput.IsEnabled = OtherMgNrInput.IsEnabled;
            if (!OtherMgNrInput.IsEnabled)
                OtherMgNrInput.Text = "";
        }

        private void DateNoticeInput_TextChanged(object? sender, TextChangedEventArgs evt) {
            DateInput_TextChanged(sender, evt);
            if (!IsEditing && !IsCreating)
                return;

            if (ViewModel.DateNotice is not DateOnly date)
                return;

            // The deduct year always follows the notice year, while the effective date is derived
            // only if it is still empty and a reason has been chosen.
            ViewModel.DeductYear = date.Year;
            if (ViewModel.DateEffective == null && ViewModel.Reason != null) {
                if (ViewModel.Reason == "exclusion" || ViewModel.Reason == "deceased" || ViewModel.Reason == "retirement") {
                    ViewModel.DateEffectiveString = $"31.12.{date.Year + 1}";
                } else {
                    ViewModel.DateEffectiveString = ViewModel.DateNoticeString;
                }
            }
        }

        private void UpdateAmount() {
            // If either value is null the product is null and interpolation yields an empty
            // string; 3 shares at 100.5 give "301.50", with separators depending on the current
            // culture.
            ViewModel.TotalAmount = $"{ViewModel.Shares * ViewModel.ValuePerShare:N2}";
        }

        private void SharesInput_TextChanged(object sender, TextChangedEventArgs evt) {
            IntegerInput_TextChanged(sender, evt);
            UpdateAmount();
        }

        private void AmountPerShareInput_TextChanged(object sender, TextChangedEventArgs evt) {
            // The value per share is validated as a decimal before the total is recomputed from
            // it.
            InputTextChanged((TextBox) sender, Validator.CheckDecimal((TextBox) sender, false, 3, 2));
            UpdateAmount();
        }
    }
}
