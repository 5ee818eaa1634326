/*
 * Runs an admin window for delivery schedules: a list filtered by search text, season and an
 * upcoming-only flag, and an edit form bound to a shared view model. RefreshList loads and ranks
 * schedules on a worker thread and drops the result if the filters changed meanwhile. Selecting a
 * list item calls RefreshInputs, which fills or clears the form. New and Edit switch into creating
 * or editing mode, lock the list and search, and show Save, Reset and Cancel. Save and Delete
 * write through their own contexts and then hint a context change; OnRenewContext then reloads the
 * combo box sources and the list.
 */
using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.Services;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Elwig.Windows {
    /// <summary>
    /// Interaction logic for DeliveryScheduleAdminWindow.xaml
    /// </summary>
    public partial class DeliveryScheduleAdminWindow : AdministrationWindow {
        public DeliveryScheduleAdminViewModel ViewModel => (DeliveryScheduleAdminViewModel)DataContext;

        /// <summary>
        /// Ctrl+F is bound to FocusSearchInput in the constructor.
        /// </summary>
        private readonly RoutedCommand CtrlF = new("CtrlF", typeof(DeliveryScheduleAdminWindow), new InputGestureCollection() { new KeyGesture(Key.F, ModifierKeys.Control) });

        public DeliveryScheduleAdminWindow() {
            InitializeComponent();

            CommandBindings.Add(new CommandBinding(CtrlF, FocusSearchInput));

            // The filter controls and the list are kept apart as exempt inputs, while date,
            // branch, description and main varieties are the inputs checked as required.
            ExemptInputs = [SearchInput, SeasonInput, OnlyUpcomingInput, DeliveryScheduleList];
            RequiredInputs = [DateInput, BranchInput, DescriptionInput, MainWineVarietiesInput];

            // The search box is refreshed only through the delay timer; the direct TextChanged
            // handler is detached so typing does not reload the list on every keystroke.
            ControlUtils.InitializeDelayTimer(SearchInput, SearchInput_TextChanged);
            SearchInput.TextChanged -= SearchInput_TextChanged;

            // By default the window shows only upcoming schedules of the current last season.
            ViewModel.FilterSeason = Utils.CurrentLastSeason;
            ViewModel.FilterOnlyUpcoming = true;
        }

        /// <summary>
        /// Loads schedules matching the view model's filters, ranks or sorts them, and renews the
        /// list. updateSort is true for search changes, so the selected item is then scrolled into
        /// view.
        /// </summary>
        private async Task RefreshList(bool updateSort = false) {
            var vm = ViewModel;
            // If a caller already set an override cursor, it is left in place and not reset here.
            var cursor = Mouse.OverrideCursor != null;
            if (!cursor) Mouse.OverrideCursor = Cursors.Wait;
            // Takes a snapshot of the filters so a result computed for outdated filters can be
            // detected once the query finishes.
            var query = (vm.SearchQuery, vm.FilterSeason, vm.FilterOnlyUpcoming);
            // The query runs on the thread pool with its own short-lived context, keeping the UI
            // responsive.
            var tmp = await Task.Run(async () => {
                using var ctx = new AppDbContext();
                var (_, scheduleQuery, filter) = await DeliveryScheduleService.GetFilters(vm, ctx);
                var schedules = await scheduleQuery.Include(s => s.Varieties).ToListAsync();
                // With search terms, each schedule is scored and only those clearly above the rest
                // are kept. A top score of 8 gives a threshold of 6, so only schedules scoring 7
                // or 8 remain, ordered by score, then date, branch and description.
                if (filter.Count > 0 && schedules.Count > 0) {
                    var tmp = schedules.AsParallel().ToDictionary(s => s, s => s.SearchScore(filter))
                        .OrderByDescending(a => a.Value)
                        .ThenBy(a => a.Key.DateString)
                        .ThenBy(a => a.Key.Branch.Name)
                        .ThenBy(a => a.Key.Description);
                    var threshold = tmp.Max(a => a.Value) * 3 / 4;
                    schedules = [.. tmp.Where(a => a.Value > threshold).Select(a => a.Key)];
                } else {
                    // Without search terms, or with no schedules, the list is sorted by date,
                    // branch and description.
                    schedules = [.. schedules.OrderBy(s => s.DateString)
                    .ThenBy(s => s.Branch.Name)
                    .ThenBy(s => s.Description)];
                }
                return schedules;
            });
            if (!cursor) Mouse.OverrideCursor = null;
            // If the filters changed while loading, this result is discarded; the refresh started
            // by that change renews the list instead.
            if (query != (ViewModel.SearchQuery, ViewModel.FilterSeason, ViewModel.FilterOnlyUpcoming)) return;
            // When a text filter is active, the first match is selected by default; otherwise
            // nothing is preselected.
            ControlUtils.RenewItemsSource(DeliveryScheduleList, tmp,
                DeliveryScheduleList_SelectionChanged, 
                ViewModel.TextFilter.Count > 0 ? ControlUtils.RenewSourceDefault.First : ControlUtils.RenewSourceDefault.None,
                !updateSort);
            if (updateSort && DeliveryScheduleList.SelectedItem != null)
                DeliveryScheduleList.ScrollIntoView(DeliveryScheduleList.SelectedItem);
        }

        /// <summary>
        /// Shows the selected schedule in the form and enables Edit and Delete. Without a
        /// selection, it disables both and clears the stored original and default values and the
        /// inputs; validate is passed on to ClearInputs.
        /// </summary>
        private void RefreshInputs(bool validate = false) {
            ClearInputStates();
            if (ViewModel.SelectedDeliverySchedule is DeliverySchedule s) {
                EditDeliveryScheduleButton.IsEnabled = true;
                DeleteDeliveryScheduleButton.IsEnabled = true;

                FillInputs(s);
            } else {
                EditDeliveryScheduleButton.IsEnabled = false;
                DeleteDeliveryScheduleButton.IsEnabled = false;

                ClearOriginalValues();
                ClearDefaultValues();

                ClearInputs(validate);
                ClearInputStates();
            }
            GC.Collect();
        }

        /// <summary>
        /// Prepares the form for a new schedule. The original and default values are cleared first
        /// so the service's initial values count as the new baseline. Required inputs are then
        /// validated so empty mandatory fields show up at once.
        /// </summary>
        private void InitInputs() {
            ClearOriginalValues();
            ClearDefaultValues();
            DeliveryScheduleService.InitInputs(ViewModel);
            ValidateRequiredInputs();
        }

        /// <summary>
        /// Reloads the option lists for all combo and list inputs from the renewed context, then
        /// rebuilds the schedule list.
        /// </summary>
        protected override async Task OnRenewContext(AppDbContext ctx) {
            await base.OnRenewContext(ctx);

            ControlUtils.RenewItemsSource(BranchInput, await ctx.FetchBranches(null, true).ToListAsync());
            {
                // One fetched variety list feeds both the main and the other varieties input.
                var u = await ctx.FetchWineVarieties().ToListAsync();
                ControlUtils.RenewItemsSource(MainWineVarietiesInput, u);
                ControlUtils.RenewItemsSource(OtherWineVarietiesInput, u);
            }
            {
                var u = await ctx.FetchWineAttributes(true).Cast<object>().ToListAsync();
                // A placeholder item at index 0 lets the user choose no attribute, and
                // RenewSourceDefault.First selects it by default.
                u.Insert(0, new NullItem("- Keine Angabe -"));
                ControlUtils.RenewItemsSource(AttributeInput, u, null, ControlUtils.RenewSourceDefault.First);
            }
            {
                var u = await ctx.FetchWineCultivations().Cast<object>().ToListAsync();
                // Same placeholder pattern as for attributes, here for cultivation.
                u.Insert(0, new NullItem("- Kein Angabe -"));
                ControlUtils.RenewItemsSource(CultivationInput, u, null, ControlUtils.RenewSourceDefault.First);
            }
            await RefreshList();
        }

        private void DeliveryScheduleList_SelectionChanged(object sender, RoutedEventArgs evt) {
            RefreshInputs();
        }

        private async void OnlyUpcomingInput_Changed(object sender, RoutedEventArgs evt) {
            // Filter events that fire before the context has loaded are ignored, because
            // OnRenewContext refreshes the list anyway.
            if (!HasContextLoaded) return;

            await RefreshList();
        }

        private async void SearchInput_TextChanged(object sender, TextChangedEventArgs evt) {
            if (!HasContextLoaded) return;

            await RefreshList(true);
        }

        private async void SeasonInput_TextChanged(object sender, TextChangedEventArgs evt) {
            // A null season, as with invalid input, triggers no refresh; choosing a season turns
            // off the upcoming-only filter.
            if (!HasContextLoaded || ViewModel.FilterSeason == null) return;
            ViewModel.FilterOnlyUpcoming = false;

            await RefreshList();
        }

        protected override void ShortcutNew() {
            // Keyboard shortcuts follow the button state, so a disabled or hidden button cannot be
            // triggered by key.
            if (!NewDeliveryScheduleButton.IsEnabled || NewDeliveryScheduleButton.Visibility != Visibility.Visible) return;
            NewDeliveryScheduleButton_Click();
        }
        private void NewDeliveryScheduleButton_Click(object sender = null, RoutedEventArgs evt = null) {
            IsCreating = true;

            DeliveryScheduleList.IsEnabled = false;
            // With no schedule selected, SaveButton_Click passes a null Year and DsNr to the
            // service.
            ViewModel.SelectedDeliverySchedule = null;

            HideNewEditDeleteButtons();
            ShowSaveResetCancelButtons();
            UnlockInputs();

            InitInputs();
            ViewModel.EnableSearchInputs = false;
        }

        protected override void ShortcutEdit() {
            if (!EditDeliveryScheduleButton.IsEnabled || EditDeliveryScheduleButton.Visibility != Visibility.Visible) return;
            EditDeliveryScheduleButton_Click();
        }
        private void EditDeliveryScheduleButton_Click(object sender = null, RoutedEventArgs evt = null) {
            // Editing needs a selected schedule, whose values RefreshInputs has already placed in
            // the form.
            if (ViewModel.SelectedDeliverySchedule == null) return;
            IsEditing = true;

            DeliveryScheduleList.IsEnabled = false;

            HideNewEditDeleteButtons();
            ShowSaveResetCancelButtons();
            UnlockInputs();
            ViewModel.EnableSearchInputs = false;
        }

        protected override void ShortcutDelete() {
            if (!DeleteDeliveryScheduleButton.IsEnabled || DeleteDeliveryScheduleButton.Visibility != Visibility.Visible) return;
            DeleteDeliveryScheduleButton_Click();
        }
        private async void DeleteDeliveryScheduleButton_Click(object sender = null, RoutedEventArgs evt = null) {
            // The schedule from the list is removed in a fresh context and saved; on failure the
            // database error is shown and no context change is hinted.
            if (ViewModel.SelectedDeliverySchedule is not DeliverySchedule s) return;

            if (InteractionService.AskContinue("Leseplan löschen",
                $"Soll der Leseplan \"{s.Description}\" vom {s.Date:dd.MM.yyyy} wirklich unwiderruflich gelöscht werden?")) {
                Mouse.OverrideCursor = Cursors.Wait;
                try {
                    await Task.Run(async () => {
                        using var ctx = new AppDbContext();
                        ctx.Remove(s);
                        await ctx.SaveChangesAsync();
                    });

                    App.HintContextChange();
                } catch (Exception e) {
                    InteractionService.ShowDbException("Leseplan löschen", e);
                }
                // The wait cursor is reset after either outcome, but only if the user confirmed.
                Mouse.OverrideCursor = null;
            }
        }

        protected override void ShortcutSave() {
            if (!SaveButton.IsEnabled || SaveButton.Visibility != Visibility.Visible) return;
            SaveButton_Click();
        }
        /// <summary>
        /// The Save button is disabled during the write so it cannot be pressed twice.
        /// </summary>
        private async void SaveButton_Click(object sender = null, RoutedEventArgs evt = null) {
            Mouse.OverrideCursor = Cursors.Wait;
            SaveButton.IsEnabled = false;

            try {
                // The selected schedule's Year and DsNr identify the record; both are null in
                // creating mode.
                await DeliveryScheduleService.UpdateDeliverySchedule(ViewModel, ViewModel.SelectedDeliverySchedule?.Year, ViewModel.SelectedDeliverySchedule?.DsNr);

                App.HintContextChange();
            } catch (Exception e) {
                InteractionService.ShowDbException("Leseplan aktualisieren", e);
                SaveButton.IsEnabled = true;
                return;
            } finally {
                Mouse.OverrideCursor = null;
            }
            IsEditing = false;
            IsCreating = false;

            DeliveryScheduleList.IsEnabled = true;
            HideSaveResetCancelButtons();

            ShowNewEditDeleteButtons();
            LockInputs();
            ViewModel.EnableSearchInputs = true;

            FinishInputFilling();
            // Waits until the context has been renewed and the list reloaded before clearing the
            // search text.
            await EnsureContextRenewed();

            ViewModel.SearchQuery = "";
        }

        protected override void ShortcutReset() {
            if (!ResetButton.IsEnabled || ResetButton.Visibility != Visibility.Visible) return;
            ResetButton_Click();
        }
        /// <summary>
        /// In editing mode the form is refilled from the selected schedule; in creating mode it is
        /// cleared and set back to new-record defaults.
        /// </summary>
        private void ResetButton_Click(object sender = null, RoutedEventArgs evt = null) {
            if (IsEditing) {
                RefreshInputs();
            } else if (IsCreating) {
                ClearInputs();
                InitInputs();
            }

            UpdateButtons();
        }

        /// <summary>
        /// Leaves editing or creating mode without saving; RefreshInputs restores the selected
        /// schedule's values or clears the form.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs evt) {
            IsEditing = false;
            IsCreating = false;

            DeliveryScheduleList.IsEnabled = true;
            HideSaveResetCancelButtons();

            ShowNewEditDeleteButtons();
            RefreshInputs();
            LockInputs();
            ViewModel.EnableSearchInputs = true;
        }

        #region IO Logic

        private void FillInputs(DeliverySchedule s) {
            ClearOriginalValues();
            ClearDefaultValues();
            DeliveryScheduleService.FillInputs(ViewModel, s);
            FinishInputFilling();
        }

        /// <summary>
        /// The service clears the view model's fields first, then the base class clears the
        /// controls.
        /// </summary>
        protected void ClearInputs(bool validate = false) {
            DeliveryScheduleService.ClearInputs(ViewModel);
            base.ClearInputs(validate);
        }

        protected override void UpdateButtons() {
            // Save needs valid and changed inputs, while Reset needs only a change.
            if (!IsEditing && !IsCreating) return; // No input validation necessary

            var hasChanged = HasChanged;
            var isValid = IsValid;

            ResetButton.IsEnabled = hasChanged;
            SaveButton.IsEnabled = isValid && hasChanged;
        }

        private void FocusSearchInput(object sender, RoutedEventArgs evt) {
            // Ctrl+F is ignored while editing or creating, when the search inputs are disabled.
            if (!IsEditing && !IsCreating) {
                SearchInput.Focus();
                SearchInput.SelectAll();
            }
        }

        private void ShowSaveResetCancelButtons() {
            // Save and Reset start disabled until UpdateButtons detects a change.
            SaveButton.IsEnabled = false;
            ResetButton.IsEnabled = false;
            CancelButton.IsEnabled = true;

            ViewModel.EditingButtonsVisibility = Visibility.Visible;
        }

        private void HideSaveResetCancelButtons() {
            SaveButton.IsEnabled = false;
            ResetButton.IsEnabled = false;
            CancelButton.IsEnabled = false;

            // Hidden, unlike Collapsed, keeps the buttons' layout space reserved in WPF.
            ViewModel.EditingButtonsVisibility = Visibility.Hidden;
        }

        private void ShowNewEditDeleteButtons() {
            NewDeliveryScheduleButton.IsEnabled = true;
            // Edit and Delete are enabled only when a schedule is selected.
            EditDeliveryScheduleButton.IsEnabled = ViewModel.SelectedDeliverySchedule != null;
            DeleteDeliveryScheduleButton.IsEnabled = ViewModel.SelectedDeliverySchedule != null;

            ViewModel.ControlButtonsVisibility = Visibility.Visible;
        }

        private void HideNewEditDeleteButtons() {
            NewDeliveryScheduleButton.IsEnabled = false;
            EditDeliveryScheduleButton.IsEnabled = false;
            DeleteDeliveryScheduleButton.IsEnabled = false;

            ViewModel.ControlButtonsVisibility = Visibility.Hidden;
        }

        #endregion

        #region Input Validation

        /// <summary>
        /// After the usual date handling, the announcement deadline is set two days before the
        /// schedule date. A schedule on the 10th of a month gets a deadline on the 8th.
        /// </summary>
        private void ScheduleDateInput_TextChanged(object sender, TextChangedEventArgs evt) {
            DateInput_TextChanged(sender, evt);
            if (ViewModel.Date is DateOnly d)
                ViewModel.AncmtToDate = d.AddDays(-2);
        }

        private void MaxWeightInput_TextChanged(object sender, TextChangedEventArgs evt) {
            // The maximum weight text is checked with Validator.CheckInteger, and the result is
            // passed to InputTextChanged.
            InputTextChanged((TextBox)sender, Validator.CheckInteger((TextBox)sender, false, 6));
        }

        #endregion
    }
}
