using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Elwig.Helpers;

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
    /// A bindable form of SelectedItems: the items of the view model's collection are ticked when
    /// it is set or changes. Ticking writes into the collection if it can grow (e.g. an
    /// ObservableCollection), else sets a new array of the collection's item type.
    /// </summary>
    public static readonly DependencyProperty SelectedItemListProperty = DependencyProperty.Register(
        nameof(SelectedItemList), typeof(IEnumerable), typeof(CheckComboBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemListChanged));

    public IEnumerable? SelectedItemList
    {
        get => (IEnumerable?)GetValue(SelectedItemListProperty);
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
        // Items are matched by primary key, so entities of another context are found as well.
        var keys = SelectedItemList?.Cast<object>().Select(ControlUtils.GetPk).ToList() ?? [];
        SetSelectedItems(Items.Cast<object>().Where(i => keys.Any(k => k.SequenceEqual(ControlUtils.GetPk(i)))).ToList());
        _syncing = false;
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs evt)
    {
        if (!_syncing && SelectedItemList is IList { IsReadOnly: false, IsFixedSize: false } list)
        {
            _syncing = true;
            list.Clear();
            foreach (var item in SelectedItems)
                list.Add(item);
            _syncing = false;
        }
        else if (!_syncing && BindingOperations.IsDataBound(this, SelectedItemListProperty))
        {
            var type = SelectedItemList?.GetType().GetInterfaces().Append(SelectedItemList.GetType())
                .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0]
                ?? (SelectedItems.Count > 0 ? SelectedItems[0]!.GetType() : typeof(object));
            var array = Array.CreateInstance(type, SelectedItems.Count);
            SelectedItems.CopyTo(array, 0);
            _syncing = true;
            SetCurrentValue(SelectedItemListProperty, array);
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
