/*
 * Event handlers for the member administration window: menu commands for lists, exports, uploads
 * and contacts, button state, contact slot visibility, input validation, and the organic
 * certificate lookup. Menu and export handlers hand the view model to MemberService or
 * MemberBusinessSharesService and await the result. Input handlers wrap the base window's
 * validation with the selected member and refresh the buttons. Two checkbox and focus handlers
 * query the database for running area commitments and store the season picked in a dialog on the
 * view model. The organic status is fetched in the background and written back through the main
 * dispatcher.
 */
using CommunityToolkit.Mvvm.Input;
using Elwig.Dialogs;
using Elwig.Helpers;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Elwig.Windows {
    public partial class MemberAdminWindow : AdministrationWindow {

        /// <summary>
        /// Each list, export and contact handler forwards to MemberService.GenerateMemberList with
        /// a subject (all members, the current filters, or the selection) and an export mode; the
        /// service does all the work.
        /// </summary>
        private async void Menu_List_SaveAll_Click(object sender, RoutedEventArgs evt) {
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.All, ExportMode.SaveList);
        }

        private async void Menu_List_ShowAll_Click(object sender, RoutedEventArgs evt) {
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.All, ExportMode.Show);
        }

        private async void Menu_List_SavePdfAll_Click(object sender, RoutedEventArgs evt) {
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.All, ExportMode.SavePdf);
        }

        private async void Menu_List_PrintAll_Click(object sender, RoutedEventArgs evt) {
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.All, ExportMode.Print);
        }

        private async void Menu_Export_ExportAll_Click(object sender, RoutedEventArgs evt) {
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.All, ExportMode.Export);
        }

        private async void Menu_Export_ExportFilters_Click(object sender, RoutedEventArgs evt) {
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.FromFilters, ExportMode.Export);
        }

        private async void Menu_Export_ExportSelected_Click(object sender, RoutedEventArgs evt) {
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.Selected, ExportMode.Export);
        }

        private async void Menu_Export_UploadAll_Click(object sender, RoutedEventArgs evt) {
            // Uploads need a configured sync URL; without one the click silently does nothing.
            if (App.Config.SyncUrl == null) return;
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.All, ExportMode.Upload);
        }

        private async void Menu_Export_UploadFilters_Click(object sender, RoutedEventArgs evt) {
            if (App.Config.SyncUrl == null) return;
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.FromFilters, ExportMode.Upload);
        }

        private async void Menu_Export_UploadSelected_Click(object sender, RoutedEventArgs evt) {
            if (App.Config.SyncUrl == null) return;
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.Selected, ExportMode.Upload);
        }

        private async void Menu_Contacts_All_Click(object sender, RoutedEventArgs evt) {
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.All, ExportMode.Vcf);
        }

        private async void Menu_Contacts_Filters_Click(object sender, RoutedEventArgs evt) {
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.FromFilters, ExportMode.Vcf);
        }

        private async void Menu_Contacts_Selected_Click(object sender, RoutedEventArgs evt) {
            await MemberService.GenerateMemberList(ViewModel, MemberService.ExportSubject.Selected, ExportMode.Vcf);
        }

        /// <summary>
        /// The submenu is reopened so the ordering choice stays visible. Indices 0, 1 and 2 stand
        /// for member number, name and place, and exactly one of the three view model flags is set.
        /// UpdateValues is awaited even when the sender matches none of the three items, in which
        /// case nothing changed before it.
        /// </summary>
        private async void Menu_List_Order_Click(object sender, RoutedEventArgs evt) {
            Menu_List.IsSubmenuOpen = true;
            if (sender == Menu_List_OrderMgNr) {
                App.Client.OrderingMemberList = 0;
                ViewModel.MemberListOrderByMgNr = true;
                ViewModel.MemberListOrderByName = false;
                ViewModel.MemberListOrderByOrt = false;
            } else if (sender == Menu_List_OrderName) {
                App.Client.OrderingMemberList = 1;
                ViewModel.MemberListOrderByMgNr = false;
                ViewModel.MemberListOrderByName = true;
                ViewModel.MemberListOrderByOrt = false;
            } else if (sender == Menu_List_OrderOrt) {
                App.Client.OrderingMemberList = 2;
                ViewModel.MemberListOrderByMgNr = false;
                ViewModel.MemberListOrderByName = false;
                ViewModel.MemberListOrderByOrt = true;
            }
            await App.Client.UpdateValues();
        }

        /// <summary>
        /// Saves the pending business share movements as a list.
        /// </summary>
        private async void Menu_BusinessShares_SavePending_Click(object sender, RoutedEventArgs evt) {
            await MemberBusinessSharesService.GenerateMemberMovements(MemberBusinessSharesService.ExportSubject.Pending, ExportMode.SaveList);
        }

        private void FocusSearchInput(object sender, RoutedEventArgs evt) {
            // Focus is moved only outside edit and create mode, so a shortcut does not pull focus
            // out of a form being filled in. SelectAll lets typing replace the old search text.
            if (!IsEditing && !IsCreating) {
                SearchInput.Focus();
                SearchInput.SelectAll();
            }
        }

        private void ShowSaveResetCancelButtons() {
            // Save and Reset start disabled; UpdateButtons enables them once inputs have changed.
            // Cancel is always available while editing.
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

        private void ShowNewEditDeleteButtons() {
            NewMemberButton.IsEnabled = true;
            // Edit and Delete need a selected member, New does not.
            EditMemberButton.IsEnabled = ViewModel.SelectedMember != null;
            DeleteMemberButton.IsEnabled = ViewModel.SelectedMember != null;
            ViewModel.ControlButtonsVisibility = Visibility.Visible;
        }

        private void HideNewEditDeleteButtons() {
            NewMemberButton.IsEnabled = false;
            EditMemberButton.IsEnabled = false;
            DeleteMemberButton.IsEnabled = false;
            ViewModel.ControlButtonsVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// A slot is visible when its input has text or the selected member has a stored entry for
        /// it (Nr is 1-based, hence Nr - 1 == i). With extra, one blank slot is also shown after
        /// each filled slot, and always at index 0.
        /// </summary>
        private void UpdateContactInfoVisibility(bool extra = false) {
            var m = ViewModel.SelectedMember;
            // n is shared by both loops, so visible phone inputs get positions after the visible
            // email inputs; hidden inputs get null.
            var n = 0;

            {
                var c = true;

                for (var i = 0; i < EmailAddressInputs.Length; i++) {
                    var hasValue = !string.IsNullOrWhiteSpace(EmailAddressInputs[i].Input.Text)
                        || (m?.EmailAddresses.Any(a => a.Nr - 1 == i) ?? false);

                    // Trace with extra and slots [filled, empty, empty]: slot 0 is visible and
                    // sets c; slot 1 is visible as the blank slot and clears c; slot 2 stays
                    // hidden.
                    var v = hasValue || (extra && c);
                    SetEmailAddressInputVisible(i, v, v ? n++ : null);

                    c = hasValue;
                }
            }

            {
                var c = true;

                for (var i = 0; i < PhoneNrInputs.Length; i++) {
                    var hasValue = !string.IsNullOrWhiteSpace(PhoneNrInputs[i].Number.Text)
                        || (m?.TelephoneNumbers.Any(t => t.Nr - 1 == i) ?? false);

                    var v = hasValue || (extra && c);
                    SetPhoneNrInputVisible(i, v, v ? n++ : null);

                    c = hasValue;
                }
            }
        }

        private void FillInputs(Member m) {
            // Original and default values are cleared before filling, so FinishInputFilling can
            // record the freshly filled values as the new baseline. The extra blank contact slots
            // are shown only in edit or create mode.
            ClearOriginalValues();
            ClearDefaultValues();
            MemberService.FillInputs(ViewModel, m);
            UpdateContactInfoVisibility(IsEditing || IsCreating);
            FinishInputFilling();
        }

        protected new void ClearInputs(bool validate = false) {
            MemberService.ClearInputs(ViewModel);
            // Business share inputs are cleared only when member history is enabled.
            // base.ClearInputs runs last, after the member-specific clearing.
            if (App.Client.EnableMemberHistory) {
                BusinessShares1Input.Text = "";
                BusinessShares2Input.Text = "";
                BusinessShares3Input.Text = "";
                ControlUtils.ClearInputState(BusinessShares1Input);
                ControlUtils.ClearInputState(BusinessShares2Input);
                ControlUtils.ClearInputState(BusinessShares3Input);
            }
            base.ClearInputs(validate);
        }

        protected override void UpdateButtons() {
            // Outside edit and create mode the buttons are left as they are. Example: changed but
            // invalid inputs enable Reset and keep Save disabled.
            if (!IsEditing && !IsCreating) return;

            var c = HasChanged;
            var v = IsValid;

            ResetButton.IsEnabled = c;
            SaveButton.IsEnabled = v && c;
        }

        /// <summary>
        /// Adapts member checkers to the base handler by passing the input's required flag and the
        /// currently selected member, which may be null.
        /// </summary>
        protected new void InputTextChanged(TextBox input, Func<TextBox, bool, Member?, ValidationResult> checker) {
            base.InputTextChanged(input, checker(input, SenderIsRequired(input), ViewModel.SelectedMember));
        }

        protected new void InputLostFocus(TextBox input, Func<TextBox, bool, Member?, ValidationResult> checker, string? msg = null) {
            base.InputLostFocus(input, checker(input, SenderIsRequired(input), ViewModel.SelectedMember), msg);
        }

        private void MgNrInput_TextChanged(object sender, RoutedEventArgs evt) {
            InputTextChanged((TextBox)sender, Validator.CheckNewMgNr);
        }

        private void MgNrInput_LostFocus(object sender, RoutedEventArgs evt) {
            InputLostFocus((TextBox)sender, Validator.CheckNewMgNr);
        }

        private void PredecessorMgNrInput_TextChanged(object sender, RoutedEventArgs evt) {
            InputTextChanged((TextBox)sender, Validator.CheckPredecessorMgNr);
        }

        private async void PredecessorMgNrInput_LostFocus(object sender, RoutedEventArgs evt) {
            InputLostFocus((TextBox)sender, Validator.CheckPredecessorMgNr);
            // The active area commitments of a newly entered predecessor may be taken over from a
            // chosen season on (MemberService.UpdateMember does the transfer on saving).
            if ((!IsEditing && !IsCreating) || !InputHasChanged(PredecessorMgNrInput) || !GetInputValid(PredecessorMgNrInput) ||
                ViewModel.PredecessorMgNr is not int mgnr) return;
            using var ctx = new AppDbContext();
            var p = await ctx.Members.FindAsync(mgnr);
            // Only commitments that are still running count, meaning those with no end year or one
            // ending in the current last season or later.
            var cmts = await ctx.AreaCommitments.Where(c => c.MgNr == mgnr && (c.YearTo == null || c.YearTo >= Utils.CurrentLastSeason)).ToListAsync();
            // An unknown predecessor or one without running commitments shows no dialog.
            if (p == null || cmts.Count == 0) return;
            // For a new member without a selection, the name typed so far is used as the
            // successor's name.
            var d = new AreaCmtTransferDialog(p.AdministrativeName, ViewModel.SelectedMember?.AdministrativeName ?? ViewModel.Name, cmts.Count, cmts.Sum(c => c.Area));
            // Closing the dialog without confirming clears any earlier transfer choice.
            ViewModel.TransferPredecessorAreaCmts = d.ShowDialog() == true ? d.SuccessorSeason : null;
        }

        private void EmailAddressInput_TextChanged(object sender, TextChangedEventArgs evt) {
            // With email contact enabled, the first address is validated as required; all other
            // cases use the base handler. Slot visibility is recomputed after each edit, so the
            // blank slot follows the typing.
            if (sender == EmailAddress1Input && ViewModel.ContactViaEmail) {
                InputTextChanged((TextBox)sender, Validator.CheckEmailAddress((TextBox)sender, true));
            } else {
                base.EmailAddressInput_TextChanged(sender, evt);
            }
            UpdateContactInfoVisibility(IsEditing || IsCreating);
        }

        private void PhoneNrInput_TextChanged(object sender, TextChangedEventArgs evt) {
            base.PhoneNrInput_TextChanged(sender, evt);
            UpdateContactInfoVisibility(IsEditing || IsCreating);
        }

        private void ContactEmailInput_Changed(object sender, RoutedEventArgs evt) {
            CheckBox_Changed(sender, evt);
            // The first address is validated again because whether it is required depends on this
            // checkbox. A synthetic text-changed event with UndoAction.None reuses the email
            // handler.
            EmailAddressInput_TextChanged(EmailAddress1Input, new TextChangedEventArgs(evt.RoutedEvent, UndoAction.None));
        }

        private void KgDetailsButton_Click(object sender, RoutedEventArgs evt) {
            // Opens the origin hierarchy focused on the selected cadastral Kg, or unfocused when
            // none is selected.
            if (DefaultKgInput.SelectedItem is AT_Kg k) {
                App.FocusOriginHierarchyKg(k.KgNr);
                return;
            }
            App.FocusOriginHierarchy();
        }

        private void MemberReferenceButton_Click(object sender, RoutedEventArgs evt) {
            // Jumps to the predecessor only when the selected member has one.
            if (ViewModel.SelectedMember is not Member m || m.PredecessorMgNr == null) return;
            FocusMember(m.PredecessorMgNr.Value);
        }

        private async void ActiveInput_Changed(object sender, RoutedEventArgs evt) {
            CheckBox_Changed(sender, evt);
            // When a member is set inactive, the active area commitments may be cancelled after a
            // chosen season (MemberService.UpdateMember does the cancelling on saving).
            if (!IsEditing || ViewModel.IsActive || ViewModel.SelectedMember is not Member m) {
                ViewModel.CancelAreaCmts = null;
                return;
            }
            using var ctx = new AppDbContext();
            var cmts = await ctx.AreaCommitments.Where(c => c.MgNr == m.MgNr && (c.YearTo == null || c.YearTo >= Utils.CurrentLastSeason)).ToListAsync();
            // Without running commitments, CancelAreaCmts is left unchanged and no dialog appears.
            if (cmts.Count == 0) return;
            var d = new AreaCmtTransferDialog(m.AdministrativeName, cmts.Count, cmts.Sum(c => c.Area));
            ViewModel.CancelAreaCmts = d.ShowDialog() == true ? d.CancelSeason : null;
        }

        private void JuridicalPersonInput_Changed(object sender, RoutedEventArgs evt) {
            CheckBox_Changed(sender, evt);
            // The juridical layout stretches the name input over three columns and relabels the
            // birthday and deceased fields as founding and dissolution.
            if (ViewModel.IsJuridicalPerson) {
                ViewModel.PersonalNameVisibility = Visibility.Hidden;
                ViewModel.JuridicalNameVisibility = Visibility.Visible;
                NameInput.Margin = new Thickness(0, 40, 10, 0);
                NameInput.SetValue(Grid.ColumnSpanProperty, 3);
                BirthdayLabel.Content = "Gründung:";
                DeceasedInput.Content = "Aufgelöst";
            } else {
                ViewModel.JuridicalNameVisibility = Visibility.Hidden;
                ViewModel.PersonalNameVisibility = Visibility.Visible;
                NameInput.Margin = new Thickness(0, 70, 0, 0);
                NameInput.SetValue(Grid.ColumnSpanProperty, 1);
                BirthdayLabel.Content = "Geburtstag:";
                DeceasedInput.Content = "Verstorben";
            }
            // Required inputs are validated again and the buttons refreshed after the layout
            // switch.
            ValidateRequiredInputs();
            UpdateButtons();
        }

        protected new void AddressInput_TextChanged(object sender, TextChangedEventArgs evt) {
            // While editing or creating, the address is checked against the place name of the
            // matching place selection, billing or main; otherwise only the plain text handler
            // runs.
            if ((IsCreating || IsEditing) && sender is TextBox i) {
                InputTextChanged(i, (i, r) => Validator.CheckAddress(i, r,
                    i == BillingAddressInput ? ViewModel.BillingOrt?.Ort.Name : ViewModel.Ort?.Ort.Name)
                );
            } else {
                TextBox_TextChanged(sender, evt);
            }
        }

        private void OrtInput_SelectionChanged(object sender, SelectionChangedEventArgs evt) {
            // The address check depends on the chosen place, so a new place selection validates
            // the matching address input again.
            if (!IsCreating && !IsEditing) return;
            if (sender == BillingOrtInput) {
                InputTextChanged(BillingAddressInput, (i, r) => Validator.CheckAddress(i, r, ViewModel.BillingOrt?.Ort.Name));
            } else {
                InputTextChanged(AddressInput, (i, r) => Validator.CheckAddress(i, r, ViewModel.Ort?.Ort.Name));
            }
        }

        private void OrganicInput_Changed(object sender, RoutedEventArgs evt) {
            CheckBox_Changed(sender, evt);
            // The organic status is refreshed only in edit or create mode.
            if (IsEditing || IsCreating) UpdateOrganic();
        }

        private void LfbisNrInput_TextChanged(object sender, TextChangedEventArgs evt) {
            base.LfbisNrInput_TextChanged(sender, evt);
            if (IsEditing || IsCreating) UpdateOrganic();
        }

        private void UpdateOrganic() {
            // Not organic, no farm number, or an invalid one resets the status to a neutral "-"
            // without any lookup.
            if (!ViewModel.IsOrganic || string.IsNullOrWhiteSpace(ViewModel.LfbisNr) || !GetInputValid(LfbisNrInput)) {
                ViewModel.OrganicState = null;
                ViewModel.OrganicColor = Brushes.Black;
                ViewModel.OrganicDetails = "-";
                ViewModel.OrganicToolTip = null;
                return;
            }

            ViewModel.OrganicState = null;
            ViewModel.OrganicColor = Brushes.Black;
            ViewModel.OrganicToolTip = null;
            // "..." marks a lookup in progress until the background task reports back.
            ViewModel.OrganicDetails = "...";

            // The number is captured before the background task starts so the result can be
            // compared with the current input later.
            var nr = ViewModel.LfbisNr;
            Utils.RunBackground("Bio-Zertifikatsdaten laden", async () => {
                // Without a main dispatcher, the task ends before fetching.
                if (App.MainDispatcher is null) return;
                var certs = await OrganicService.FetchTracesCertificates(null, nr);
                // The view model is updated on the UI thread. Results arrive after the lookup
                // finishes, so a result is dropped when the number or organic flag has changed.
                await App.MainDispatcher.BeginInvoke(() => {
                    if (!ViewModel.IsOrganic || ViewModel.LfbisNr != nr) return;
                    // An empty result fills the organic inputs with null; otherwise only the first
                    // certificate is used, and its authority code and operator id are stored as
                    // well.
                    if (certs.Length == 0) {
                        MemberService.FillOrganicInputs(ViewModel, null);
                    } else {
                        var c = certs[0];
                        MemberService.FillOrganicInputs(ViewModel, c);
                        ViewModel.OrganicAuthorityCode = c.AuthorityCode;
                        ViewModel.OrganicOperatorId = c.OperatorId;
                    }
                });
            });
        }

        private void OrganicTracesButton_Click(object sender, RoutedEventArgs evt) {
            string? uri = null;
            // In edit or create mode, a valid typed farm number takes precedence; otherwise the
            // selected member is used. UseShellExecute opens the URL with the system's default
            // handler.
            if ((IsCreating || IsEditing) && !string.IsNullOrWhiteSpace(ViewModel.LfbisNr) && GetInputValid(LfbisNrInput)) {
                uri = OrganicService.GetTracesSearchUrl(null, ViewModel.LfbisNr);
            } else if (ViewModel.SelectedMember is not null) {
                uri = OrganicService.GetTracesSearchUrl(ViewModel.SelectedMember);
            }
            if (uri is not null) Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }

        private void OrganicEasyCertButton_Click(object sender, RoutedEventArgs evt) {
            string? uri = null;
            // Same choice as the Traces button, but the selected member must also have a farm
            // number.
            if ((IsCreating || IsEditing) && !string.IsNullOrWhiteSpace(ViewModel.LfbisNr) && GetInputValid(LfbisNrInput)) {
                uri = OrganicService.GetEasyCertSearchUrl(ViewModel.LfbisNr);
            } else if (ViewModel.SelectedMember is Member m && m.LfbisNr is string n) {
                uri = OrganicService.GetEasyCertSearchUrl(n);
            }
            if (uri is not null) Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }

        private void OrganicBiocButton_Click(object sender, RoutedEventArgs evt) {
            string? uri = null;
            // Same choice as the EasyCert button, using the Bioc search URL instead.
            if ((IsCreating || IsEditing) && !string.IsNullOrWhiteSpace(ViewModel.LfbisNr) && GetInputValid(LfbisNrInput)) {
                uri = OrganicService.GetBiocSearchUrl(ViewModel.LfbisNr);
            } else if (ViewModel.SelectedMember is Member m && m.LfbisNr is string n) {
                uri = OrganicService.GetBiocSearchUrl(n);
            }
            if (uri is not null) Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
    }
}
