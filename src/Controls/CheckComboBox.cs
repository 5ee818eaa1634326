using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace Elwig.Controls;

/// <summary>
/// A drop-down list in which any number of items can be ticked. It is a ListBox with multiple
/// selection (SelectedItems, SelectAll, SelectionChanged) whose style (Controls/Styles.xaml,
/// merged in App.xaml) looks like a ComboBox: the closed box shows the ticked items, the popup a
/// check box per item.
/// </summary>
public class CheckComboBox : ListBox
{
    public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(
        nameof(IsDropDownOpen), typeof(bool), typeof(CheckComboBox), new FrameworkPropertyMetadata(false));
    private static readonly DependencyPropertyKey SelectedItemsTextPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(SelectedItemsText), typeof(string), typeof(CheckComboBox), new FrameworkPropertyMetadata(""));
    public static readonly DependencyProperty SelectedItemsTextProperty = SelectedItemsTextPropertyKey.DependencyProperty;

    /// <summary>
    /// A bindable form of SelectedItems: a list of the view model (e.g. an ObservableCollection)
    /// that the ticked items are written into, and whose items are ticked when it is set or
    /// changed.
    /// </summary>
    public static readonly DependencyProperty SelectedItemListProperty = DependencyProperty.Register(
        nameof(SelectedItemList), typeof(IList), typeof(CheckComboBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemListChanged));

    public IList? SelectedItemList
    {
        get => (IList?)GetValue(SelectedItemListProperty);
        set => SetValue(SelectedItemListProperty, value);
    }

    private bool _syncing = false;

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
        SelectionModeProperty.OverrideMetadata(typeof(CheckComboBox), new FrameworkPropertyMetadata(SelectionMode.Multiple));
    }

    private static void OnSelectedItemListChanged(DependencyObject d, DependencyPropertyChangedEventArgs evt)
    {
        var c = (CheckComboBox)d;
        if (evt.OldValue is INotifyCollectionChanged o)
            o.CollectionChanged -= c.OnSelectedItemListCollectionChanged;
        if (evt.NewValue is INotifyCollectionChanged n)
            n.CollectionChanged += c.OnSelectedItemListCollectionChanged;
        c.SelectFromList();
    }

    private void OnSelectedItemListCollectionChanged(object? sender, NotifyCollectionChangedEventArgs evt)
    {
        SelectFromList();
    }

    private void SelectFromList()
    {
        if (_syncing) return;
        _syncing = true;
        // Items are matched by equality, so an item of another context with the same key (if the
        // entity defines Equals) is found as well.
        var list = SelectedItemList?.Cast<object>().ToList() ?? [];
        SetSelectedItems(Items.Cast<object>().Where(i => list.Any(l => Equals(l, i))).ToList());
        _syncing = false;
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs evt)
    {
        if (!_syncing && SelectedItemList is IList list && !list.IsReadOnly && !list.IsFixedSize)
        {
            _syncing = true;
            list.Clear();
            foreach (var item in SelectedItems)
                list.Add(item);
            _syncing = false;
        }
        UpdateText();
        base.OnSelectionChanged(evt);
    }

    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs evt)
    {
        // Items that go away leave the bound list as it is, so that a renewed source (with the
        // same items) is ticked again from it.
        var syncing = _syncing;
        _syncing = true;
        base.OnItemsChanged(evt);
        _syncing = syncing;
        if (SelectedItemList != null)
            SelectFromList();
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
