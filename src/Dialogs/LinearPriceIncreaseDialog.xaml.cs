/*
 * Asks for a price and returns it in Price once confirmed. Confirm is enabled only while
 * PriceInput passes the decimal check.
 */
using System.Windows;
using System.Windows.Controls;
using Elwig.Helpers;

namespace Elwig.Dialogs;

public partial class LinearPriceIncreaseDialog : Window
{
    public double Price;

    public LinearPriceIncreaseDialog()
    {
        InitializeComponent();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs evt)
    {
        DialogResult = true;
        // Group separators are removed before parsing, so a value typed with thousands separators
        // still parses.
        Price = double.Parse(PriceInput.Text.Replace(Utils.GroupSeparator, ""));
        Close();
    }

    private void UpdateButtons(ValidationResult res)
    {
        ConfirmButton.IsEnabled = res.IsValid;
    }

    private void PriceInput_TextChanged(object sender, TextChangedEventArgs evt)
    {
        var res = Validator.CheckDecimal(PriceInput, true, 2, 8, false);
        UpdateButtons(res);
    }
}
