/*
 * A WPF dialog asks whether an area commitment should be edited or deleted from a chosen season
 * onward, or retroactively. The constructor sets the wording for edit or delete, the season bounds
 * and a default. From then on, the two event handlers keep YearTo and the season labels in step.
 * YearTo is the last season the old commitment keeps, and null means retroactive. Confirming
 * closes the dialog with a true result.
 */
using Elwig.Dialogs;
using Elwig.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Elwig.Dialogs;

/// <summary>
/// Interaktionslogik für AreaComModifyDialog.xaml
/// </summary>
public partial class AreaComModifyDialog : Window
{
	public string OrigYearFrom { get; set; }
	public string OrigYearTo { get; set; }
	public int? YearTo { get; set; }
	public bool ModifyRetroactively { get; set; }
	public string Area { get; set; }

	public AreaComModifyDialog(int? yearFrom, int? yearTo, int area, bool delete, bool forceRetroactive = false)
	{
		Area = $"{area:N0}";
		OrigYearFrom = $"{yearFrom}";
		OrigYearTo = $"{yearTo}";

		InitializeComponent();
		Title = delete ? "Flächenbindung löschen" : "Flächenbindung bearbeiten";
		RetroactiveInput.Content = delete ? "Rückwirkend löschen" : "Rückwirkend bearbeiten";

		// The operators group as forceRetroactive || (yearFrom == yearTo && yearFrom != null). A
		// commitment lasting one season, such as 2020–2020, has no later season to split at.
		forceRetroactive = forceRetroactive || yearFrom == yearTo && yearFrom != null;
		RetroactiveInput.IsEnabled = !forceRetroactive;

		if (delete) {
			QuestionBlock1.Visibility = Visibility.Hidden;
			QuestionBlock2.Visibility = Visibility.Visible;
			DescBlock1.Visibility = Visibility.Hidden;
			DescBlock2.Visibility = Visibility.Visible;
		}

		// The new part must start at least one season after yearFrom, so the old part keeps
		// yearFrom. With yearFrom 2020, the minimum is 2021.
		SeasonInput.Minimum = yearFrom is null ? null : yearFrom + 1;
		SeasonInput.Maximum = yearTo;

		// A commitment that ended before the current year, or starts in it or later, defaults to
		// retroactive. Otherwise, with 2018–2030 and a current year of 2024, the season is 2024
		// and YearTo becomes 2023.
		if (forceRetroactive || yearTo < Utils.CurrentYear || yearFrom >= Utils.CurrentYear)
			RetroactiveInput.IsChecked = true;
		else
			SeasonInput.Text = $"{Utils.CurrentYear}";
	}

	private void SeasonInput_TextChanged(object sender, TextChangedEventArgs evt)
	{
		// A season of 2024 gives YearTo 2023, and an empty input gives null.
		YearTo = SeasonInput.Value - 1;
		CancelSeason1.Text = $"{YearTo}";
		CancelSeason2.Text = $"{YearTo}";
		NewSeason1.Text = $"{YearTo + 1}";
	}

	private void RetroactiveInput_Changed(object sender, RoutedEventArgs evt)
	{
		if (ModifyRetroactively) {
			SeasonInput.IsEnabled = false;
			SeasonInput.Text = "";
			YearTo = null;
			DescBlock1.Visibility = Visibility.Hidden;
			DescBlock2.Visibility = Visibility.Hidden;
		} else {
			SeasonInput.IsEnabled = true;
			// Restores the later of the minimum and the current year, so a minimum of 2026 with a
			// current year of 2024 gives 2026.
			SeasonInput.Text = $"{Math.Max(SeasonInput.Minimum ?? Utils.CurrentYear, Utils.CurrentYear)}";
			DescBlock1.Visibility = QuestionBlock1.Visibility;
			DescBlock2.Visibility = QuestionBlock2.Visibility;
		}
	}

	private void ConfirmButton_Click(object sender, RoutedEventArgs evt)
	{
		DialogResult = true;
		Close();
	}
}
