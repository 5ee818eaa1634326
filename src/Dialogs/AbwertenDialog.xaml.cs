/*
 * Dialog that shows a delivery's number, member and weight and asks for a positive weight no
 * larger than the current one. After confirmation, Weight holds the entered value.
 */
using System.Windows;
using System.Windows.Controls;
using Elwig.Helpers;

namespace Elwig.Dialogs;

public partial class AbwertenDialog : Window
{
    public int Weight;

    public AbwertenDialog(string lsnr, string name, int weight)
    {
        Weight = weight;
        InitializeComponent();
        TextLsNr.Text = lsnr;
        TextMember.Text = name;
        TextWeight.Text = $"{weight:N0}{Utils.UnitSeparator}kg";
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs evt)
    {
        DialogResult = true;
        Weight = int.Parse(WeightInput.Text);
        Close();
    }

    private void UpdateButtons()
    {
        // Weight still holds the original value here. For example, with 1200, inputs from 1 to
        // 1200 enable confirm, while 0, 1300 or non-numeric text disable it.
        ConfirmButton.IsEnabled = int.TryParse(WeightInput.Text, out var weight) &&
                                  weight > 0 && weight <= Weight;
    }

    private void WeightInput_TextChanged(object sender, TextChangedEventArgs evt)
    {
        Validator.CheckInteger(WeightInput, true, 5);
        UpdateButtons();
    }
}
