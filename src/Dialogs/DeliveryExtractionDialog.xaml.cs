/*
 * Dialog that asks whether a delivery should go into a new delivery or be added to one chosen from
 * lsnrs, and stores the choice in AddTo. The option buttons and the list all call UpdateButtons,
 * which enables the list and the confirm button only once the choice is complete.
 */
using System.Collections.Generic;
using System.Windows;

namespace Elwig.Dialogs;

public partial class DeliveryExtractionDialog : Window
{
    public string? AddTo;

    public DeliveryExtractionDialog(string lsnr, string name, bool single, IEnumerable<string> lsnrs)
    {
        InitializeComponent();
        TextLsNr.Text = lsnr;
        TextMember.Text = name;
        NewDeliveryButton.IsEnabled = !single;
        DeliveryList.IsEnabled = false;
        DeliveryList.ItemsSource = lsnrs;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs evt)
    {
        DialogResult = true;
        // AddTo becomes either the marker "new" or the selected delivery number from the list.
        AddTo = NewDeliveryButton.IsChecked == true ? "new" : DeliveryList.SelectedItem as string;
        Close();
    }

    private void UpdateButtons()
    {
        ConfirmButton.IsEnabled = NewDeliveryButton.IsChecked == true ||
                                    (AddToDeliveryButton.IsChecked == true && DeliveryList.SelectedItem != null);
        DeliveryList.IsEnabled = AddToDeliveryButton.IsChecked == true;
    }

    private void Selection_Changed(object sender, RoutedEventArgs evt)
    {
        UpdateButtons();
    }

    private void DeliveryList_SelectionChanged(object sender, RoutedEventArgs evt)
    {
        UpdateButtons();
    }
}
