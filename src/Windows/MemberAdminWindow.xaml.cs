/*
 * Code-behind of the member administration window: it lists members matching a search, shows the
 * selected member in the input fields, and switches between a locked browsing state and an
 * unlocked editing or creating state. OnRenewContext loads the branch and default KG sources and
 * then calls RefreshList, which searches on a worker thread, replaces the list's items and builds
 * the status texts. A selection change runs RefreshInputs, which fills or clears the inputs. New
 * and Edit disable the list and unlock the inputs, while Save, Reset and Cancel end or restore
 * that state. The IsEditing and IsCreating flags gate focusing, shortcuts and the per-member
 * menus. The menu handlers hand document generation for the selected member or the list to
 * MemberService.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Elwig.Documents;
using Elwig.Dialogs;
using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.Services;
using Elwig.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Windows;

public partial class MemberAdminWindow : AdministrationWindow
{
    /// <summary>
    /// Window-local Ctrl+F command; the binding added in the constructor routes it to
    /// FocusSearchInput.
    /// </summary>
    private readonly RoutedCommand CtrlF = new("CtrlF", typeof(MemberAdminWindow), [new KeyGesture(Key.F, ModifierKeys.Control)]);

    // The nine phone and e-mail rows of the contact block; a row is shown or hidden as a whole.
    private readonly (ComboBox Type, TextBox Number, TextBox Comment)[] PhoneNrInputs;
    /// <summary>
    /// Label and input pairs for the e-mail rows, indexed from 0 like PhoneNrInputs, so index 0 is
    /// EmailAddress1.
    /// </summary>
    private readonly (Label Label, TextBox Input)[] EmailAddressInputs;

    /// <summary>
    /// The cast throws if DataContext is not a MemberAdminViewModel, which is why the constructor
    /// reads it only after InitializeComponent.
    /// </summary>
    public MemberAdminViewModel ViewModel => (MemberAdminViewModel)DataContext;

    public MemberAdminWindow()
    {
        InitializeComponent();
        CommandBindings.Add(new CommandBinding(CtrlF, FocusSearchInput));
        ViewModel.Init();

        // Index 0 holds row 1, so the nr argument of SetPhoneNrInputVisible runs from 0 to 8.
        PhoneNrInputs = [
            (PhoneNr1TypeInput, PhoneNr1Input, PhoneNr1CommentInput), (PhoneNr2TypeInput, PhoneNr2Input, PhoneNr2CommentInput),
            (PhoneNr3TypeInput, PhoneNr3Input, PhoneNr3CommentInput), (PhoneNr4TypeInput, PhoneNr4Input, PhoneNr4CommentInput),
            (PhoneNr5TypeInput, PhoneNr5Input, PhoneNr5CommentInput), (PhoneNr6TypeInput, PhoneNr6Input, PhoneNr6CommentInput),
            (PhoneNr7TypeInput, PhoneNr7Input, PhoneNr7CommentInput), (PhoneNr8TypeInput, PhoneNr8Input, PhoneNr8CommentInput),
            (PhoneNr9TypeInput, PhoneNr9Input, PhoneNr9CommentInput),
        ];
        EmailAddressInputs = [
            (EmailAddress1Label, EmailAddress1Input), (EmailAddress2Label, EmailAddress2Input), (EmailAddress3Label, EmailAddress3Input),
            (EmailAddress4Label, EmailAddress4Input), (EmailAddress5Label, EmailAddress5Input), (EmailAddress6Label, EmailAddress6Input),
            (EmailAddress7Label, EmailAddress7Input), (EmailAddress8Label, EmailAddress8Input), (EmailAddress9Label, EmailAddress9Input),
        ];

        // The search box and active-only switch are exempt inputs and these five are the required
        // inputs that the base class works with; RequiredInputs is set before InitInputs calls
        // ValidateRequiredInputs.
        ExemptInputs = [SearchInput, ActiveMemberInput];
        RequiredInputs = [MgNrInput, NameInput, AddressInput, PlzInput, OrtInput];

        // OrderingMemberList 0, 1 and 2 select ordering by MgNr, name and Ort; any other value
        // leaves all three flags false.
        ViewModel.MemberListOrderByMgNr = App.Client.OrderingMemberList == 0;
        ViewModel.MemberListOrderByName = App.Client.OrderingMemberList == 1;
        ViewModel.MemberListOrderByOrt = App.Client.OrderingMemberList == 2;
        // The business shares menu is only usable when member history is enabled.
        Menu_BusinessShares.IsEnabled = App.Client.EnableMemberHistory;
        ViewModel.EnableSearchInputs = true;
        // Start in the browsing state: the juridical name is hidden, only New, Edit and Delete are
        // shown, and the inputs are locked until New or Edit.
        ViewModel.JuridicalNameVisibility = Visibility.Hidden;
        HideSaveResetCancelButtons();
        ShowNewEditDeleteButtons();
        UpdateContactInfoVisibility();
        LockInputs();
    }

    /// <summary>
    /// The base renewal runs first, then the two selection sources are reloaded, and the list is
    /// refreshed last with the new context in place.
    /// </summary>
    protected override async Task OnRenewContext(AppDbContext ctx)
    {
        await base.OnRenewContext(ctx);
        ViewModel.BranchSource = await ctx.FetchBranches().ToListAsync();
        ViewModel.DefaultKgSource = await ctx.WbKgs.Select(k => k.AtKg).OrderBy(k => k.Name).ToListAsync();
        await RefreshList();
    }

    /// <summary>
    /// Selects the member in the list; filters that hide it are cleared first.
    /// </summary>
    public async void FocusMember(int mgnr)
    {
        // Ignored while editing or creating, because the list is disabled then and the inputs hold
        // unsaved values.
        if (IsEditing || IsCreating) return;
        // A null ItemsSource counts as not listed; if the member is absent (for example an exited
        // member while active-only is on), both filters are reset and the list is reloaded before
        // selecting.
        if (MemberList.ItemsSource?.Cast<Member>().All(m => m.MgNr != mgnr) ?? true)
        {
            ViewModel.SearchQuery = "";
            ViewModel.ShowOnlyActiveMembers = false;
            await RefreshList();
        }
        // The member is selected by its primary key, so the selection works on the newly loaded
        // instances.
        ControlUtils.SelectItemWithPk(MemberList, mgnr);
    }

    /// <summary>
    /// updateSort is true only for search-text changes; it is passed inverted to RenewItemsSource
    /// and makes the list scroll to the kept selection.
    /// </summary>
    private async Task RefreshList(bool updateSort = false)
    {
        var vm = ViewModel;
        // If a caller already set a wait cursor, this method leaves it alone, so only the caller
        // resets it.
        var cursor = Mouse.OverrideCursor != null;
        if (!cursor) Mouse.OverrideCursor = Cursors.Wait;
        // The filter state is captured before the await so results of an outdated search can be
        // recognised afterwards.
        var query = (vm.SearchQuery, vm.ShowOnlyActiveMembers);
        // Of the Count tuple only the member count and the three share sums are used; the other
        // fields are discarded.
        var (titles, members, (memberCount, _, _, allShares, allSharesRed, allSharesWhite, _), infos) = await Task.Run(async () =>
        {
            // SearchAll is only used for the titles and infos of the window title; its middle
            // result is discarded.
            var (titles, _, infos1) = await SearchService.SearchAll(vm.SearchQuery, vm.TextFilter, membersOnly: true);
            // Active means entered on or before today and without an exit date; a member whose
            // entry date is tomorrow is left out.
            var members = vm.ShowOnlyActiveMembers
                ? MemberService.Search(vm.SearchQuery, vm.TextFilter)
                    .Where(m => m.EntryDate <= DateOnly.FromDateTime(DateTime.Today) && m.ExitDate == null).ToList()
                : MemberService.Search(vm.SearchQuery, vm.TextFilter);
            // Counts come from the unfiltered search and ignore the active-only switch, so memberCount
            // can be larger than the listed count; the share sums feed the bracketed share totals.
            var counts = MemberService.Count(vm.SearchQuery, vm.TextFilter);
            return (titles, members, counts, infos1);
        });
        // The cursor is restored even when the results turn out to be outdated.
        if (!cursor) Mouse.OverrideCursor = null;
        // If the query or the active-only switch changed during the search, a newer RefreshList
        // call renders its own results, so these are dropped.
        if (query != (ViewModel.SearchQuery, ViewModel.ShowOnlyActiveMembers)) return; // Another search was started

        ViewModel.Title = Utils.GetTitle("Mitglieder", titles, infos);
        // MemberList_SelectionChanged is handed over with the new items; the selection default is
        // Clear while a text filter is set and No otherwise.
        ControlUtils.RenewItemsSource(MemberList, members, MemberList_SelectionChanged,
            ViewModel.TextFilter.Count > 0 ? ControlUtils.RenewSourceDefault.Clear : ControlUtils.RenewSourceDefault.No, !updateSort);
        if (updateSort && MemberList.SelectedItem != null) MemberList.ScrollIntoView(MemberList.SelectedItem);
        // Shows the listed count followed by the count from Count in brackets, for example "42
        // (57)".
        ViewModel.StatusMembers = $"{members.Count:N0} ({memberCount:N0})";
        // Share sums cover only the members currently listed, unlike the ones that come from
        // Count.
        var shares = members.Sum(m => m.Shares);
        var sharesRed = members.Sum(m => m.SharesRed);
        var sharesWhite = members.Sum(m => m.SharesWhite);
        // Only non-zero parts are shown, the red one in dark red and the white one in dark green;
        // if all three are zero a single 0 is shown.
        var shareParts = new List<(int, Brush?)>();
        if (shares > 0) shareParts.Add((shares, null));
        if (sharesRed > 0) shareParts.Add((sharesRed, Brushes.DarkRed));
        if (sharesWhite > 0) shareParts.Add((sharesWhite, Brushes.DarkGreen));
        if (shareParts.Count == 0) shareParts.Add((0, null));
        var allShareParts = new List<(int, Brush?)>();
        if (allShares > 0) allShareParts.Add((allShares, null));
        if (allSharesRed > 0) allShareParts.Add((allSharesRed, Brushes.DarkRed));
        if (allSharesWhite > 0) allShareParts.Add((allSharesWhite, Brushes.DarkGreen));
        if (allShareParts.Count == 0) allShareParts.Add((0, null));
        // With listed sums 120, 0, 30 and overall sums 150, 0, 40 this builds "Geschäftsanteile:
        // 120+30 (150+40)", with 30 and 40 in dark green.
        var runs = new List<Run> { new("Geschäftsanteile: ") };
        runs.AddRange(shareParts.Select(s => new Run(s.Item1.ToString("N0")) { Foreground = s.Item2 }).Join(() => new Run("+")));
        runs.Add(new(" ("));
        runs.AddRange(allShareParts.Select(s => new Run(s.Item1.ToString("N0")) { Foreground = s.Item2 }).Join(() => new Run("+")));
        runs.Add(new(")"));
        // The TextBlock is created once and reused, and later refreshes only replace its inlines.
        if (ViewModel.StatusBusinessShares == null) ViewModel.StatusBusinessShares = new TextBlock();
        else ViewModel.StatusBusinessShares.Inlines.Clear();
        ViewModel.StatusBusinessShares.Inlines.AddRange(runs);
    }

    /// <summary>
    /// validate only matters when no member is selected, where it is passed on to ClearInputs.
    /// </summary>
    private void RefreshInputs(bool validate = false)
    {
        // States are cleared before filling and again after clearing, so no validation marks from
        // the previous member remain.
        ClearInputStates();
        if (ViewModel.SelectedMember is { } m)
        {
            EditMemberButton.IsEnabled = true;
            DeleteMemberButton.IsEnabled = true;
            FillInputs(m);
        }
        else
        {
            EditMemberButton.IsEnabled = false;
            DeleteMemberButton.IsEnabled = false;
            ClearOriginalValues();
            ClearDefaultValues();
            ClearInputs(validate);
            ClearInputStates();
        }
        GC.Collect();
    }

    /// <summary>
    /// Prepares the inputs for a new member: old originals and defaults are dropped, MemberService
    /// fills the view model, and then the business share fields start at 0.
    /// </summary>
    private async Task InitInputs()
    {
        ClearOriginalValues();
        ClearDefaultValues();
        await MemberService.InitInputs(ViewModel);
        // With member history all three share fields are set to 0 but none is registered as a
        // default; otherwise only field 3 (red/white clients) or field 2 is.
        if (App.Client.EnableMemberHistory)
        {
            BusinessShares1Input.Text = "0";
            BusinessShares2Input.Text = "0";
            BusinessShares3Input.Text = "0";
        }
        else if (App.Client.HasRedWhite)
        {
            BusinessShares3Input.Text = "0";
            SetDefaultValue(BusinessShares3Input);
        }
        else
        {
            BusinessShares2Input.Text = "0";
            SetDefaultValue(BusinessShares2Input);
        }
        // These are registered after MemberService has filled them, so the defaults recorded are
        // the filled-in values.
        SetDefaultValue(MgNrInput);
        SetDefaultValue(EntryDateInput);
        SetDefaultValue(ActiveInput);
        // Runs last, so the required-input check sees the initial values.
        ValidateRequiredInputs();
    }

    /// <summary>
    /// nr is the 0-based row. If position is given, the row moves to a top margin of 10 + 30 ×
    /// position; position 2 gives 70. Hidden rows still take up their layout space.
    /// </summary>
    private void SetPhoneNrInputVisible(int nr, bool visible, int? position = null)
    {
        var input = PhoneNrInputs[nr];
        if (position != null)
        {
            var p = 10 + position.Value * 30;
            input.Type.Margin = new(6, p, 5, 0);
            input.Number.Margin = new(0, p, 5, 0);
            input.Comment.Margin = new(0, p, 10, 0);
        }
        var v = visible ? Visibility.Visible : Visibility.Hidden;
        input.Type.Visibility = v;
        input.Number.Visibility = v;
        input.Comment.Visibility = v;
    }

    /// <summary>
    /// Same as SetPhoneNrInputVisible for e-mail rows: position 1 gives a top margin of 40, with
    /// the label inset by 10 on the left.
    /// </summary>
    private void SetEmailAddressInputVisible(int nr, bool visible, int? position = null)
    {
        var input = EmailAddressInputs[nr];
        if (position != null)
        {
            var p = 10 + position.Value * 30;
            input.Label.Margin = new(10, p, 0, 0);
            input.Input.Margin = new(0, p, 10, 0);
        }
        var v = visible ? Visibility.Visible : Visibility.Hidden;
        input.Label.Visibility = v;
        input.Input.Visibility = v;
    }

    /// <summary>
    /// The inputs follow the selection. The per-member export and contact menus are enabled only
    /// while browsing with a member selected, and upload also needs a configured sync URL.
    /// </summary>
    private void MemberList_SelectionChanged(object sender, RoutedEventArgs evt)
    {
        RefreshInputs();

        if (MemberList.SelectedItem is Member)
        {
            Menu_Export_ExportSelected.IsEnabled = !IsEditing && !IsCreating;
            Menu_Export_UploadSelected.IsEnabled = !IsEditing && !IsCreating && App.Config.SyncUrl != null;
            Menu_Contacts_Selected.IsEnabled = !IsEditing && !IsCreating;
        }
        else
        {
            Menu_Export_ExportSelected.IsEnabled = false;
            Menu_Export_UploadSelected.IsEnabled = false;
            Menu_Contacts_Selected.IsEnabled = false;
        }
    }

    /// <summary>
    /// Changes that arrive before a context has loaded are ignored; OnRenewContext does the first
    /// refresh.
    /// </summary>
    private async void ActiveMemberInput_Changed(object sender, RoutedEventArgs evt)
    {
        if (!HasContextLoaded) return;
        await RefreshList();
    }

    /// <summary>
    /// Shortcuts act only when the button is enabled and visible, so they follow the same state as
    /// the buttons; the handler ignores its null arguments.
    /// </summary>
    protected override void ShortcutNew()
    {
        if (!NewMemberButton.IsEnabled || NewMemberButton.Visibility != Visibility.Visible) return;
        NewMemberButton_Click(null!, null!);
    }

    /// <summary>
    /// Clearing the selection and the two area commitment settings drops anything left from the
    /// previous member before InitInputs fills the defaults; search stays disabled until Save or
    /// Cancel.
    /// </summary>
    private async void NewMemberButton_Click(object sender, RoutedEventArgs evt)
    {
        IsCreating = true;
        MemberList.IsEnabled = false;
        ViewModel.SelectedMember = null;
        ViewModel.TransferPredecessorAreaCmts = null;
        ViewModel.CancelAreaCmts = null;
        HideNewEditDeleteButtons();
        ShowSaveResetCancelButtons();
        UnlockInputs();
        UpdateContactInfoVisibility(true);
        await InitInputs();
        ViewModel.EnableSearchInputs = false;
    }

    protected override void ShortcutEdit()
    {
        if (!EditMemberButton.IsEnabled || EditMemberButton.Visibility != Visibility.Visible) return;
        EditMemberButton_Click(null!, null!);
    }

    /// <summary>
    /// Needs a selected member. Unlike New it keeps the current values in the inputs and only
    /// unlocks them.
    /// </summary>
    private void EditMemberButton_Click(object sender, RoutedEventArgs evt)
    {
        if (ViewModel.SelectedMember is null) return;
        IsEditing = true;
        MemberList.IsEnabled = false;
        ViewModel.TransferPredecessorAreaCmts = null;
        ViewModel.CancelAreaCmts = null;
        HideNewEditDeleteButtons();
        ShowSaveResetCancelButtons();
        UnlockInputs();
        UpdateContactInfoVisibility(true);
        ViewModel.EnableSearchInputs = false;
        UpdateOrganic();
    }

    protected override void ShortcutDelete()
    {
        if (!DeleteMemberButton.IsEnabled || DeleteMemberButton.Visibility != Visibility.Visible) return;
        DeleteMemberButton_Click(null!, null!);
    }

    /// <summary>
    /// The related area commitments, deliveries and credits are counted first so the dialog can
    /// show them; nothing is deleted unless the dialog returns true.
    /// </summary>
    private async void DeleteMemberButton_Click(object sender, RoutedEventArgs evt)
    {
        if (ViewModel.SelectedMember is not { } m) return;
        int areaCmts = 0, deliveries = 0, credits = 0;
        using (var ctx = new AppDbContext())
        {
            areaCmts = await ctx.AreaCommitments.Where(c => c.MgNr == m.MgNr).CountAsync();
            deliveries = await ctx.Deliveries.Where(d => d.MgNr == m.MgNr).CountAsync();
            credits = await ctx.Credits.Where(c => c.MgNr == m.MgNr).CountAsync();
        }
        var dialog = new DeleteMemberDialog(m.MgNr, m.AdministrativeName, areaCmts, deliveries, credits);
        if (dialog.ShowDialog() != true) return;

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The dialog's three choices decide which related data are deleted with the member; a
            // failure is shown and the cursor is reset in both cases.
            await MemberService.DeleteMember(m.MgNr, dialog.DeletePaymentData, dialog.DeleteDeliveries, dialog.DeleteAreaCmts);
            App.HintContextChange();
        }
        catch (Exception e)
        {
            InteractionService.ShowDbException("Mitglied löschen", e);
        }
        Mouse.OverrideCursor = null;
    }

    protected override void ShortcutSave()
    {
        if (!SaveButton.IsEnabled || SaveButton.Visibility != Visibility.Visible) return;
        SaveButton_Click(null!, null!);
    }

    /// <summary>
    /// SelectedMember?.MgNr is null while creating, and UpdateMember returns the number of the
    /// saved member, which is focused at the end.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs evt)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        SaveButton.IsEnabled = false;
        int mgnr;
        try
        {
            mgnr = await MemberService.UpdateMember(ViewModel, ViewModel.SelectedMember?.MgNr);
            App.HintContextChange();
        }
        catch (Exception e)
        {
            InteractionService.ShowDbException("Mitglied aktualisieren", e);
            SaveButton.IsEnabled = true;
            Mouse.OverrideCursor = null;
            return;
        }

        // The flags must be cleared before FocusMember, which returns early while editing or
        // creating.
        IsEditing = false;
        IsCreating = false;
        MemberList.IsEnabled = true;
        HideSaveResetCancelButtons();
        ShowNewEditDeleteButtons();
        LockInputs();
        UpdateContactInfoVisibility(false);
        ViewModel.EnableSearchInputs = true;
        FinishInputFilling();
        // The context is renewed and the search cleared before focusing, so the saved member can
        // be found in the reloaded list.
        await EnsureContextRenewed();
        ViewModel.SearchQuery = "";
        // The cursor is reset here so that the RefreshList called by FocusMember can set and clear
        // its own.
        Mouse.OverrideCursor = null;
        FocusMember(mgnr);
    }

    protected override void ShortcutReset()
    {
        if (!ResetButton.IsEnabled || ResetButton.Visibility != Visibility.Visible) return;
        ResetButton_Click(null!, null!);
    }

    /// <summary>
    /// While editing the inputs are refilled from the selected member; while creating they are
    /// cleared and given fresh defaults.
    /// </summary>
    private async void ResetButton_Click(object sender, RoutedEventArgs evt)
    {
        ViewModel.TransferPredecessorAreaCmts = null;
        ViewModel.CancelAreaCmts = null;
        if (IsEditing)
        {
            RefreshInputs();
        }
        else if (IsCreating)
        {
            ClearInputs();
            await InitInputs();
        }
        UpdateButtons();
    }

    /// <summary>
    /// RefreshInputs runs before LockInputs and restores the selected member's stored values, or
    /// empty inputs when creating started without a selection.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs evt)
    {
        IsEditing = false;
        IsCreating = false;
        MemberList.IsEnabled = true;
        ViewModel.TransferPredecessorAreaCmts = null;
        ViewModel.CancelAreaCmts = null;
        HideSaveResetCancelButtons();
        ShowNewEditDeleteButtons();
        RefreshInputs();
        LockInputs();
        UpdateContactInfoVisibility(false);
        ViewModel.EnableSearchInputs = true;
    }

    /// <summary>
    /// SelectedMember is dereferenced without a check, so this button must only be clickable with a
    /// member selected.
    /// </summary>
    private void BusinessSharesButton_Click(object sender, RoutedEventArgs evt)
    {
        App.FocusMemberBusinessSharesWindow(ViewModel.SelectedMember!.MgNr);
    }

    private void AreaCommitmentButton_Click(object sender, RoutedEventArgs evt)
    {
        App.FocusMemberAreaCmts(ViewModel.SelectedMember!.MgNr);
    }

    private void DeliveryButton_Click(object sender, RoutedEventArgs evt)
    {
        App.FocusMemberDeliveries(ViewModel.SelectedMember!.MgNr);
    }

    /// <summary>
    /// Search-text changes pass true so the kept selection is scrolled into view.
    /// </summary>
    private async void SearchInput_TextChanged(object sender, RoutedEventArgs evt)
    {
        if (!HasContextLoaded) return;
        await RefreshList(true);
    }

    private void Menu_Contact_Email_Click(object sender, RoutedEventArgs evt)
    {
        if (ViewModel.SelectedMember is not { } m) return;
        // Opens one mail to all of the member's e-mail addresses.
        Utils.MailTo(m.EmailAddresses.Select(a => a.Address));
    }

    /// <summary>
    /// The letterhead is generated and printed on a worker thread; with the Debug setting it is
    /// shown instead of printed.
    /// </summary>
    private async void Menu_Contact_Letterhead_Click(object sender, RoutedEventArgs evt)
    {
        if (ViewModel.SelectedMember is not { } m) return;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            await Task.Run(async () =>
            {
                using var doc = new Letterhead(m);
                using (var ctx = new AppDbContext()) await doc.Generate(ctx);
                if (!App.Config.Debug) await doc.Print(1);
                else doc.Show();
            });
        }
        catch (Exception e) { InteractionService.ShowException(e); }
        Mouse.OverrideCursor = null;
    }

    private async void Menu_MemberDataSheet_Show_Click(object sender, RoutedEventArgs evt)
    {
        if (ViewModel.SelectedMember is not { } m) return;
        await MemberService.GenerateMemberDataSheet(m, ExportMode.Show);
    }

    private async void Menu_MemberDataSheet_SavePdf_Click(object sender, RoutedEventArgs evt)
    {
        if (ViewModel.SelectedMember is not { } m) return;
        await MemberService.GenerateMemberDataSheet(m, ExportMode.SavePdf);
    }

    private async void Menu_MemberDataSheet_Print_Click(object sender, RoutedEventArgs evt)
    {
        if (ViewModel.SelectedMember is not { } m) return;
        await MemberService.GenerateMemberDataSheet(m, ExportMode.Print);
    }

    private async void Menu_MemberDataSheet_Email_Click(object sender, RoutedEventArgs evt)
    {
        if (ViewModel.SelectedMember is not { } m) return;
        if (!InteractionService.AskQuestion("Stammdatenblatt verschicken", "Soll eine E-Mail verschickt werden?", true)) return;
        await MemberService.GenerateMemberDataSheet(m, ExportMode.Email);
    }

    /// <summary>
    /// The AllActive handlers export all active members, while the FromFilters handlers below
    /// export according to the window's current filters.
    /// </summary>
    private async void Menu_List_SaveActive_Click(object sender, RoutedEventArgs evt)
    {
        await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.AllActive, ExportMode.SaveList);
    }

    private async void Menu_List_ShowActive_Click(object sender, RoutedEventArgs evt)
    {
        await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.AllActive, ExportMode.Show);
    }

    private async void Menu_List_SavePdfActive_Click(object sender, RoutedEventArgs evt)
    {
        await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.AllActive, ExportMode.SavePdf);
    }

    private async void Menu_List_PrintActive_Click(object sender, RoutedEventArgs evt)
    {
        await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.AllActive, ExportMode.Print);
    }

    private async void Menu_List_SaveFilters_Click(object sender, RoutedEventArgs evt)
    {
        await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.FromFilters, ExportMode.SaveList);
    }

    private async void Menu_List_ShowFilters_Click(object sender, RoutedEventArgs evt)
    {
        await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.FromFilters, ExportMode.Show);
    }

    private async void Menu_List_SavePdfFilters_Click(object sender, RoutedEventArgs evt)
    {
        await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.FromFilters, ExportMode.SavePdf);
    }

    private async void Menu_List_PrintFilters_Click(object sender, RoutedEventArgs evt)
    {
        await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.FromFilters, ExportMode.Print);
    }

    /// <summary>
    /// Uses the season from Utils.CurrentLastSeason; e-mail sending needs a confirmation, while the
    /// other modes run directly.
    /// </summary>
    private async Task GenerateDeliveryConfirmation(ExportMode mode)
    {
        if (ViewModel.SelectedMember is not { } m) return;
        if (mode == ExportMode.Email && !InteractionService.AskQuestion("Anlieferungsbestätigung verschicken", "Soll eine E-Mail verschickt werden?", true)) return;
        await MemberService.GenerateDeliveryConfirmation(m, Utils.CurrentLastSeason, mode);
    }

    private async void Menu_DeliveryConfirmation_Show_Click(object sender, RoutedEventArgs evt) => await GenerateDeliveryConfirmation(ExportMode.Show);
    private async void Menu_DeliveryConfirmation_SavePdf_Click(object sender, RoutedEventArgs evt) => await GenerateDeliveryConfirmation(ExportMode.SavePdf);
    private async void Menu_DeliveryConfirmation_Print_Click(object sender, RoutedEventArgs evt) => await GenerateDeliveryConfirmation(ExportMode.Print);
    private async void Menu_DeliveryConfirmation_Email_Click(object sender, RoutedEventArgs evt) => await GenerateDeliveryConfirmation(ExportMode.Email);

    /// <summary>
    /// The credit note of the member's latest payment variant of the current season.
    /// </summary>
    private async Task GenerateCreditNote(ExportMode mode)
    {
        if (ViewModel.SelectedMember is not { } m) return;
        int? avnr;
        // Ordering by AvNr descending picks the highest variant number; the cast to int? makes the
        // query return null rather than 0 when the member has no credit that season.
        using (var ctx = new AppDbContext())
            avnr = await ctx.Credits.Where(c => c.MgNr == m.MgNr && c.Year == Utils.CurrentLastSeason)
                .OrderByDescending(c => c.AvNr).Select(c => (int?)c.AvNr).FirstOrDefaultAsync();
        if (avnr is not int a)
        {
            InteractionService.ShowWarning("Traubengutschrift", $"Für die Saison {Utils.CurrentLastSeason} gibt es keine Traubengutschrift für dieses Mitglied.");
            return;
        }
        // The e-mail question is asked only after a credit note was found, so nothing is asked
        // when there is nothing to send.
        if (mode == ExportMode.Email && !InteractionService.AskQuestion("Traubengutschrift verschicken", "Soll eine E-Mail verschickt werden?", true)) return;
        await MemberService.GenerateCreditNote(m, Utils.CurrentLastSeason, a, mode);
    }

    private async void Menu_CreditNote_Show_Click(object sender, RoutedEventArgs evt) => await GenerateCreditNote(ExportMode.Show);
    private async void Menu_CreditNote_SavePdf_Click(object sender, RoutedEventArgs evt) => await GenerateCreditNote(ExportMode.SavePdf);
    private async void Menu_CreditNote_Print_Click(object sender, RoutedEventArgs evt) => await GenerateCreditNote(ExportMode.Print);
    private async void Menu_CreditNote_Email_Click(object sender, RoutedEventArgs evt) => await GenerateCreditNote(ExportMode.Email);
}
