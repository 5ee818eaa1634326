/*
 * Collects the settings for a new season: currency, precision, and whether modifiers are copied.
 * Defaults come from the previous season when one is given.
 */
using System.Windows;
using Elwig.Helpers;
using Elwig.Models.Entities;

namespace Elwig.Dialogs;

public partial class NewSeasonDialog : Window
{
    public IEnumerable<Currency> Currencies { get; set; }
    public int Year { get; set; }
    public string CurrencyCode => (CurrencyInput.SelectedItem as Currency)!.Code;
    /// <summary>
    /// The precision list starts at 2, so index 0 means 2.
    /// </summary>
    public byte Precision => (byte)(PrecisionInput.SelectedIndex + 2);
    public bool CopyModifiers { get; set; }

    public NewSeasonDialog(Season? s, IEnumerable<Currency> currencies)
    {
        Currencies = currencies;
        // Copying modifiers is possible only with a previous season. Without one, the option is
        // off and disabled.
        CopyModifiers = s != null;
        InitializeComponent();
        CopyModifiersInput.IsEnabled = s != null;
        ControlUtils.SelectItemWithPk(CurrencyInput, s?.CurrencyCode ?? "EUR");
        // Without a previous season the default precision is 4, which is index 2.
        PrecisionInput.SelectedIndex = (s?.Precision ?? 4) - 2;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs evt)
    {
        DialogResult = true;
        Close();
    }
}
