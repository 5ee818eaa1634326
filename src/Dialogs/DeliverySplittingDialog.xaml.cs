/*
 * Lets the user pick how much of each part of a delivery to split off, and where it goes. It can
 * be depreciated, assigned to a member, or moved into another delivery on the same day at the same
 * branch. Each Row pairs a part with its chosen split. The checkbox and weight handlers keep
 * SplitCompletely, SplitWeight and SplitWeightEnabled consistent, then call CheckValidity, which
 * updates the running total and enables Confirm. On confirm, MgNr or LsNr is set according to the
 * mode, and callers read them together with Weights.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.Windows;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Dialogs;

public partial class DeliverySplittingDialog : ContextWindow
{
    public int? MgNr { get; set; }
    public string? LsNr { get; set; }
    /// <summary>
    /// One entry per part, in DeliveryParts order. A fully split part contributes its whole weight,
    /// and a part with no valid entry contributes 0.
    /// </summary>
    public int[] Weights => [.. DeliveryParts.Select(r => r.SplitCompletely ? r.Part.Weight : r.SplitWeight ?? 0)];
    public ObservableCollection<Row> DeliveryParts { get; set; }

    private readonly Delivery _delivery;

    public DeliverySplittingDialog(Delivery d)
    {
        _delivery = d;
        DeliveryParts = [.. d.Parts.Select(p => new Row
        {
            Part = p,
            SplitCompletely = false,
            SplitWeight = null,
            SplitWeightEnabled = true,
        }).ToList()];
        InitializeComponent();
    }

    protected override async Task OnRenewContext(AppDbContext ctx)
    {
        // Only deliveries with the same date (compared as a yyyy-MM-dd string) and the same ZwstId
        // as the source are offered as targets. Their parts are loaded too.
        ControlUtils.RenewItemsSource(MemberInput, await ctx.FetchMembers().ToListAsync());
        ControlUtils.RenewItemsSource(DeliveryInput, await ctx.Deliveries
            .Where(d => d.DateString == $"{_delivery.Date:yyyy-MM-dd}" && d.ZwstId == _delivery.ZwstId)
            .OrderBy(d => d.LsNr)
            .Include(d => d.Parts)
            .ToListAsync());

        // Preselects the source delivery only when nothing is selected yet, so a context renewal
        // keeps the user's choice.
        if (DeliveryInput.SelectedItem == null)
            ControlUtils.SelectItem(DeliveryInput, _delivery);

        CheckValidity();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs evt)
    {
        // At most one branch applies. Depreciate leaves both MgNr and LsNr null, and the other
        // modes set exactly one of them.
        if (DepreciateModeInput.IsChecked == true)
        {
            MgNr = null;
            LsNr = null;
        }
        else if (MemberModeInput.IsChecked == true)
        {
            MgNr = ((Member)MemberInput.SelectedItem).MgNr;
            LsNr = null;
        }
        else if (DeliveryModeInput.IsChecked == true)
        {
            MgNr = null;
            LsNr = ((Delivery)DeliveryInput.SelectedItem).LsNr;
        }
        DialogResult = true;
        Close();
    }

    private void ModeInput_Changed(object sender, RoutedEventArgs evt)
    {
        if (!IsLoaded)
            return;
        // Validity is re-evaluated before the visibility switch because each mode has its own
        // requirements.
        CheckValidity();
        if (DepreciateModeInput.IsChecked == true)
        {
            MgNrInput.Visibility = Visibility.Collapsed;
            MemberInput.Visibility = Visibility.Collapsed;
            MemberReferenceButton.Visibility = Visibility.Collapsed;
            DeliveryInput.Visibility = Visibility.Collapsed;
        }
        else if (MemberModeInput.IsChecked == true)
        {
            MgNrInput.Visibility = Visibility.Visible;
            MemberInput.Visibility = Visibility.Visible;
            MemberReferenceButton.Visibility = Visibility.Visible;
            DeliveryInput.Visibility = Visibility.Collapsed;
        }
        else if (DeliveryModeInput.IsChecked == true)
        {
            MgNrInput.Visibility = Visibility.Collapsed;
            MemberInput.Visibility = Visibility.Collapsed;
            MemberReferenceButton.Visibility = Visibility.Collapsed;
            DeliveryInput.Visibility = Visibility.Visible;
        }
    }

    private void CheckValidity()
    {
        // Example: parts of 1000 and 500 kg, the first split completely and 200 typed for the
        // second, gives split 1200 of total 1500.
        int split = DeliveryParts.Sum(r => r.SplitCompletely ? r.Part.Weight : r.SplitWeight ?? 0);
        int tot = DeliveryParts.Sum(r => r.Part.Weight);
        InfoBlock.Text = $"Insgesamt {split:N0} kg / {tot:N0} kg ausgewählt.";

        // Confirm needs at least one part with something split. Member mode also needs a selected
        // member, and it is refused when every part is split completely.
        ConfirmButton.IsEnabled = DeliveryParts.Any(r => r.SplitCompletely || r.SplitWeight > 0)
            && (DepreciateModeInput.IsChecked == true
                || (MemberModeInput.IsChecked == true && MemberInput.SelectedItem != null && !DeliveryParts.All(r => r.SplitCompletely))
                || (DeliveryModeInput.IsChecked == true && DeliveryInput.SelectedItem != null));
    }

    private void MgNrInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs evt)
    {
        var r = Validator.CheckMgNr((TextBox)sender, useDb: true);

        // Prevent formatting issues
        string tmp = MgNrInput.Text;
        int caret = MgNrInput.CaretIndex;

        // Changing the member selection fires MemberInput_SelectionChanged, which rewrites
        // MgNrInput.Text from the member's MgNr. The saved text and caret are put back afterwards.
        ControlUtils.SelectItemWithPk(MemberInput, r.IsValid ? int.Parse(MgNrInput.Text) : null);

        MgNrInput.Text = tmp;
        MgNrInput.CaretIndex = caret;
    }

    private void MemberInput_SelectionChanged(object sender, SelectionChangedEventArgs evt)
    {
        MgNrInput.Text = (MemberInput.SelectedItem as Member)?.MgNr.ToString();
        CheckValidity();
    }

    private void MemberReferenceButton_Click(object sender, RoutedEventArgs evt)
    {
        if (MemberInput.SelectedItem is not Member m)
            return;
        App.FocusMember(m.MgNr);
    }

    private void DeliveryInput_SelectionChanged(object sender, SelectionChangedEventArgs evt)
    {
        CheckValidity();
    }

    private void SplitCompletelyInput_Changed(object sender, RoutedEventArgs evt)
    {
        var i = (CheckBox)sender;
        int dpnr = int.Parse($"{i.Tag}");
        // Each input's Tag carries the DPNr of the part its row belongs to.
        var r = DeliveryParts.First(d => d.Part.DPNr == dpnr);
        if (i.IsChecked == true)
        {
            // Checking locks the weight box and fills it with the full part weight. Unchecking
            // clears it again.
            r.SplitWeightEnabled = false;
            r.SplitWeight = r.Part.Weight;
        }
        else if (i.IsChecked == false)
        {
            r.SplitWeightEnabled = true;
            r.SplitWeight = null;
        }
        // Row raises no change notifications, so the view is refreshed to show the changed values.
        CollectionViewSource.GetDefaultView(DeliveryParts).Refresh();
        CheckValidity();
    }

    private void SplitWeightInput_TextChanged(object sender, TextChangedEventArgs evt)
    {
        var i = (TextBox)sender;
        Validator.CheckInteger(i, false, 6);
        int dpnr = int.Parse($"{i.Tag}");
        var r = DeliveryParts.First(d => d.Part.DPNr == dpnr);

        int? x = int.TryParse(i.Text, out int weight) ? weight : null;
        // A typed weight at or above the part's weight turns into a complete split. Example: part
        // 800, typed 900, gives SplitCompletely and SplitWeight 800.
        if (x >= r.Part.Weight)
        {
            r.SplitCompletely = true;
            r.SplitWeightEnabled = false;
            r.SplitWeight = r.Part.Weight;
            CollectionViewSource.GetDefaultView(DeliveryParts).Refresh();
        }
        CheckValidity();
    }

    public class Row
    {
        public DeliveryPart Part { get; set; }
        public bool SplitCompletely { get; set; }
        public string? SplitWeightString { get; set; }
        public int? SplitWeight
        {
            // Null for an empty or non-numeric string. The setter stores null as an empty string.
            get => int.TryParse(SplitWeightString, out int x) ? x : null;
            set => SplitWeightString = $"{value}";
        }
        public bool SplitWeightEnabled { get; set; }
    }
}
