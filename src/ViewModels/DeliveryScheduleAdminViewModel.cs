/*
 * Holds the bindable state of a delivery schedule list and its edit form. The toolkit generates a
 * notifying public property for each [ObservableProperty] field. The form's dates, times and
 * maximum weight are stored as the text the user typed, and the typed wrappers below convert that
 * text when read and written. The view therefore binds to the strings, while code reads and writes
 * the wrappers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Elwig.Models.Entities;
using System.Collections.ObjectModel;
using System.Windows;

namespace Elwig.ViewModels;

/// <summary>
/// State of the delivery schedule window: filters, the selected schedule and its form. Dates and
/// times are edited as text (dd.MM.yyyy, HH:mm); the wrappers parse them and yield null while the
/// text is no valid value.
/// </summary>
public partial class DeliveryScheduleAdminViewModel : ObservableObject {
    [ObservableProperty] private string _title = "Leseplan - Elwig";
    [ObservableProperty] private string _searchQuery = "";
    [ObservableProperty] private int? _filterSeason;
    [ObservableProperty] private bool _filterOnlyUpcoming;
    [ObservableProperty] private DeliverySchedule? _selectedDeliverySchedule;
    [ObservableProperty] private bool _enableSearchInputs = true;
    /// <summary>
    /// Visibility's zero value is Visible, so the control buttons start visible while the editing
    /// buttons start hidden.
    /// </summary>
    [ObservableProperty] private Visibility _controlButtonsVisibility;
    [ObservableProperty] private Visibility _editingButtonsVisibility = Visibility.Hidden;

    /// <summary>
    /// The query is lower-cased and split on spaces with empty parts dropped, so "  Weiß  Grüner "
    /// gives the two terms "weiß" and "grüner", and an empty query gives an empty list.
    /// </summary>
    public List<string> TextFilter => SearchQuery?.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList() ?? [];

    [ObservableProperty] private string? _dateString;
    [ObservableProperty] private Branch? _branch;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private string? _maxWeightString;
    [ObservableProperty] private bool _isCancelled;
    [ObservableProperty] private ObservableCollection<WineVar> _mainVarieties = [];
    [ObservableProperty] private ObservableCollection<WineVar> _otherVarieties = [];
    [ObservableProperty] private object? _attribute;
    [ObservableProperty] private object? _cultivation;
    [ObservableProperty] private IEnumerable<Branch> _branchSource = [];
    [ObservableProperty] private IEnumerable<WineVar> _wineVarietySource = [];
    [ObservableProperty] private IEnumerable<object> _attributeSource = [];
    [ObservableProperty] private IEnumerable<object> _cultivationSource = [];
    [ObservableProperty] private string? _ancmtFromDateString;
    [ObservableProperty] private string? _ancmtFromTimeString;
    [ObservableProperty] private string? _ancmtToDateString;
    [ObservableProperty] private string? _ancmtToTimeString;

    /// <summary>
    /// The wrappers raise no PropertyChanged of their own; only the string underneath notifies.
    /// Assigning null stores the empty string, since interpolating null yields nothing.
    /// </summary>
    public DateOnly? Date {
        // The exact format needs two-digit day and month, so a date typed with a single-digit day
        // such as 5 instead of 05 reads as null.
        get => DateOnly.TryParseExact(DateString, "dd.MM.yyyy", out var d) ? d : null;
        set => DateString = $"{value:dd.MM.yyyy}";
    }

    public int? MaxWeight {
        // Integer parsing takes no group separators, so "1500" gives 1500 while "1.500", "15.5"
        // and "" give null.
        get => int.TryParse(MaxWeightString, out var v) ? v : null;
        set => MaxWeightString = $"{value}";
    }

    public DateOnly? AncmtFromDate {
        get => DateOnly.TryParseExact(AncmtFromDateString, "dd.MM.yyyy", out var d) ? d : null;
        set => AncmtFromDateString = $"{value:dd.MM.yyyy}";
    }

    public DateOnly? AncmtToDate {
        get => DateOnly.TryParseExact(AncmtToDateString, "dd.MM.yyyy", out var d) ? d : null;
        set => AncmtToDateString = $"{value:dd.MM.yyyy}";
    }

    public TimeOnly? AncmtFromTime {
        // HH:mm needs a two-digit hour, so "07:30" parses but "7:30" reads as null.
        get => TimeOnly.TryParseExact(AncmtFromTimeString, "HH:mm", out var t) ? t : null;
        set => AncmtFromTimeString = $"{value:HH:mm}";
    }

    public TimeOnly? AncmtToTime {
        get => TimeOnly.TryParseExact(AncmtToTimeString, "HH:mm", out var t) ? t : null;
        set => AncmtToTimeString = $"{value:HH:mm}";
    }
}
