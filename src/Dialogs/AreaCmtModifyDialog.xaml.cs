/*
 * Shows a confirmation dialog for editing or deleting an area commitment, and lets the user either
 * apply the change retroactively or end the old commitment before a chosen season. The constructor
 * sets the mode, the season bounds and the starting choice. The two change handlers then keep
 * YearTo and the season labels in sync with the inputs. ConfirmButton_Click returns true to the
 * caller, which reads YearTo and ModifyRetroactively.
 */
using Elwig.Helpers;
using Elwig.Models.Dtos;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Elwig.Dialogs {
  public partial class AreaCmtModifyDialog: Window {
    public int? YearTo { get; set; }
    public bool ModifyRetroactively { get; set; }
    public string OrigYearFrom { get; set; }
    public string OrigYearTo { get; set; }
    public string Area { get; set; }

    /// <summary>
    /// yearFrom and yearTo are the commitment's inclusive season range. A null year leaves that
    /// bound open. isNotEdit asks for deletion; isNotInitial (not the newest revision) forces a
    /// retroactive change.
    /// </summary>
    public AreaCmtModifyDialog(int? yearFrom, int? yearTo, int area, bool isNotEdit = false, bool isNotInitial = false) {
      bool delete = isNotEdit, forceRetroactive = isNotInitial;
      Area = $"{area:N0}";
      OrigYearFrom = $"{yearFrom}";
      OrigYearTo = $"{yearTo}";
      InitializeComponent();
      Title = delete ? "Flächenbindung löschen" : "Flächenbindung bearbeiten";
      RetroactiveInput.Content = delete ? "Rückwirkend löschen" : "Rückwirkend bearbeiten";

      // A single-season range can never be split, because the season minimum (yearFrom + 1) would
      // exceed the maximum (yearTo).
      forceRetroactive = forceRetroactive || (yearFrom.HasValue && yearTo.HasValue && yearFrom.Value == yearTo.Value);
      RetroactiveInput.IsEnabled = !forceRetroactive;

      if (delete) {
        QuestionBlock1.Visibility = Visibility.Collapsed;
        QuestionBlock2.Visibility = Visibility.Visible;
        DescBlock1.Visibility = Visibility.Collapsed;
        DescBlock2.Visibility = Visibility.Visible;
      }

      SeasonInput.Minimum = yearFrom + 1;
      SeasonInput.Maximum = yearTo;
      // Retroactive mode is preselected when the range lies wholly before or from the current
      // year. Otherwise the current year is offered. For example, with yearFrom 2020, yearTo null
      // and current year 2024, the input shows 2024.
      if (forceRetroactive || yearTo < Utils.CurrentYear || yearFrom >= Utils.CurrentYear)
        RetroactiveInput.IsChecked = true;
      else
        SeasonInput.Text = $"{Utils.CurrentYear}";
    }

    private void SeasonInput_TextChanged(object sender, TextChangedEventArgs evt) {
      // The chosen season is the first one under the new terms, so the old commitment ends the
      // year before it. With season 2024, YearTo is 2023.
      YearTo = SeasonInput.Value - 1;
      CancelSeason1.Text = $"{YearTo}";
      CancelSeason2.Text = $"{YearTo}";
      NewSeason1.Text = $"{YearTo + 1}";
    }

    private void RetroactiveInput_Changed(object sender, RoutedEventArgs evt) {
      // This handler reads ModifyRetroactively rather than the checkbox, so that property must
      // already hold the new state when the handler runs.
      if (ModifyRetroactively) {
        SeasonInput.IsEnabled = false;
        SeasonInput.Text = "";
        YearTo = null;

        DescBlock1.Visibility = Visibility.Collapsed;
        DescBlock2.Visibility = Visibility.Collapsed;
      } else {
        SeasonInput.IsEnabled = true;
        // Max() keeps the offered season from being earlier than the current year. With yearFrom
        // 2025 and current year 2024, it offers 2026.
        SeasonInput.Text = $"{Math.Max(SeasonInput.Minimum ?? Utils.CurrentYear, Utils.CurrentYear)}";
        DescBlock1.Visibility = QuestionBlock1.Visibility;
        DescBlock2.Visibility = QuestionBlock2.Visibility;
      }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs evt) {
      DialogResult = true;
      Close();
    }
  }
}
