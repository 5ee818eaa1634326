/*
 * A WPF dialog asks from which season the active area commitments for a given name are cancelled,
 * or transferred to a successor. The two constructors share their setup: both format the
 * commitment count and area with thousands separators and start at the season after the current
 * one. The first builds the cancel-only layout by swapping the question and description blocks,
 * shrinking the window and moving the season input down. The second keeps the transfer layout and
 * hides the info block. Editing the season refreshes the shown cancel and transfer seasons, and
 * confirming closes with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using Elwig.Helpers;

namespace Elwig.Dialogs;

public partial class AreaCmtTransferDialog : Window
{
    /// <summary>
    /// This is derived rather than stored, so it always stays one below SuccessorSeason; a
    /// successor season N gives N − 1.
    /// </summary>
    public int CancelSeason => SuccessorSeason - 1;
    public int SuccessorSeason { get; set; }
    public string AreaCmtNum { get; set; }
    public string Area { get; set; }

    /// <summary>
    /// The cancel-only variant, with no successor.
    /// </summary>
    public AreaCmtTransferDialog(string name, int areaCmtNum, int area) {
        SuccessorSeason = Utils.FollowingSeason;
        AreaCmtNum = $"{areaCmtNum:N0}"; ;
        Area = $"{area:N0}";

        InitializeComponent();
        SeasonInput.Text = $"{SuccessorSeason}";
        // The input cannot go below the current last season.
        SeasonInput.Minimum = Utils.CurrentLastSeason;
        Title = "Aktive Flächenbindungen kündigen - " + name;

        QuestionBlock1.Visibility = Visibility.Hidden;
        QuestionBlock2.Visibility = Visibility.Visible;
        DescBlock1.Visibility = Visibility.Hidden;
        DescBlock2.Visibility = Visibility.Visible;
        Height = 240.0;
        SeasonInput.Margin = new Thickness(0.0, 40.0, 0.0, 0.0);
        SeasonLabel.Margin = new Thickness(0.0, 40.0, 100.0, 0.0);
    }

    /// <summary>
    /// The transfer variant, naming both sides in the title.
    /// </summary>
    public AreaCmtTransferDialog(string name, string successorName, int areaCmtNum, int area) {
        SuccessorSeason = Utils.FollowingSeason;
        AreaCmtNum = $"{areaCmtNum:N0}"; ;
        Area = $"{area:N0}";

        InitializeComponent();
        SeasonInput.Text = $"{SuccessorSeason}";
        SeasonInput.Minimum = Utils.CurrentLastSeason;
        Title = "Aktive Flächenbindungen übertragen - " + name + " - " + successorName;

        InfoBlock.Visibility = Visibility.Hidden;
    }

    private void SeasonInput_TextChanged(object sender, TextChangedEventArgs evt) {
        // An empty field keeps the last season.
        if (SeasonInput.Value is not int season) return;
        SuccessorSeason = season;
        CancelSeason1.Text = $"{CancelSeason}";
        CancelSeason2.Text = $"{CancelSeason}";
        TransferSeason.Text = $"{SuccessorSeason}";
        DescBlock1Season.Text = "inkl. Saison ";
    }

    /// <summary>
    /// Only the transfer label is refreshed here, from the season already stored.
    /// </summary>
    private void CopyYearToInput_Changed(object sender, RoutedEventArgs evt) {
        TransferSeason.Text = $"{SuccessorSeason}";
        DescBlock1Season.Text = "inkl. Saison ";
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs evt) {
        DialogResult = true;
        Close();
    }
}
