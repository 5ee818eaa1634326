/*
 * Holds the bindable state of one member's business share history and the form for a single
 * movement. As in the other view models, dates and numbers are kept as typed text with parsing
 * wrappers. DeductYear and the Deduct flag are stored directly, and TotalAmount stays plain text
 * with no wrapper.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Elwig.Models.Entities;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace Elwig.ViewModels;

/// <summary>
/// State of the business share movements window of one member. Reason holds the value of the
/// reason input; transfers are "transfer_to" or "transfer_from" as seen from FilterMember.
/// </summary>
public partial class MemberBusinessSharesViewModel : ObservableObject {
    [ObservableProperty] [NotNull] private string? _title = "Geschäftsanteilbewegungen - Elwig";
    [ObservableProperty] [NotNull] private Member? _filterMember;
    [ObservableProperty] private IEnumerable<MemberHistory> _history = [];
    [ObservableProperty] private MemberHistory? _selectedHistoryEntry;
    [ObservableProperty] private Visibility _controlButtonsVisibility;
    /// <summary>
    /// Collapsed, unlike Hidden, also frees the space the editing buttons would take.
    /// </summary>
    [ObservableProperty] private Visibility _editingButtonsVisibility = Visibility.Collapsed;

    [ObservableProperty] private string? _reason;
    [ObservableProperty] private string? _dateNoticeString;
    [ObservableProperty] private string? _dateEffectiveString;
    [ObservableProperty] private bool _deduct;
    [ObservableProperty] private int? _deductYear;
    [ObservableProperty] private string? _otherMgNrString;
    [ObservableProperty] private string? _sharesString;
    [ObservableProperty] private string? _valuePerShareString;
    [ObservableProperty] private string? _totalAmount;

    /// <summary>
    /// A null value stores the empty string, which reads back as null.
    /// </summary>
    public DateOnly? DateNotice {
        get => DateOnly.TryParseExact(DateNoticeString, "dd.MM.yyyy", out var d) ? d : null;
        set => DateNoticeString = $"{value:dd.MM.yyyy}";
    }

    public DateOnly? DateEffective {
        get => DateOnly.TryParseExact(DateEffectiveString, "dd.MM.yyyy", out var d) ? d : null;
        set => DateEffectiveString = $"{value:dd.MM.yyyy}";
    }

    public int? OtherMgNr {
        get => int.TryParse(OtherMgNrString, out var v) ? v : null;
        set => OtherMgNrString = $"{value}";
    }

    /// <summary>
    /// "10" gives 10, while "10,5" or "" give null.
    /// </summary>
    public int? Shares {
        get => int.TryParse(SharesString, out var v) ? v : null;
        set => SharesString = $"{value}";
    }

    /// <summary>
    /// The setter shows two decimals with the current culture's group separator. decimal.TryParse
    /// accepts that separator, so in the same culture 1234.5 is shown with two decimals and reads
    /// back as 1234.50.
    /// </summary>
    public decimal? ValuePerShare {
        get => decimal.TryParse(ValuePerShareString, out var v) ? v : null;
        set => ValuePerShareString = $"{value:N2}";
    }
}
