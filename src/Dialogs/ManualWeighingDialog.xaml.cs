/*
 * Asks for a manually entered weight and an optional reason. Weight and Reason are filled when the
 * user confirms.
 */
using System.Text.RegularExpressions;
using System.Windows;

namespace Elwig.Dialogs;

public partial class ManualWeighingDialog : Window
{
    public int Weight { get; private set; }
    public string? Reason { get; private set; }

    public ManualWeighingDialog(string? reason = null)
    {
        InitializeComponent();
        ReasonInput.Text = reason;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs evt)
    {
        DialogResult = true;
        Weight = int.Parse(WeightInput.Text);
        // Whitespace runs collapse to single spaces, and the result is trimmed. A reason that ends
        // up empty becomes null.
        Reason = Regex.Replace(ReasonInput.Text, @"\s+", " ").Trim();
        if (Reason == "")
            Reason = null;
        Close();
    }

    private void UpdateButtons()
    {
        // Only a non-empty weight is required, and the reason is never checked.
        ConfirmButton.IsEnabled = WeightInput.Text.Length > 0;
    }

    private void WeightInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs evt)
    {
        Helpers.Validator.CheckInteger(WeightInput, true, 5);
        UpdateButtons();
    }

    private void ReasonInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs evt)
    {
        UpdateButtons();
    }
}
