/*
 * A WPF dialog confirms deleting a member, which the user must unlock by typing the member's name
 * or number. The constructor keeps the lowercased name words plus the member number as the
 * accepted words. For area commitments, deliveries and payment data, it disables each checkbox
 * whose count is zero and appends that count to the checkbox's label. Every name keystroke and
 * checkbox change reruns Update. Update marks the invalid inputs and enables the confirm button,
 * which closes the dialog with a true result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Elwig.Helpers;

namespace Elwig.Dialogs;

public partial class DeleteMemberDialog : Window
{
    protected string[] NameParts;

    public bool DeleteAreaCmts { get; set; }
    public bool DeleteDeliveries { get; set; }
    public bool DeletePaymentData { get; set; }

    public DeleteMemberDialog(int mgnr, string name, int numAreaCmts, int numDeliveries, int numCredits) {
        // Splitting on single spaces leaves empty pieces for repeated spaces, which are dropped;
        // "A  B" with number 42 yields a, b and 42.
        NameParts = name.ToLower().Split(' ').Where(p => p.Length > 0).Append($"{mgnr}").ToArray();
        InitializeComponent();
        Title += " - " + name;
        AreaCmtInput.IsEnabled = numAreaCmts != 0;
        AreaCmtInput.Content += $" ({numAreaCmts:N0})";
        DeliveryInput.IsEnabled = numDeliveries != 0;
        DeliveryInput.Content += $" ({numDeliveries:N0})";
        PaymentInput.IsEnabled = numCredits != 0;
        PaymentInput.Content += $" ({numCredits:N0})";
    }

    private void NameInput_TextChanged(object sender, TextChangedEventArgs evt)
        => Update();

    private void CheckBox_Changed(object sender, RoutedEventArgs evt)
        => Update();

    /// <summary>
    /// Deleting is allowed once every typed word is one of the name words or the member number,
    /// and every box with something to delete is ticked.
    /// </summary>
    private void Update() {
        var words = NameInput.Text.ToLower().Split(' ').Where(p => p.Length > 0).ToArray();
        // Words may come in any order or repeat, and a blank input is never valid.
        var nameValid = words.Length > 0 && words.All(NameParts.Contains);
        if (nameValid)
            NameInput.ClearInputState();
        else
            NameInput.SetInputInvalid();
        UpdateCheckBox(AreaCmtInput);
        UpdateCheckBox(DeliveryInput);
        UpdateCheckBox(PaymentInput);
        // A disabled box counts as satisfied, so a zero count never blocks confirming.
        ConfirmButton.IsEnabled = nameValid &&
            (!AreaCmtInput.IsEnabled || AreaCmtInput.IsChecked == true) &&
            (!DeliveryInput.IsEnabled || DeliveryInput.IsChecked == true) &&
            (!PaymentInput.IsEnabled || PaymentInput.IsChecked == true);
    }

    private static void UpdateCheckBox(CheckBox cb) {
        // A disabled box is never flagged, whatever its checked state.
        if (cb.IsEnabled && cb.IsChecked != true)
            cb.SetInputInvalid();
        else
            cb.ClearInputState();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs evt) {
        DialogResult = true;
        Close();
    }
}
