using System.Windows;
using System.Windows.Controls;

namespace Elwig.Controls;

/// <summary>
/// A drop-down list in which any number of items can be ticked. It is a ListBox with multiple
/// selection (SelectedItems, SelectAll, SelectionChanged) whose default style (Themes/Generic.xaml)
/// looks like a ComboBox: the closed box shows the ticked items, the popup a check box per item.
/// </summary>
public class CheckComboBox : ListBox
{
    public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(
        nameof(IsDropDownOpen), typeof(bool), typeof(CheckComboBox), new FrameworkPropertyMetadata(false));
    private static readonly DependencyPropertyKey SelectedItemsTextPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(SelectedItemsText), typeof(string), typeof(CheckComboBox), new FrameworkPropertyMetadata(""));
    public static readonly DependencyProperty SelectedItemsTextProperty = SelectedItemsTextPropertyKey.DependencyProperty;

    public bool IsDropDownOpen
    {
        get => (bool)GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    /// <summary>
    /// The text of the closed box: the ticked items' display texts.
    /// </summary>
    public string SelectedItemsText => (string)GetValue(SelectedItemsTextProperty);

    static CheckComboBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(CheckComboBox), new FrameworkPropertyMetadata(typeof(CheckComboBox)));
        SelectionModeProperty.OverrideMetadata(typeof(CheckComboBox), new FrameworkPropertyMetadata(SelectionMode.Multiple));
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs evt)
    {
        UpdateText();
        base.OnSelectionChanged(evt);
    }

    protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs evt)
    {
        base.OnItemsChanged(evt);
        UpdateText();
    }

    private void UpdateText()
    {
        // Ticked items are listed in the order of the list, not in the order they were ticked.
        var selected = SelectedItems.Cast<object>().ToHashSet();
        var texts = Items.Cast<object>().Where(selected.Contains).Select(GetDisplayText);
        SetValue(SelectedItemsTextPropertyKey, string.Join(", ", texts));
    }

    private string GetDisplayText(object item)
    {
        if (string.IsNullOrEmpty(DisplayMemberPath))
            return item.ToString() ?? "";
        object? value = item;
        foreach (var name in DisplayMemberPath.Split('.'))
            value = value?.GetType().GetProperty(name)?.GetValue(value);
        return value?.ToString() ?? "";
    }
}
