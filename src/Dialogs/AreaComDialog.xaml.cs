/*
 * A WPF dialog for picking the season in which active area commitments end, either cancelling them
 * (first constructor) or transferring them to a successor (second). Editing the season refreshes
 * the shown season texts, and confirming closes the dialog with a true result so the caller can
 * read CancelSeason and MaintainYearTo.
 */
using System.Windows;
using System.Windows.Controls;
using Elwig.Helpers;

namespace Elwig.Dialogs {
  public partial class AreaComDialog : Window {
    public int CancelSeason { get; set; }
    /// <summary>
    /// The successor season is the one after the cancel season, e.g. 2023 gives 2024.
    /// </summary>
    public int SuccessorSeason { get { return CancelSeason + 1; } }
    public bool MaintainYearTo { get; set; }

    public string AreaComNum { get; set; }
    public string Area { get; set; }

    public AreaComDialog(string name, int areaComNum, int area) {
      // The default is the season before Utils.FollowingSeason.
      CancelSeason = Utils.FollowingSeason - 1;
      // N0 gives whole numbers with digit grouping, e.g. 12345 becomes "12,345" in English
      // cultures.
      AreaComNum = $"{areaComNum:N0}";
      Area = $"{area:N0}";
      InitializeComponent();
      SeasonInput.Text = $"{CancelSeason}";
      Title = "Aktive Flächenbindungen kündigen - " + name;
      // Cancel mode swaps in the second question and description blocks, hides the copy option and
      // shrinks the window.
      QuestionBlock1.Visibility = Visibility.Hidden;
      QuestionBlock2.Visibility = Visibility.Visible;
      DescBlock1.Visibility = Visibility.Hidden;
      DescBlock2.Visibility = Visibility.Visible;
      CopyYearToInput.Visibility = Visibility.Hidden;
      Height = 240;
      SeasonInput.Margin = new Thickness(0, 40, 0, 0);
      SeasonLabel.Margin = new Thickness(0, 40, 100, 0);
    }

    public AreaComDialog(string name, string successorName, int areaComNum, int area) {
      CancelSeason = Utils.FollowingSeason - 1;
      AreaComNum = $"{areaComNum:N0}";
      Area = $"{area:N0}";
      InitializeComponent();
      SeasonInput.Text = $"{CancelSeason}";
      Title = "Aktive Flächenbindungen übertragen - " + name + " - " + successorName;
      InfoBlock.Visibility = Visibility.Hidden;
    }

    private void SeasonInput_TextChanged(object sender, TextChangedEventArgs evt) {
      // Each season edit updates every dependent label so they stay in step.
      CancelSeason = SeasonInput.Value!.Value;
      CancelSeason1.Text = $"{CancelSeason}";
      CancelSeason2.Text = $"{CancelSeason}";
      TransferSeason.Text = MaintainYearTo ? "" : $"{SuccessorSeason}";
      DescBlock1Season.Text = MaintainYearTo ? "dem originalen Beginn der FB" : "inkl. Saison ";
    }

    /// <summary>
    /// The same texts are rebuilt here, so toggling the option updates them without editing the
    /// season.
    /// </summary>
    private void CopyYearToInput_Changed(object sender, RoutedEventArgs evt) {
      TransferSeason.Text = MaintainYearTo ? "" : $"{SuccessorSeason}";
      DescBlock1Season.Text = MaintainYearTo ? "dem originalen Beginn der FB" : "inkl. Saison ";
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs evt) {
      // A true DialogResult tells the ShowDialog caller that the user confirmed.
      DialogResult = true;
      Close();
    }
  }
}
