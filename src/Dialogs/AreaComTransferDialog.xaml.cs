/*
 * A WPF dialog picks the season from which a member's active area commitments are cancelled or
 * moved to a successor. The constructor with only a member name sets up cancelling: it shows the
 * second texts and shrinks the window. The constructor with a successor sets up transferring.
 * Changing the season updates SuccessorSeason, and the cancel season shown follows from it.
 */
using Elwig.Dialogs;
using Elwig.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace Elwig.Dialogs;

/// <summary>
/// Interaktionslogik für AreaComTransferDialog.xaml
/// </summary>
public partial class AreaComTransferDialog : Window
{
	/// <summary>
	/// The old commitments end one season before the new one, so 2025 gives 2024.
	/// </summary>
	public int CancelSeason => SuccessorSeason - 1;
	public int SuccessorSeason { get; set; }
	public string AreaComNum { get; set; }
	public string Area { get; set; }

	public AreaComTransferDialog(string name, int areaComNum, int area)
	{
		SuccessorSeason = Utils.FollowingSeason;
		AreaComNum = $"{areaComNum:N0}";
		Area = $"{area:N0}";

		InitializeComponent();
		SeasonInput.Text = $"{SuccessorSeason}";
		SeasonInput.Minimum = Utils.CurrentLastSeason;
		Title = $"Aktive Flächenbindungen kündigen - {name}";
		QuestionBlock1.Visibility = Visibility.Hidden;
		QuestionBlock2.Visibility = Visibility.Visible;
		DescBlock1.Visibility = Visibility.Hidden;
		DescBlock2.Visibility = Visibility.Visible;

		// The cancel layout is shorter, so the window and the season controls move to fit.
		Height = 240;
		SeasonInput.Margin = new(0, 40, 0, 0);
		SeasonLabel.Margin = new(0, 40, 100, 0);
	}

	public AreaComTransferDialog(string name, string successorName, int areaComNum, int area)
	{
		SuccessorSeason = Utils.FollowingSeason;
		AreaComNum = $"{areaComNum:N0}";
		Area = $"{area:N0}";

		InitializeComponent();
		SeasonInput.Text = $"{SuccessorSeason}";
		SeasonInput.Minimum = Utils.CurrentLastSeason;
		Title = $"Aktive Flächenbindungen übertragen - {name} - {successorName}";
		InfoBlock.Visibility = Visibility.Hidden;
	}

	private void SeasonInput_TextChanged(object sender, TextChangedEventArgs evt)
	{
		// Every season label is rebuilt from this single value.
		SuccessorSeason = (int)SeasonInput.Value;
		CancelSeason1.Text = $"{CancelSeason}";
		CancelSeason2.Text = $"{CancelSeason}";
		TransferSeason.Text = $"{SuccessorSeason}";
		DescBlock1Season.Text = "inkl. Saison ";
	}

	private void CopyYearToInput_Changed(object sender, RoutedEventArgs evt)
	{
		TransferSeason.Text = $"{SuccessorSeason}";
		DescBlock1Season.Text = "inkl. Saison ";
	}

	private void ConfirmButton_Click(object sender, RoutedEventArgs evt)
	{
		DialogResult = true;
		Close();
	}
}
