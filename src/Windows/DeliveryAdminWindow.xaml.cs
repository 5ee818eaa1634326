/*
 * Handles the input events of the delivery admin form and keeps dependent fields consistent. The
 * two gradation boxes convert into each other, and the Kmw value drives the list and default of
 * quality levels. The chosen level then sets the origin and the devalued flag. Sort id and variety
 * select each other, and ViewModel.Modifiers and ModifiersInput mirror each other. Client-specific
 * rules tie the unloading radio buttons to certain modifiers. The flags IsUpdatingGradation and
 * IsSyncingModifiers stop handlers from feeding their own changes back into themselves.
 */
using Elwig.Controls;
using Elwig.Helpers;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.Services;
using Elwig.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static Elwig.Helpers.Validator;

namespace Elwig.Windows
{
    public partial class DeliveryAdminWindow : AdministrationWindow
    {
        /// <summary>
        /// Rebuilds the quality-level choices from the current Kmw, attribute and variety, and
        /// picks a default level. With no valid Kmw, the full list is restored and the selection
        /// cleared.
        /// </summary>
        private void UpdateWineQualityLevels()
        {
            if (!GetInputValid(GradationKmwInput) || ViewModel.GradationKmw == null)
            {
                UnsetDefaultValue(WineQualityLevelInput);
                ComboBox_SelectionChanged(WineQualityLevelInput, null);
                WineQualityLevelInput.ItemsSource = WineQualityLevels;
                WineQualityLevelInput.SelectedItem = null;
                return;
            }

            double kmw = ViewModel.GradationKmw.Value;
            string minA = ViewModel.WineAttr?.MinQualId;
            string maxA = ViewModel.WineAttr?.MaxQualId;
            string maxV = ViewModel.WineVar?.MaxQualId;
            // A missing variety counts as quw, so the attribute's maximum applies rather than the
            // variety's.
            bool quw = ViewModel.WineVar?.IsQuw ?? true;
            // Keeps levels without a minimum or whose minimum is reached. For example, with kmw
            // 15.0, minimums 10.6 and 15.0 pass and 17.0 does not. For non-quw varieties, only
            // levels without a minimum or the variety's own maximum level remain.
            WineQualityLevelInput.ItemsSource = WineQualityLevels
                .Where(q => q.MinKmw is null || q.MinKmw <= kmw)
                .Where(q => quw || !q.MinKmw.HasValue || q.QualId == maxV)
                .ToList();
            // The cap comes from the attribute for quw varieties and from the variety otherwise.
            var level = GetWineQualityLevel(kmw, minA, quw ? maxA : maxV);
            SetDefaultValue(WineQualityLevelInput, level);
            // A predicate level the user selected is kept; an empty or non-predicate selection is
            // replaced by the computed default.
            if (WineQualityLevelInput.SelectedItem == null ||
                WineQualityLevelInput.SelectedItem is WineQualLevel l && !l.IsPredicate)
            {
                ControlUtils.SelectItem(WineQualityLevelInput, level);
                ValidateRequiredInputs();
            }
        }

        private void UpdateGradationKmw()
        {
            // The flag makes the other box's TextChanged handler skip its back-conversion, which
            // would otherwise overwrite the text the user is typing.
            IsUpdatingGradation = true;
            // Assigning Text moves the caret, so it is saved and restored.
            int pos = GradationKmwInput.CaretIndex;
            // Only called after GradationOeInput passed validation, so the parse is expected to
            // succeed; the result keeps one decimal.
            GradationKmwInput.Text = $"{Utils.OeToKmw(double.Parse(GradationOeInput.Text)):#.0}";
            GradationKmwInput.CaretIndex = pos;
            IsUpdatingGradation = false;
        }


        private void UpdateGradationOe()
        {
            IsUpdatingGradation = true;
            int pos = GradationOeInput.CaretIndex;
            // Only called after GradationKmwInput passed validation; the Oe value is written
            // without decimals.
            GradationOeInput.Text = $"{Utils.KmwToOe(double.Parse(GradationKmwInput.Text)):#}";
            GradationOeInput.CaretIndex = pos;
            IsUpdatingGradation = false;
        }

        private void GradationOeInput_TextChanged(object sender, TextChangedEventArgs evt)
        {
            var valid = InputTextChanged((TextBox)sender, CheckGradatoinOe);
            // Clearing one box clears the other. Invalid non-empty text leaves the other box and
            // the quality levels unchanged.
            if (!IsUpdatingGradation)
            {
                if (valid)
                    UpdateGradationKmw();
                else if (GradationOeInput.Text.Length == 0)
                    GradationKmwInput.Text = "";
                if (valid || GradationOeInput.Text.Length == 0)
                    UpdateWineQualityLevels();
            }
        }

        private void GradationOeInput_LostFocus(object sender, RoutedEventArgs evt)
            => InputLostFocus((TextBox)sender, CheckGradatoinOe);

        private void GradationKmwInput_TextChanged(object sender, TextChangedEventArgs evt)
        {
            var valid = InputTextChanged((TextBox)sender, CheckGradationKmw);
            if (!IsUpdatingGradation)
            {
                if (valid)
                    UpdateGradationOe();
                else if (GradationKmwInput.Text.Length == 0)
                    GradationOeInput.Text = "";
                if (valid || GradationKmwInput.Text.Length == 0)
                    UpdateWineQualityLevels();
            }
        }

        /// <summary>
        /// A trailing comma is completed before validation, so "15," is checked as "15,0". After
        /// validation, a whole number such as "15" becomes "15,0".
        /// </summary>
        private void GradationKmwInput_LostFocus(object sender, RoutedEventArgs evt)
        {
            if (GradationKmwInput.Text.EndsWith(','))
                GradationKmwInput.Text += "0";
            InputLostFocus((TextBox)sender, CheckGradationKmw);
            if (GradationKmwInput.Text.Length != 0 &&
                !GradationKmwInput.Text.Contains(','))
                GradationKmwInput.Text += ",0";
        }

        /// <summary>
        /// Reacts to modifier selection only while editing or creating, and derives unloading state
        /// from the chosen modifiers per client.
        /// </summary>
        private void ModifiersInput_SelectionChanged(object sender, SelectionChangedEventArgs evt)
        {
            if (!IsEditing && !IsCreating) return;
            var modifiers = ViewModel.Modifiers.ToList();
            var allModifiers = ViewModel.ModifiersSource.ToList();

            if (App.Client.IsSolvolix)
            {
                // Only one "Klasse " modifier may stay. All but the last in list order are
                // removed, so adding a second class replaces the first.
                var classes = modifiers.Where(m => m.Name.StartsWith("Klasse "));
                if (classes.Count() > 1)
                {
                    // The removal is posted to the dispatcher, so it runs after the current
                    // selection event has finished rather than inside it.
                    Dispatcher.BeginInvoke(() =>
                    {
                        foreach (var cls in classes.Take(classes.Count() - 1))
                            ViewModel.Modifiers.Remove(cls);
                    });
                    return;
                }
            }
            else if (App.Client.IsWinzerkeller)
            {
                // Only applies when a "Lesewagen" modifier exists at all; pumped unloading then
                // mirrors whether it is selected.
                if (allModifiers.Any(m => m.Name.Contains("Lesewagen")))
                {
                    if (modifiers.Any(m => m.Name.Contains("Lesewagen")))
                        ViewModel.IsUnloadingPumped = true;
                    else
                        ViewModel.IsUnloadingPumped = false;
                }
            }
            else if (App.Client.IsBaden)
            {
                // Same as above, with "Kiste" driving the box unloading flag.
                if (allModifiers.Any(m => m.Name.Contains("Kiste")))
                {
                    if (modifiers.Any(m => m.Name.Contains("Kiste")))
                        ViewModel.IsUnloadingBox = true;
                    else
                        ViewModel.IsUnloadingBox = false;
                }
            }
        }

        /// <summary>
        /// Writes the reverse direction: the checked unloading option adds or removes the matching
        /// modifier.
        /// </summary>
        private void UnloadingInput_Checked(object sender, RoutedEventArgs evt)
        {
            if (!IsEditing && !IsCreating) return;
            if (!ViewModel.IsReceipt)
                CorrectTareButton.Visibility = ((ViewModel.ActualTare == null || ViewModel.ActualTare == 0) && !ViewModel.IsUnloadingBox) ? Visibility.Hidden : Visibility.Visible;
            var modifiers = ViewModel.Modifiers.ToList();
            var allModifiers = ViewModel.ModifiersSource.ToList();
            if (App.Client.IsSolvolix)
            {
                // Takes the first character of the last selected class modifier's ModId, or '_'
                // when no class is selected.
                var c = modifiers.Where(m => m.Name.StartsWith("Klasse ")).Select(m => m.ModId).LastOrDefault("_")[0];
                // Pumped unloading with class A or no class gives B, and dumper unloading with B
                // or no class gives A. Any other combination gives '_'. A modifier is added only
                // if one with that one-character id exists in the source.
                if (ViewModel.IsUnloadingPumped && (c == 'A' || c == '_'))
                    c = 'B';
                else if (ViewModel.IsUnloadingDumper && (c == 'B' || c == '_'))
                    c = 'A';
                else
                    c = '_';
                var cls = allModifiers.FirstOrDefault(m => m?.ModId == c.ToString());
                if (cls != null)
                    ViewModel.Modifiers.Add(cls);
            }
            else if (App.Client.IsWinzerkeller)
            {
                if (allModifiers.Any(m => m.Name.Contains("Lesewagen")))
                {
                    if (ViewModel.IsUnloadingPumped)
                    {
                        // Checked against the copied list, so the modifier is never added twice.
                        if (!modifiers.Any(m => m.Name.Contains("Lesewagen")))
                            ViewModel.Modifiers.Add(allModifiers.First(m => m.Name.Contains("Lesewagen")));
                    }
                    else
                    {
                        if (modifiers.Any(m => m.Name.Contains("Lesewagen")))
                            ViewModel.Modifiers.Remove(modifiers.First(m => m.Name.Contains("Lesewagen")));
                    }
                }
            }
            else if (App.Client.IsBaden)
            {
                if (allModifiers.Any(m => m.Name.Contains("Kiste")))
                {
                    if (ViewModel.IsUnloadingBox)
                    {
                        if (!modifiers.Any(m => m.Name.Contains("Kiste")))
                            ViewModel.Modifiers.Add(allModifiers.First(m => m.Name.Contains("Kiste")));
                    }
                    else
                    {
                        if (modifiers.Any(m => m.Name.Contains("Kiste")))
                            ViewModel.Modifiers.Remove(modifiers.First(m => m.Name.Contains("Kiste")));
                    }
                }
            }
            // Forwarded to the shared radio handler only after the modifiers are updated.
            RadioButton_Changed(sender, evt);
        }

        private void UnloadingInput_Unchecked(object sender, RoutedEventArgs evt)
        {
            if (!IsEditing && !IsCreating) return;
            RadioButton_Changed(sender, evt);
        }

        /// <summary>
        /// Derives the origin from the cadastral municipality's origin, raised to the level the
        /// quality level allows.
        /// </summary>
        private void UpdateWineOrigin()
        {
            var ql = this.WineQualityLevelInput.SelectedItem as WineQualLevel;
            var wbKg = (this.WineKgInput.SelectedItem as AT_Kg)?.WbKg;
            if (ql == null || wbKg == null)
            {
                // Without both inputs, the origin is editable again in edit modes and its default
                // is cleared.
                WineOriginInput.IsEnabled = IsEditing || IsCreating;
                UnsetDefaultValue(WineOriginInput);
                ComboBox_SelectionChanged(WineOriginInput, null);
                return;
            }
            // The derived origin is not editable.
            WineOriginInput.IsEnabled = false;
            var wo = wbKg.Origin;
            while (wo != null && wo.Level > ql.OriginLevel) wo = wo.Parent;
            SetDefaultValue(WineOriginInput, wo);
            ControlUtils.SelectItem(WineOriginInput, wo);
        }

        private void WineQualityLevelInput_SelectionChanged(object sender, SelectionChangedEventArgs evt)
        {
            UpdateWineOrigin();
            UpdateDevalued();
        }

        /// <summary>
        /// Loads the selected municipality's entries from the database, sorted by name, with a "no
        /// entry" placeholder at index 0.
        /// </summary>
        private void UpdateRdInput()
        {
            var kg = this.WineKgInput.SelectedItem as AT_Kg;
            if (kg != null)
            {
                using var db = new AppDbContext();
                var rd = db.WbRde.Where(r => r.KgNr == kg.KgNr)
                    .OrderBy(r => r.Name).Cast<object>().ToList();
                rd.Insert(0, new NullItem("- Keine Angabe -"));
                ControlUtils.RenewItemsSource(WineRdInput, rd);
                // Falls back to the placeholder when the current selection is not in the new list.
                if (WineRdInput.SelectedItem == null)
                    WineRdInput.SelectedIndex = 0;
                // Enabled only in edit modes and when at least one real entry exists beside the
                // placeholder.
                WineRdInput.IsEnabled = (IsEditing || IsCreating) && rd.Count > 1;
            }
            else
            {
                ViewModel.WineRdSource = Array.Empty<object>();
                WineRdInput.IsEnabled = false;
            }
        }

        private void WineKgInput_SelectionChanged(object sender, SelectionChangedEventArgs evt)
        {
            UpdateWineOrigin();
            UpdateRdInput();
        }

        /// <summary>
        /// Leaves the checkbox unchanged while Kmw is invalid. Otherwise it is ticked exactly when
        /// the level's QualId is "WEI".
        /// </summary>
        private void UpdateDevalued()
        {
            if (!GetInputValid(GradationKmwInput)) return;
            DevaluedInput.IsChecked = WineQualityLevelInput.SelectedItem is WineQualLevel ql && ql.QualId == "WEI";
        }

        private void WeightInput_TextChanged(object sender, TextChangedEventArgs evt)
            => InputTextChanged((TextBox)sender, new ValidationResult(ViewModel.Weight > 0, null));

        private void TemperatureAcidInput_TextChanged(object sender, TextChangedEventArgs evt)
            => InputTextChanged((TextBox)sender, CheckDecimal((TextBox)sender, false, 2, 1));

        /// <summary>
        /// Normalises to one decimal before validation: "12" becomes "12,0" and "12," becomes
        /// "12,0".
        /// </summary>
        private void TemperatureAcidInput_LostFocus(object sender, RoutedEventArgs evt)
        {
            if (sender is not TextBox input) return;
            if (input.Text.Length > 0)
            {
                if (!input.Text.Contains(','))
                    input.Text += ",0";
                if (input.Text.EndsWith(','))
                    input.Text += "0";
            }
            InputLostFocus(input, CheckDecimal(input, false, 2, 1));
        }

        /// <summary>
        /// Outside net weighing mode, the two checkboxes are kept as opposites, and null is copied
        /// as null. The mutual updates stop because setting an unchanged value raises no new event.
        /// </summary>
        private void GerebeltGewogenInput_Changed(object sender, RoutedEventArgs evt)
        {
            if (IsEditing || IsCreating)
            {
                if (App.Config.WeighingMode != WeighingMode.Net)
                    HandPickedInput.IsChecked = GerebeltGewogenInput.IsChecked == null ? null : !GerebeltGewogenInput.IsChecked;
            }
            // In receipts under non-net modes, the indeterminate state is kept; otherwise it is
            // turned into false.
            if (!ViewModel.IsReceipt || App.Config.WeighingMode == WeighingMode.Net)
            {
                if (GerebeltGewogenInput.IsChecked == null)
                    GerebeltGewogenInput.IsChecked = false;
            }
            CheckBox_Changed(sender, evt);
        }

        private void HandPickedInput_Changed(object sender, RoutedEventArgs evt)
        {
            if (IsEditing || IsCreating)
            {
                if (App.Config.WeighingMode != WeighingMode.Net)
                    GerebeltGewogenInput.IsChecked = HandPickedInput.IsChecked == null ? null : !HandPickedInput.IsChecked;
            }
            CheckBox_Changed(sender, evt);
        }

        private void MemberReferenceButton_Click(object sender, RoutedEventArgs evt)
        {
            if (MemberInput.SelectedItem is not Member m) return;
            App.FocusMember(m.MgNr);
        }

        private async void CultivationInput_SelectionChanged(object sender, RoutedEventArgs evt)
        {
            // Checks only while creating, and not while a cursor override is set.
            if (IsCreating && Mouse.OverrideCursor == null)
                await CheckOrganic();
        }

        /// <summary>
        /// Returns false or the user's answer when an organic cultivation is chosen for a member
        /// without valid organic status. With confirm the user may accept; without it only a
        /// warning is shown.
        /// </summary>
        private async Task<bool> CheckOrganic(bool confirm = false)
        {
            if (this.MemberInput.SelectedValue is not Member m) return true;
            if (this.CultivationInput.SelectedItem is not WineCult wc || !wc.IsOrganic) return true;

            if (m.IsOrganic)
            {
                bool valid = true;
                if (IsCreating)
                {
                    // Certificates are only queried while creating. A failed query leaves valid
                    // true, so it never blocks saving.
                    try
                    {
                        var certs = await OrganicService.GetTracesCertificates(m);
                        valid = certs.Any(c => c.IsValidForWineProduction);
                    }
                    catch { }
                }
                if (valid) return true;
                if (confirm)
                    return InteractionService.AskConfirmation("Kein gültiges Bio-Zertifikat",
                        "Soll die Bio-Lieferung wirklich gespeichert werden,\n" +
                        "obwohl für das Mitglied kein gültiges Bio-Zertifikat gefunden werden konnte?");
                InteractionService.ShowWarning("Kein gültiges Bio-Zertifikat", "Achtung! Für diesen Bio-Betrieb konnte kein gültiges Bio-Zertifikat gefunden werden!");
                return false;
            }
            else
            {
                if (confirm)
                    return InteractionService.AskConfirmation("Kein Bio-Betrieb",
                        "Soll die Bio-Lieferung wirklich gespeichert werden, " +
                        "obwohl das Mitglied keinen Bio-Betrieb hat?");
                InteractionService.ShowWarning("Kein Bio-Betrieb", "Achtung! Bio-Lieferung ohne Bio-Betrieb!");
                return false;
            }
        }

        /// <summary>
        /// The highest quality level (no predicate) the gradation reaches, at most max; a
        /// gradation below the level min gives the lowest level.
        /// </summary>
        private WineQualLevel? GetWineQualityLevel(double kmw, string? min, string? max)
        {
            // Assumes the non-predicate levels are ordered by ascending MinKmw; a missing minimum
            // counts as 0. Example: with minimums null, 10.6 and 15.0 and kmw 16, i is 2. With max
            // at index 1, i becomes 1. With min at index 2 and kmw 12, i is 1, so i becomes 0.
            // Unknown min or max ids skip their clamp, and with no reachable level the result is
            // null.
            var levels = WineQualityLevels.Where(q => !q.IsPredicate).ToList();
            int i = levels.FindLastIndex(q => (q.MinKmw ?? 0) <= kmw);
            int lo = levels.FindIndex(q => q.QualId == min), hi = levels.FindIndex(q => q.QualId == max);
            if (hi >= 0 && i > hi) i = hi;
            if (lo >= 0 && i < lo) i = 0;
            return i >= 0 ? levels[i] : null;
        }

        private void UpdateWineVariety(bool valid)
        {
            if (valid)
            {
                var text = SortIdInput.Text;
                // The first two characters of the sort id select the variety by primary key. For
                // example, "ABX" selects the variety "AB".
                ControlUtils.SelectItemWithPk(WineVarietyInput, text.Length >= 2 ? text[..2] : text);
            }
            else
            {
                WineVarietyInput.SelectedItem = null;
            }
        }

        private void SortIdInput_TextChanged(object sender, TextChangedEventArgs evt)
            => UpdateWineVariety(InputTextChanged((TextBox)sender, CheckSortId));

        private void SortIdInput_LostFocus(object sender, RoutedEventArgs evt)
            => UpdateWineVariety(InputLostFocus((TextBox)sender, CheckSortId));

        private void WineVarietyInput_SelectionChanged(object sender, SelectionChangedEventArgs evt)
        {
            // Writes the sort id only when it differs, which stops a loop with
            // SortIdInput_TextChanged.
            if (WineVarietyInput.SelectedItem is WineVar v && SortIdInput.Text != v.SortId)
                SortIdInput.Text = v.SortId;
            UpdateWineQualityLevels();
        }

        private void AttributeInput_SelectionChanged(object sender, SelectionChangedEventArgs evt)
            => UpdateWineQualityLevels();

        /// <summary>
        /// Set while one side of the modifier mirroring is written, so the resulting events from
        /// the other side are ignored.
        /// </summary>
        private bool IsSyncingModifiers = false;

        /// <summary>
        /// Keeps ViewModel.Modifiers equal to the modifiers ticked in ModifiersInput, in both directions.
        /// </summary>
        private void ModifiersInput_Changed(object sender, SelectionChangedEventArgs evt)
        {
            if (!IsSyncingModifiers)
            {
                IsSyncingModifiers = true;
                foreach (var m in evt.RemovedItems.Cast<Modifier>()) ViewModel.Modifiers.Remove(m);
                // Modifiers already in the view model are not added again.
                foreach (var m in evt.AddedItems.Cast<Modifier>().Where(m => !ViewModel.Modifiers.Contains(m))) ViewModel.Modifiers.Add(m);
                IsSyncingModifiers = false;
            }
            // Runs outside the guard, so client rules also see selection changes made during
            // syncing.
            ModifiersInput_SelectionChanged(sender, evt);
        }

        /// <summary>
        /// Rebuilds the control's selection from ViewModel.Modifiers. Without the flag, the Clear
        /// would raise removals that ModifiersInput_Changed would apply to the collection being
        /// copied.
        /// </summary>
        private void Modifiers_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs evt)
        {
            if (IsSyncingModifiers) return;
            IsSyncingModifiers = true;
            ModifiersInput.SelectedItems.Clear();
            foreach (var m in ViewModel.Modifiers) ModifiersInput.SelectedItems.Add(m);
            IsSyncingModifiers = false;
        }
    }
}
