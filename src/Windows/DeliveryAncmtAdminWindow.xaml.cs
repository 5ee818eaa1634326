/*
 * Drives the window for browsing, filtering, creating, editing, deleting and exporting delivery
 * announcements of a season, backed by a view model and DeliveryAncmtService. A schedule list
 * filtered by season and "only upcoming" feeds the announcement list, which RefreshList rebuilds
 * off the UI thread from the view model's search and filter values and drops if those values
 * changed meanwhile. Selecting an announcement fills the form through RefreshInputs; New and Edit
 * unlock the inputs and hide the list controls, and Save or Cancel lock them again. After a save
 * or delete the context is renewed, which reloads members, varieties, schedules and announcements
 * in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elwig.Controls;
using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.Services;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Windows {
    public partial class DeliveryAncmtAdminWindow : AdministrationWindow {
        public DeliveryAncmtAdminViewModel ViewModel { get => (DeliveryAncmtAdminViewModel)DataContext; }

        /// <summary>
        /// Ctrl+F focuses the search box, Ctrl+P shows the list of the selected schedule and
        /// Ctrl+Shift+P prints it; the bindings are added in the constructor.
        /// </summary>
        readonly RoutedCommand CtrlF = new RoutedCommand("CtrlF", typeof(DeliveryAncmtAdminWindow),
            new InputGestureCollection() { new KeyGesture(Key.F, ModifierKeys.Control) });
        readonly RoutedCommand CtrlP = new RoutedCommand("CtrlP", typeof(DeliveryAncmtAdminWindow),
            new InputGestureCollection() { new KeyGesture(Key.P, ModifierKeys.Control) });
        readonly RoutedCommand CtrlShiftP = new RoutedCommand("CtrlShiftP", typeof(DeliveryAncmtAdminWindow),
            new InputGestureCollection() { new KeyGesture(Key.P, ModifierKeys.Control | ModifierKeys.Shift) });

        public DeliveryAncmtAdminWindow() {
            InitializeComponent();

            CommandBindings.Add(new CommandBinding(CtrlF, FocusSearchInput));
            CommandBindings.Add(new CommandBinding(CtrlP, Menu_DeliveryAncmtList_ShowSelected_Click));
            CommandBindings.Add(new CommandBinding(CtrlShiftP, Menu_DeliveryAncmtList_PrintSelected_Click));

            // Inputs which should not be locked in edit and creation mode
            ExemptInputs = [
                SearchInput,
                SeasonInput, OnlyUpcomingInput, FromAllSchedulesInput,
                DeliveryScheduleList, DeliveryAncmtList,
            ];

            // Inputs which must be set to save data
            RequiredInputs = [
                MgNrInput, MemberInput,
                DeliveryScheduleInput, SortIdInput, WineVarietyInput, WeightInput,
            ];

            DoShowWarningWindows = false;

            // The constructor ends by defaulting the filters to the current season with only
            // upcoming schedules shown.
            ControlUtils.InitializeDelayTimer(SearchInput, SearchInput_TextChanged);
            SearchInput.TextChanged -= SearchInput_TextChanged;
            ViewModel.FilterSeason = Utils.CurrentLastSeason;
            ViewModel.FilterOnlyUpcoming = true;
        }

        /// <summary>
        /// Enter moves through the form in input order: member to sort id, sort id or variety to
        /// weight, and Enter on the weight tries to save, which only happens if the save button is
        /// enabled and visible.
        /// </summary>
        private void Input_KeyUp(object sender, KeyEventArgs evt) {
            if (sender is not Control ctl) return;
            if (evt.Key != Key.Enter) return;
            if (ctl == MgNrInput || ctl == MemberInput) {
                SortIdInput.Focus();
                SortIdInput.SelectAll();
            } else if (ctl == SortIdInput || ctl == WineVarietyInput) {
                WeightInput.Focus();
                WeightInput.SelectAll();
            } else if (ctl == WeightInput) {
                ShortcutSave();
            }
        }

        /// <summary>
        /// Each of these four export handlers does nothing without a selected schedule and differs
        /// only in the export mode passed to the service.
        /// </summary>
        private async void Menu_DeliveryAncmtList_SaveSelected_Click(object sender, RoutedEventArgs evt) {
            if (DeliveryScheduleList.SelectedItem is not DeliverySchedule) return;
            await DeliveryAncmtService.GenerateDeliveryAncmtList(ViewModel, DeliveryAncmtService.ExportSubject.FromSelectedSchedule, ExportMode.SaveList);
        }

        private async void Menu_DeliveryAncmtList_ShowSelected_Click(object sender, RoutedEventArgs evt) {
            if (DeliveryScheduleList.SelectedItem is not DeliverySchedule) return;
            await DeliveryAncmtService.GenerateDeliveryAncmtList(ViewModel, DeliveryAncmtService.ExportSubject.FromSelectedSchedule, ExportMode.Show);
        }

        private async void Menu_DeliveryAncmtList_SavePdfSelected_Click(object sender, RoutedEventArgs evt) {
            if (DeliveryScheduleList.SelectedItem is not DeliverySchedule) return;
            await DeliveryAncmtService.GenerateDeliveryAncmtList(ViewModel, DeliveryAncmtService.ExportSubject.FromSelectedSchedule, ExportMode.SavePdf);
        }

        private async void Menu_DeliveryAncmtList_PrintSelected_Click(object sender, RoutedEventArgs evt) {
            if (DeliveryScheduleList.SelectedItem is not DeliverySchedule) return;
            await DeliveryAncmtService.GenerateDeliveryAncmtList(ViewModel, DeliveryAncmtService.ExportSubject.FromSelectedSchedule, ExportMode.Print);
        }

        /// <summary>
        /// Loads every schedule of the filtered season with its announced weight summed in the same
        /// query, then fills two controls: the browsing list, which may hide past dates, and the
        /// input combo box, which always gets the whole season.
        /// </summary>
        private async Task RefreshDeliveryScheduleList() {
            using var ctx = new AppDbContext();
            var list = await ctx.DeliverySchedules
                .Where(s => s.Year == ViewModel.FilterSeason)
                .OrderBy(s => s.DateString).ThenBy(s => s.Branch.Name).ThenBy(s => s.Description)
                .Select(s => new { Schedule = s, AnnouncedWeight = s.Announcements.Sum(a => a.Weight) })
                .ToListAsync();
            // Copying the summed weight onto each schedule lets the list show totals without
            // loading the announcements themselves.
            list.ForEach(v => v.Schedule.AnnouncedWeightOverride = v.AnnouncedWeight);
            var schedules = list.Select(v => v.Schedule).ToList();
            var today = DateTime.Today;
            // Dates are compared as strings, which orders chronologically when DateString uses the
            // same yyyy-MM-dd form; with FilterOnlyUpcoming off every schedule passes.
            DeliveryScheduleList.RenewItemsSource(schedules.Where(s => !ViewModel.FilterOnlyUpcoming || s.DateString.CompareTo(today.ToString("yyyy-MM-dd")) >= 0).ToList(),
                DeliveryScheduleList_SelectionChanged,
                ViewModel.FilterFromAllSchedules ? ControlUtils.RenewSourceDefault.None : ControlUtils.RenewSourceDefault.SelectedElement);
            // The unfiltered season list goes to the input so an announcement for a past schedule
            // can still be displayed and edited.
            ViewModel.DeliveryScheduleSource = schedules;
            DeliveryScheduleInput.RenewItemsSource(schedules, DeliveryScheduleInput_SelectionChanged);
        }

        /// <summary>
        /// Queries, ranks and shows announcements, then updates the title and the count and weight
        /// status; updateSort is set by the filter and search handlers and makes the selected row
        /// scroll into view.
        /// </summary>
        private async Task RefreshList(bool updateSort = false) {
            var vm = ViewModel;
            // The wait cursor is only set and later cleared here if no caller set it already, so
            // nested calls do not reset it early.
            var cursor = Mouse.OverrideCursor is not null;
            if (!cursor) Mouse.OverrideCursor = Cursors.Wait;
            // The tuple is taken before the background query and compared after it; if the user
            // changed search, season, upcoming or schedule filter meanwhile, this result is stale
            // and dropped, so an older, slower query never overwrites a newer list.
            var query = (vm.SearchQuery, vm.FilterSeason, vm.FilterOnlyUpcoming, vm.FilterFromAllSchedules, DeliveryScheduleList.SelectedItem);
            // The query runs on a worker thread with its own context, so the window stays
            // responsive and no context is shared between threads.
            var (filterNames, filter, deliveryAncmts, weightToolTip) = await Task.Run(async () => {
                using var ctx = new AppDbContext();
                var (filterNames, deliveryAncmtQuery, filter) = await DeliveryAncmtService.GetFilters(vm, ctx);
                var deliveryAncmts = await deliveryAncmtQuery.ToListAsync();
                // With a text filter each announcement is scored; ties are ordered by date, member
                // name, given name and member number.
                if (filter.Count > 0 && deliveryAncmts.Count > 0) {
                    var scores = deliveryAncmts.AsParallel().ToDictionary(a => a, a => a.SearchScore(filter))
                        .OrderByDescending(a => a.Value).ThenBy(a => a.Key.Schedule.DateString)
                        .ThenBy(a => a.Key.Member.Name).ThenBy(a => a.Key.Member.GivenName).ThenBy(a => a.Key.Member.MgNr);
                    // Only results scoring above three quarters of the best score are kept; for a
                    // best score of 20 the threshold is 15, so scores 16 to 20 remain.
                    var threshold = scores.Max(a => a.Value) * 3 / 4;
                    deliveryAncmts = scores.Where(a => a.Value > threshold).Select(a => a.Key).ToList();
                } else {
                    deliveryAncmts = deliveryAncmts
                        .OrderBy(a => a.Schedule.DateString).ThenBy(a => a.Member.Name).ThenBy(a => a.Member.GivenName).ThenBy(a => a.Member.MgNr)
                        .ToList();
                }
                // The tooltip data is built from the database query before scoring, so it is only
                // used below when no text filter applies.
                var weightToolTip = await DeliveryAncmtService.GenerateToolTipData(deliveryAncmtQuery);
                return (filterNames, filter, deliveryAncmts, weightToolTip);
            });
            if (!cursor) Mouse.OverrideCursor = null;
            if (query != (ViewModel.SearchQuery, ViewModel.FilterSeason, ViewModel.FilterOnlyUpcoming, ViewModel.FilterFromAllSchedules, DeliveryScheduleList.SelectedItem)) {
                return;
            }
            ViewModel.Title = Utils.GetTitle("Anmeldungen", filterNames, filter);
            // A text search selects the first hit; without one no default selection is made.
            DeliveryAncmtList.RenewItemsSource(deliveryAncmts, DeliveryAncmtList_SelectionChanged,
                ViewModel.TextFilter.Count > 0 ? ControlUtils.RenewSourceDefault.First : ControlUtils.RenewSourceDefault.None,
                !updateSort);
            if (updateSort && DeliveryAncmtList.SelectedItem is not null) {
                DeliveryAncmtList.ScrollIntoView(DeliveryAncmtList.SelectedItem);
            }
            ViewModel.StatusAncmts = $"{deliveryAncmts.Count:N0}";
            // Without a text filter the weight comes from the service's tooltip data; with one it
            // is the sum over the scored hits, e.g. 1,200 and 800 kg give "2,000 kg", and no
            // tooltip is shown.
            if (filter.Count == 0) {
                var (weight, toolTip) = weightToolTip;
                ViewModel.StatusWeight = weight;
                ViewModel.StatusWeightToolTip = DeliveryAncmtService.GenerateToolTip(toolTip);
            } else {
                ViewModel.StatusWeight = $"{deliveryAncmts.Sum(a => a.Weight):N0} kg";
                ViewModel.StatusWeightToolTip = null;
            }
        }

        /// <summary>
        /// Shows the selected announcement in the form or, with none selected, clears values and
        /// inputs and disables Edit and Delete.
        /// </summary>
        private void RefreshInputs(bool validate = false) {
            ClearInputStates();
            if (ViewModel.SelectedDeliveryAncmt is DeliveryAncmt a) {
                EditDeliveryAncmtButton.IsEnabled = true;
                DeleteDeliveryAncmtButton.IsEnabled = true;
                FillInputs(a);
            } else {
                EditDeliveryAncmtButton.IsEnabled = false;
                DeleteDeliveryAncmtButton.IsEnabled = false;
                ClearOriginalValues();
                ClearDefaultValues();
                ClearInputs(validate);
                ClearInputStates();
            }
            GC.Collect();
        }

        /// <summary>
        /// Prepares the form for a new announcement: stored original and default values are cleared
        /// before the service sets initial values, then required inputs are checked.
        /// </summary>
        private void InitInputs() {
            ClearOriginalValues();
            ClearDefaultValues();
            DeliveryAncmtService.InitInputs(ViewModel);
            ValidateRequiredInputs();
        }

        /// <summary>
        /// Order matters: members and varieties must be loaded before the form is filled, and the
        /// schedule list before RefreshList, which reads its selection.
        /// </summary>
        protected override async Task OnRenewContext(AppDbContext ctx) {
            await base.OnRenewContext(ctx);
            // The second argument depends on IsCreating, so the member list differs between
            // creating and other modes.
            MemberInput.RenewItemsSource(await ctx.FetchMembers(null, !IsCreating, false).ToListAsync());
            WineVarietyInput.RenewItemsSource(await ctx.FetchWineVarieties().ToListAsync());
            await RefreshDeliveryScheduleList();
            await RefreshList();
        }

        private void DeliveryAncmtList_SelectionChanged(object sender, RoutedEventArgs evt) {
            RefreshInputs();
        }

        /// <summary>
        /// Besides reloading, the export menu items are enabled only with a schedule selected and
        /// outside edit and create mode, and the "all schedules" flag is kept opposite to having a
        /// selection.
        /// </summary>
        private async void DeliveryScheduleList_SelectionChanged(object sender, RoutedEventArgs evt) {
            if (!HasContextLoaded) return;
            await RefreshList();
            if (DeliveryScheduleList.SelectedItem is DeliverySchedule) {
                Menu_DeliveryAncmtList_SaveSelected.IsEnabled = !IsEditing && !IsCreating;
                Menu_DeliveryAncmtList_ShowSelected.IsEnabled = !IsEditing && !IsCreating;
                Menu_DeliveryAncmtList_SavePdfSelected.IsEnabled = !IsEditing && !IsCreating;
                Menu_DeliveryAncmtList_PrintSelected.IsEnabled = !IsEditing && !IsCreating;
                ViewModel.FilterFromAllSchedules = false;
            } else {
                Menu_DeliveryAncmtList_SaveSelected.IsEnabled = false;
                Menu_DeliveryAncmtList_ShowSelected.IsEnabled = false;
                Menu_DeliveryAncmtList_SavePdfSelected.IsEnabled = false;
                Menu_DeliveryAncmtList_PrintSelected.IsEnabled = false;
                ViewModel.FilterFromAllSchedules = true;
            }
        }

        /// <summary>
        /// Returns true unless an organic schedule is paired with a non-organic member, or either
        /// is not chosen yet; in that case it asks for confirmation when confirm is set and returns
        /// the answer, otherwise it warns and returns false.
        /// </summary>
        private bool CheckOrganic(bool confirm = false) {
            if (DeliveryScheduleInput.SelectedItem is not DeliverySchedule schedule ||
                    MemberInput.SelectedItem is not Member member) return true;
            if (schedule.IsOrganic) {
                if (member.IsOrganic) return true;
                if (confirm) return InteractionService.AskConfirmation("Kein Bio-Betrieb",
                    "Soll die Bio-Anmeldung wirklich gespeichert werden, obwohl das Mitglied keinen Bio-Betrieb hat?");
                InteractionService.ShowWarning("Kein Bio-Betrieb",
                    "Achtung! Bio-Anmeldung ohne Bio-Betrieb!");
                return false;
            }
            return true;
        }

        private void DeliveryScheduleInput_SelectionChanged(object sender, RoutedEventArgs evt) {
            if (IsEditing || IsCreating) CheckOrganic();
        }

        /// <summary>
        /// Schedules are reloaded first because RefreshList depends on the schedule list selection.
        /// </summary>
        private async void OnlyUpcomingInput_Changed(object sender, RoutedEventArgs evt) {
            if (!HasContextLoaded) return;
            await RefreshDeliveryScheduleList();
            await RefreshList(updateSort: true);
        }

        /// <summary>
        /// Ticking "all schedules" clears the schedule selection; unticking with no schedule
        /// selected puts the tick back, as there is no schedule to restrict to.
        /// </summary>
        private async void FromAllSchedulesInput_Changed(object sender, RoutedEventArgs evt) {
            if (!HasContextLoaded) return;
            if (ViewModel.FilterFromAllSchedules) {
                DeliveryScheduleList.SelectedItem = null;
            } else if (DeliveryScheduleList.SelectedItem is null) {
                ViewModel.FilterFromAllSchedules = true;
            }
            await RefreshList(updateSort: true);
        }

        private async void SearchInput_TextChanged(object sender, TextChangedEventArgs evt) {
            if (!HasContextLoaded) return;
            await RefreshList(updateSort: true);
        }

        /// <summary>
        /// Changing the season turns off the upcoming filter before reloading, so past schedules of
        /// that season are listed too.
        /// </summary>
        private async void SeasonInput_TextChanged(object sender, TextChangedEventArgs evt) {
            if (!HasContextLoaded || ViewModel.FilterSeason is null) return;
            ViewModel.FilterOnlyUpcoming = false;
            await RefreshDeliveryScheduleList();
            await RefreshList();
        }

        /// <summary>
        /// Selecting the member changes ViewModel.MgNr through MemberInput_SelectionChanged and may
        /// rewrite the text being typed, so the text and caret position are saved and restored
        /// around it.
        /// </summary>
        private void MgNrInput_TextChanged(object sender, TextChangedEventArgs evt) {
            var correct = InputTextChanged((TextBox)sender, Validator.CheckMgNr);
            var mgnr = MgNrInput.Text;
            var caret = MgNrInput.CaretIndex;
            MemberInput.SelectItemWithPk(correct ? ViewModel.MgNr : null);
            MgNrInput.Text = mgnr;
            MgNrInput.CaretIndex = caret;
        }

        /// <summary>
        /// On leaving the field a valid number selects its member, an invalid one clears the member
        /// selection.
        /// </summary>
        private void MgNrInput_LostFocus(object sender, RoutedEventArgs evt) {
            var correct = InputLostFocus((TextBox)sender, Validator.CheckMgNr);
            MemberInput.SelectItemWithPk(correct ? ViewModel.MgNr : null);
        }

        /// <summary>
        /// Member number and address follow the combo box; the organic check runs here only while
        /// creating.
        /// </summary>
        private void MemberInput_SelectionChanged(object sender, SelectionChangedEventArgs evt) {
            var member = MemberInput.SelectedItem as Member;
            ViewModel.MgNr = member?.MgNr;
            ViewModel.MemberAddress = member?.FullAddress;
            if (IsCreating) CheckOrganic();
        }

        protected override void ShortcutNew() { if (NewDeliveryAncmtButton.IsEnabled && NewDeliveryAncmtButton.Visibility == Visibility.Visible) NewDeliveryAncmtButton_Click(null, null); }
        /// <summary>
        /// IsCreating is set before the members are fetched, so the fetch uses the creating variant
        /// of the list.
        /// </summary>
        private async void NewDeliveryAncmtButton_Click(object sender, RoutedEventArgs evt) {
            IsCreating = true;
            DeliveryAncmtList.IsEnabled = false;
            // The member number shown before is kept across InitInputs and restored, so a new
            // announcement starts with the same member.
            var mgnr = ViewModel.MgNr;
            ViewModel.SelectedDeliveryAncmt = null;
            using var ctx = new AppDbContext();
            MemberInput.RenewItemsSource(await ctx.FetchMembers(null, !IsCreating, false).ToListAsync());
            HideNewEditDeleteButtons();
            ShowSaveResetCancelButtons();
            UnlockInputs();
            InitInputs();
            ViewModel.MgNr = mgnr;
            ViewModel.EnableSearchInputs = false;
            MgNrInput.Focus();
            MgNrInput.SelectAll();
        }

        protected override void ShortcutEdit() { if (EditDeliveryAncmtButton.IsEnabled && EditDeliveryAncmtButton.Visibility == Visibility.Visible) EditDeliveryAncmtButton_Click(null, null); }
        private void EditDeliveryAncmtButton_Click(object sender, RoutedEventArgs evt) {
            if (ViewModel.SelectedDeliveryAncmt is null) return;
            IsEditing = true;
            DeliveryAncmtList.IsEnabled = false;
            HideNewEditDeleteButtons();
            ShowSaveResetCancelButtons();
            UnlockInputs();
            ViewModel.EnableSearchInputs = false;
        }

        protected override void ShortcutDelete() { if (DeleteDeliveryAncmtButton.IsEnabled && DeleteDeliveryAncmtButton.Visibility == Visibility.Visible) DeleteDeliveryAncmtButton_Click(null, null); }
        /// <summary>
        /// The entity from the list is removed through a new context on a worker thread; a failure
        /// shows the database error and the cursor is reset in both cases.
        /// </summary>
        private async void DeleteDeliveryAncmtButton_Click(object sender, RoutedEventArgs evt) {
            var a = ViewModel.SelectedDeliveryAncmt;
            if (a is null) return;
            if (InteractionService.AskContinue("Anmeldung löschen", "Soll die Anmeldung wirklich unwiderruflich gelöscht werden?")) {
                Mouse.OverrideCursor = Cursors.Wait;
                try {
                    await Task.Run(async () => {
                        using var ctx = new AppDbContext();
                        ctx.Remove(a);
                        await ctx.SaveChangesAsync();
                    });
                    App.HintContextChange();
                } catch (Exception e) {
                    InteractionService.ShowDbException("Anmeldung löschen", e);
                }
                Mouse.OverrideCursor = null;
            }
        }

        protected override void ShortcutSave() { if (SaveButton.IsEnabled && SaveButton.Visibility == Visibility.Visible) SaveButton_Click(null, null); }
        /// <summary>
        /// A mismatch of organic schedule and member must be confirmed before anything is saved.
        /// </summary>
        private async void SaveButton_Click(object sender, RoutedEventArgs evt) {
            if (!CheckOrganic(true)) return;
            Mouse.OverrideCursor = Cursors.Wait;
            SaveButton.IsEnabled = false;
            // The keys start at -1 and are only used after a successful update, since a failure
            // returns early.
            int year = -1, dsnr = -1, mgnr = -1;
            string? sortid;
            try {
                (year, dsnr, mgnr, sortid) = await DeliveryAncmtService.UpdateDeliveryAncmt(ViewModel,
                    ViewModel.SelectedDeliveryAncmt?.Year, ViewModel.SelectedDeliveryAncmt?.DsNr,
                    ViewModel.SelectedDeliveryAncmt?.MgNr, ViewModel.SelectedDeliveryAncmt?.SortId,
                    ViewModel.SelectedDeliveryAncmt?.Type);
                App.HintContextChange();
            } catch (Exception e) {
                InteractionService.ShowDbException("Anmeldung aktualisieren", e);
                // On failure the form stays in edit or create mode with Save re-enabled, so the
                // input is not lost.
                SaveButton.IsEnabled = true;
                return;
            } finally {
                Mouse.OverrideCursor = null;
            }
            IsEditing = false;
            IsCreating = false;
            DeliveryAncmtList.IsEnabled = true;
            HideSaveResetCancelButtons();
            ShowNewEditDeleteButtons();
            LockInputs();
            ViewModel.EnableSearchInputs = true;
            FinishInputFilling();
            // After reloading, the search is cleared and the saved announcement is found again by
            // its keys, first its schedule and then the entry itself.
            await EnsureContextRenewed();
            ViewModel.SearchQuery = "";
            DeliveryScheduleList.SelectItemWithPk(year, dsnr);
            if (sortid is not null) DeliveryAncmtList.SelectItemWithPk(year, dsnr, mgnr, sortid);
        }

        protected override void ShortcutReset() { if (ResetButton.IsEnabled && ResetButton.Visibility == Visibility.Visible) ResetButton_Click(null, null); }
        /// <summary>
        /// While editing, Reset reloads the stored announcement; while creating, it clears and
        /// reinitializes the form.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs evt) {
            if (IsEditing) {
                RefreshInputs();
            } else if (IsCreating) {
                ClearInputs();
                InitInputs();
            }
            UpdateButtons();
        }

        private async void CancelButton_Click(object sender, RoutedEventArgs evt) {
            IsEditing = false;
            IsCreating = false;
            DeliveryAncmtList.IsEnabled = true;
            // The flags are cleared before the members are fetched, so the non-creating variant of
            // the member list is loaded again.
            using var ctx = new AppDbContext();
            MemberInput.RenewItemsSource(await ctx.FetchMembers(null, !IsCreating, false).ToListAsync());
            HideSaveResetCancelButtons();
            ShowNewEditDeleteButtons();
            RefreshInputs();
            LockInputs();
            ViewModel.EnableSearchInputs = true;
        }

        private void FillInputs(DeliveryAncmt a) {
            ClearOriginalValues();
            ClearDefaultValues();
            DeliveryAncmtService.FillInputs(ViewModel, a);
            FinishInputFilling();
        }

        /// <summary>
        /// A valid sort id is cut to its first two characters, e.g. "ABC" becomes "AB", and the
        /// matching variety is selected; an invalid one clears the variety.
        /// </summary>
        private void UpdateWineVariety(bool valid) {
            if (valid) {
                ViewModel.SortId = ViewModel.SortId[..2];
                WineVarietyInput.SelectItemWithPk(ViewModel.SortId);
            } else {
                WineVarietyInput.SelectedItem = null;
            }
        }

        private void SortIdInput_TextChanged(object sender, TextChangedEventArgs evt) {
            UpdateWineVariety(InputTextChanged((TextBox)sender, Validator.CheckSortId));
        }

        private void SortIdInput_LostFocus(object sender, RoutedEventArgs evt) {
            UpdateWineVariety(InputLostFocus((TextBox)sender, Validator.CheckSortId));
        }

        /// <summary>
        /// Choosing a variety writes its sort id back, which keeps both inputs in step with
        /// UpdateWineVariety.
        /// </summary>
        private void WineVarietyInput_SelectionChanged(object sender, SelectionChangedEventArgs evt) {
            if (WineVarietyInput.SelectedItem is WineVar a) {
                ViewModel.SortId = a.SortId;
            }
        }

        /// <summary>
        /// Clears this window's view model fields before the base inputs; it hides the base method
        /// and is called from RefreshInputs and Reset.
        /// </summary>
        protected new void ClearInputs(bool validate = false) {
            DeliveryAncmtService.ClearInputs(ViewModel);
            base.ClearInputs(validate);
        }

        /// <summary>
        /// Outside edit and create mode the buttons are left alone; inside, Reset needs a change
        /// and Save needs a change and valid input.
        /// </summary>
        protected override void UpdateButtons() {
            if (!IsEditing && !IsCreating) return;
            bool changed = HasChanged, valid = IsValid;
            ResetButton.IsEnabled = changed;
            SaveButton.IsEnabled = valid && changed;
        }

        /// <summary>
        /// Search focus is ignored while editing or creating, when the search inputs are disabled.
        /// </summary>
        private void FocusSearchInput(object sender, RoutedEventArgs evt) {
            if (!IsEditing && !IsCreating) {
                SearchInput.Focus();
                SearchInput.SelectAll();
            }
        }

        /// <summary>
        /// Save and Reset start disabled and become enabled through UpdateButtons once the input
        /// changes.
        /// </summary>
        private void ShowSaveResetCancelButtons() {
            SaveButton.IsEnabled = false;
            ResetButton.IsEnabled = false;
            CancelButton.IsEnabled = true;
            ViewModel.EditingButtonsVisibility = Visibility.Visible;
        }

        private void HideSaveResetCancelButtons() {
            SaveButton.IsEnabled = false;
            ResetButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            ViewModel.EditingButtonsVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// Edit and Delete are enabled only when an announcement is selected.
        /// </summary>
        private void ShowNewEditDeleteButtons() {
            NewDeliveryAncmtButton.IsEnabled = true;
            EditDeliveryAncmtButton.IsEnabled = ViewModel.SelectedDeliveryAncmt is not null;
            DeleteDeliveryAncmtButton.IsEnabled = ViewModel.SelectedDeliveryAncmt is not null;
            ViewModel.ControlButtonsVisibility = Visibility.Visible;
        }

        private void HideNewEditDeleteButtons() {
            NewDeliveryAncmtButton.IsEnabled = false;
            EditDeliveryAncmtButton.IsEnabled = false;
            DeleteDeliveryAncmtButton.IsEnabled = false;
            ViewModel.ControlButtonsVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// The weight must pass the integer check with the given settings before it counts as
        /// valid.
        /// </summary>
        private void WeightInput_TextChanged(object sender, TextChangedEventArgs evt) {
            InputTextChanged((TextBox)sender, Validator.CheckInteger((TextBox)sender, false, 5));
        }

        /// <summary>
        /// Opens the selected member elsewhere in the application; without a selected member
        /// nothing happens.
        /// </summary>
        private void MemberReferenceButton_Click(object sender, RoutedEventArgs evt) {
            if (MemberInput.SelectedItem is not Member member) return;
            App.FocusMember(member.MgNr);
        }

        private void DeliveryScheduleButton_Click(object sender, RoutedEventArgs evt) {
            App.FocusDeliverySchedule();
        }
    }
}
