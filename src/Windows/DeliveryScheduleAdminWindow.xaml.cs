/*
 * Code-behind for the harvest delivery schedule admin window, built on the AdministrationWindow
 * base and a DeliveryScheduleAdminViewModel that holds both filters and form values.
 * OnRenewContext loads the lookup lists and then RefreshList, which queries and ranks schedules on
 * a worker thread. Selecting a row runs RefreshInputs, which fills the form through
 * DeliveryScheduleService. New and Edit set IsCreating or IsEditing, swap the button rows and
 * unlock the form. Save, Reset and Cancel leave those modes again. Saves and deletes each use
 * their own short-lived AppDbContext and then call App.HintContextChange.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.Services;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Windows;

/// <summary>
/// Interaction logic for DeliveryScheduleAdminWindow.xaml
/// </summary>
public partial class DeliveryScheduleAdminWindow : AdministrationWindow
{
    /// <summary>
    /// Ctrl+F command; the constructor binds it to FocusSearchInput.
    /// </summary>
    private readonly RoutedCommand CtrlF = new("CtrlF", typeof(DeliveryScheduleAdminWindow), new() { new KeyGesture(Key.F, ModifierKeys.Control) });

    public DeliveryScheduleAdminViewModel ViewModel =>
        (DeliveryScheduleAdminViewModel)DataContext;

    public DeliveryScheduleAdminWindow() : base()
    {
        InitializeComponent();

        CommandBindings.Add(new(CtrlF, new((_, _) => FocusSearchInput())));

        // Search, filter and list controls are exempt, so only the form fields below count as
        // inputs.
        ExemptInputs = new Control[] {
            SearchInput,
            SeasonInput,
            OnlyUpcomingInput,
            DeliveryScheduleList,
        };
        // Date, branch, description and main varieties must be filled before the form is valid.
        RequiredInputs = new Control[] {
            DateInput,
            BranchInput,
            DescriptionInput,
            MainWineVarietiesInput,
        };

        ControlUtils.InitializeDelayTimer(SearchInput, SearchInput_TextChanged);
        // Removes the handler that XAML attached directly, so typing does not refresh on every
        // keystroke and only what InitializeDelayTimer registered reaches it.
        SearchInput.TextChanged -= SearchInput_TextChanged;
        // Defaults are set before the context has loaded, so the HasContextLoaded guards in the
        // filter handlers ignore the events they raise.
        ViewModel.FilterSeason = Utils.CurrentLastSeason;
        ViewModel.FilterOnlyUpcoming = true;
    }

    /// <summary>
    /// Only the shown list is rebuilt; updateSort is true for search-text changes and then scrolls
    /// the selected row into view.
    /// </summary>
    private async Task RefreshList(bool updateSort = false)
    {
        var viewModel = ViewModel;

        // Only a call that set the wait cursor itself resets it, so a caller already showing one
        // keeps it until it finishes.
        var cursor = Mouse.OverrideCursor != null;
        if (!cursor)
            Mouse.OverrideCursor = Cursors.Wait;
        // Snapshot of the filters at the start, compared after the await to detect changes made
        // while the query ran.
        var query = (viewModel.SearchQuery, viewModel.FilterSeason, viewModel.FilterOnlyUpcoming);
        // Runs on the thread pool with its own context; the view model is captured in a local
        // rather than read from the window property.
        var deliverySchedules = await Task.Run(async () =>
        {
            using var ctx = new AppDbContext();
            var (_, q, filter) = await DeliveryScheduleService.GetFilters(viewModel, ctx);
            var deliverySchedules = await q.Include(s => s.Varieties).ToListAsync();
            if (filter.Count > 0 && deliverySchedules.Count > 0)
            {
                // With search terms, each schedule gets a score; ties are broken by date string,
                // branch name and description.
                var scores = deliverySchedules
                    .AsParallel()
                    .ToDictionary(s => s, s => s.SearchScore(filter))
                    .OrderByDescending(a => a.Value)
                    .ThenBy(a => a.Key.DateString)
                    .ThenBy(a => a.Key.Branch.Name)
                    .ThenBy(a => a.Key.Description);
                // Integer division keeps only rows scoring above three quarters of the best. For a
                // best score of 10, the threshold is 7 and scores 8 to 10 remain. If every score
                // is 0, no row passes.
                int threshold = scores.Max(a => a.Value) * 3 / 4;
                deliverySchedules = scores
                    .Where(a => a.Value > threshold)
                    .Select(a => a.Key)
                    .ToList();
            }
            else
            {
                // Without search terms, the rows are only sorted by date string, branch name and
                // description.
                deliverySchedules = deliverySchedules
                    .OrderBy(s => s.DateString)
                    .ThenBy(s => s.Branch.Name)
                    .ThenBy(s => s.Description)
                    .ToList();
            }
            return deliverySchedules;
        });
        if (!cursor)
            Mouse.OverrideCursor = null;
        var (oldQuery, oldSeason, oldOnlyUpcoming) = query;
        // If any filter changed during the query, this result is dropped instead of replacing the
        // list.
        if (oldQuery != ViewModel.SearchQuery || oldSeason != ViewModel.FilterSeason || oldOnlyUpcoming != ViewModel.FilterOnlyUpcoming)
            return;

        // The first row is the default selection only while the text filter has terms.
        ControlUtils.RenewItemsSource(DeliveryScheduleList, deliverySchedules, DeliveryScheduleList_SelectionChanged, ViewModel.TextFilter.Count > 0 ? ControlUtils.RenewSourceDefault.First : ControlUtils.RenewSourceDefault.None, !updateSort);
        if (updateSort && DeliveryScheduleList.SelectedItem != null)
            DeliveryScheduleList.ScrollIntoView(DeliveryScheduleList.SelectedItem);
    }

    private void RefreshInputs(bool validate = false)
    {
        ClearInputStates();
        // With a selection, the form shows that schedule. Without one, original and default values
        // are cleared so change tracking starts empty.
        var s = ViewModel.SelectedDeliverySchedule;
        if (s != null)
        {
            EditDeliveryScheduleButton.IsEnabled = true;
            DeleteDeliveryScheduleButton.IsEnabled = true;
            FillInputs(s);
        }
        else
        {
            EditDeliveryScheduleButton.IsEnabled = false;
            DeleteDeliveryScheduleButton.IsEnabled = false;
            ClearOriginalValues();
            ClearDefaultValues();
            ClearInputs(validate);
            ClearInputStates();
        }
        GC.Collect();
    }

    private void InitInputs()
    {
        ClearOriginalValues();
        ClearDefaultValues();
        // The service writes the defaults for a new schedule into the view model before the
        // required inputs are checked.
        DeliveryScheduleService.InitInputs(ViewModel);
        ValidateRequiredInputs();
    }

    protected override async Task OnRenewContext(AppDbContext ctx)
    {
        await base.OnRenewContext(ctx);

        // Lookup lists are reloaded on every context renewal, and the schedule list is refreshed
        // last.
        var branches = await ctx.FetchBranches(null, true).ToListAsync();
        ViewModel.BranchSource = branches;
        ControlUtils.RenewItemsSource(BranchInput, branches);
        var wineVarieties = await ctx.FetchWineVarieties().ToListAsync();
        ViewModel.WineVarietySource = wineVarieties;
        ControlUtils.RenewItemsSource(MainWineVarietiesInput, wineVarieties);
        // Both variety pickers share the same list instance.
        ControlUtils.RenewItemsSource(OtherWineVarietiesInput, wineVarieties);
        var wineAttributes = await ctx.FetchWineAttributes(true).Cast<object>().ToListAsync();
        // A NullItem at index 0 stands for no attribute and is selected by default. Cultivation
        // does the same two lines below.
        wineAttributes.Insert(0, new NullItem("- Keine Angabe -"));
        ViewModel.AttributeSource = wineAttributes;
        ControlUtils.RenewItemsSource(AttributeInput, wineAttributes, null, ControlUtils.RenewSourceDefault.First);
        var wineCultivations = await ctx.FetchWineCultivations().Cast<object>().ToListAsync();
        wineCultivations.Insert(0, new NullItem("- Kein Angabe -"));
        ViewModel.CultivationSource = wineCultivations;
        ControlUtils.RenewItemsSource(CultivationInput, wineCultivations, null, ControlUtils.RenewSourceDefault.First);

        await RefreshList();
    }

    private void DeliveryScheduleList_SelectionChanged(object sender, RoutedEventArgs evt) =>
        RefreshInputs();

    private async void OnlyUpcomingInput_Changed(object sender, RoutedEventArgs evt)
    {
        if (!HasContextLoaded)
            return;

        await RefreshList();
    }

    private async void SearchInput_TextChanged(object sender, TextChangedEventArgs evt)
    {
        if (!HasContextLoaded)
            return;

        await RefreshList(true);
    }

    private async void SeasonInput_TextChanged(object sender, TextChangedEventArgs evt)
    {
        if (!HasContextLoaded || ViewModel.FilterSeason == null)
            return;
        // Picking a season turns off the upcoming-only filter.
        ViewModel.FilterOnlyUpcoming = false;

        await RefreshList();
    }

    protected override void ShortcutNew()
    {
        // The keyboard shortcut obeys the same enabled and visible state as its button. Null
        // sender and arguments are passed because the handler does not read them.
        if (!NewDeliveryScheduleButton.IsEnabled || NewDeliveryScheduleButton.Visibility != Visibility.Visible) return;

        NewDeliveryScheduleButton_Click(null, null);
    }

    private void NewDeliveryScheduleButton_Click(object sender, RoutedEventArgs evt)
    {
        IsCreating = true;
        DeliveryScheduleList.IsEnabled = false;
        // Clears the selection before InitInputs so the form starts from the new-schedule
        // defaults, not the previously selected row.
        ViewModel.SelectedDeliverySchedule = null;

        HideNewEditDeleteButtons();
        ShowSaveResetCancelButtons();
        UnlockInputs();
        InitInputs();
        ViewModel.EnableSearchInputs = false;
    }

    protected override void ShortcutEdit()
    {
        if (!EditDeliveryScheduleButton.IsEnabled || EditDeliveryScheduleButton.Visibility != Visibility.Visible) return;

        EditDeliveryScheduleButton_Click(null, null);
    }

    private void EditDeliveryScheduleButton_Click(object sender, RoutedEventArgs evt)
    {
        if (ViewModel.SelectedDeliverySchedule == null)
            return;

        // Edit keeps the current selection, whose values the form already shows, and only unlocks
        // it.
        IsEditing = true;
        DeliveryScheduleList.IsEnabled = false;

        HideNewEditDeleteButtons();
        ShowSaveResetCancelButtons();
        UnlockInputs();
        ViewModel.EnableSearchInputs = false;
    }

    protected override void ShortcutDelete()
    {
        if (!DeleteDeliveryScheduleButton.IsEnabled || DeleteDeliveryScheduleButton.Visibility != Visibility.Visible) return;

        DeleteDeliveryScheduleButton_Click(null, null);
    }

    private async void DeleteDeliveryScheduleButton_Click(object sender, RoutedEventArgs evt)
    {
        var s = ViewModel.SelectedDeliverySchedule;
        if (s == null)
            return;

        if (InteractionService.AskContinue("Leseplan löschen", $"Soll der Leseplan \"{s.Description}\" vom {s.Date:dd.MM.yyyy} wirklich unwiderruflich gelöscht werden?"))
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                await Task.Run(async () =>
                {
                    using var ctx = new AppDbContext();
                    // The schedule came from a context that is already disposed. Remove attaches
                    // it to the new context and marks it deleted.
                    ctx.Remove(s);
                    await ctx.SaveChangesAsync();
                });
                App.HintContextChange();
            }
            catch (Exception ex)
            {
                InteractionService.ShowDbException("Leseplan löschen", ex);
            }
            // Runs after both success and failure, since the exception is handled above.
            Mouse.OverrideCursor = null;
        }
    }

    protected override void ShortcutSave()
    {
        if (!SaveButton.IsEnabled || SaveButton.Visibility != Visibility.Visible) return;

        SaveButton_Click(null, null);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs evt)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        SaveButton.IsEnabled = false;
        try
        {
            // Year and DsNr of the selection are passed as the key. Both are null when creating,
            // because New cleared the selection.
            await DeliveryScheduleService.UpdateDeliverySchedule(ViewModel, ViewModel.SelectedDeliverySchedule?.Year, ViewModel.SelectedDeliverySchedule?.DsNr);
            App.HintContextChange();
        }
        catch (Exception ex)
        {
            InteractionService.ShowDbException("Leseplan aktualisieren", ex);
            // On failure the window stays in editing or creating mode, and Save is enabled again
            // for a retry.
            SaveButton.IsEnabled = true;
            return;
        }
        finally
        {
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

        // The search text is cleared only after the context has been renewed.
        await EnsureContextRenewed();
        ViewModel.SearchQuery = "";
    }

    protected override void ShortcutReset()
    {
        if (!ResetButton.IsEnabled || ResetButton.Visibility != Visibility.Visible) return;

        ResetButton_Click(null, null);
    }

    private void ResetButton_Click(object sender, RoutedEventArgs evt)
    {
        if (IsEditing)
        {
            // While editing, the form is restored from the selected schedule. While creating, it
            // is cleared and filled with defaults again.
            RefreshInputs();
        }
        else if (IsCreating)
        {
            ClearInputs();
            InitInputs();
        }
        UpdateButtons();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs evt)
    {
        IsEditing = false;
        IsCreating = false;

        DeliveryScheduleList.IsEnabled = true;

        HideSaveResetCancelButtons();
        ShowNewEditDeleteButtons();
        // Refilling from the selection discards unsaved edits before the inputs are locked.
        RefreshInputs();
        LockInputs();
        ViewModel.EnableSearchInputs = true;
    }

    private void FillInputs(DeliverySchedule s)
    {
        ClearOriginalValues();
        ClearDefaultValues();

        DeliveryScheduleService.FillInputs(ViewModel, s);
        FinishInputFilling();
    }

    /// <summary>
    /// Hides the base method, so only calls through this type clear the view-model fields before
    /// the base clears the controls.
    /// </summary>
    protected new void ClearInputs(bool validate = false)
    {
        DeliveryScheduleService.ClearInputs(ViewModel);
        base.ClearInputs(validate);
    }

    protected override void UpdateButtons()
    {
        if (!IsEditing && !IsCreating)
            return;

        // Reset needs any change. Save also needs every input to be valid, so an unchanged form
        // can't be saved.
        var resetEnabled = HasChanged;
        var saveEnabled = IsValid && resetEnabled;
        ResetButton.IsEnabled = resetEnabled;
        SaveButton.IsEnabled = saveEnabled;
    }

    private void FocusSearchInput()
    {
        // The search box is disabled while editing or creating, so focusing it then is skipped.
        if (IsEditing || IsCreating)
            return;

        SearchInput.Focus();
        SearchInput.SelectAll();
    }

    private void ShowSaveResetCancelButtons()
    {
        SaveButton.IsEnabled = false;
        ResetButton.IsEnabled = false;
        CancelButton.IsEnabled = true;

        ViewModel.EditingButtonsVisibility = Visibility.Visible;
    }

    private void HideSaveResetCancelButtons()
    {
        SaveButton.IsEnabled = false;
        ResetButton.IsEnabled = false;
        CancelButton.IsEnabled = false;

        // Hidden, not Collapsed: both button rows share one grid row, and only one of them is
        // visible at a time.
        ViewModel.EditingButtonsVisibility = Visibility.Hidden;
    }

    private void ShowNewEditDeleteButtons()
    {
        NewDeliveryScheduleButton.IsEnabled = true;
        EditDeliveryScheduleButton.IsEnabled = ViewModel.SelectedDeliverySchedule != null;
        DeleteDeliveryScheduleButton.IsEnabled = ViewModel.SelectedDeliverySchedule != null;

        ViewModel.ControlButtonsVisibility = Visibility.Visible;
    }

    private void HideNewEditDeleteButtons()
    {
        NewDeliveryScheduleButton.IsEnabled = false;
        EditDeliveryScheduleButton.IsEnabled = false;
        DeleteDeliveryScheduleButton.IsEnabled = false;

        ViewModel.ControlButtonsVisibility = Visibility.Hidden;
    }

    private void ScheduleDateInput_TextChanged(object sender, TextChangedEventArgs evt)
    {
        DateInput_TextChanged(sender, evt);

        // Each valid date change sets the registration end to two days earlier (a date of 15.09.
        // gives 13.09.). This overwrites any end date typed before.
        if (ViewModel.Date is { } d)
            ViewModel.AncmtToDate = d.AddDays(-2);
    }

    private void MaxWeightInput_TextChanged(object sender, TextChangedEventArgs evt)
    {
        InputTextChanged((TextBox)sender, Validator.CheckInteger((TextBox)sender, false, 6));
    }
}
