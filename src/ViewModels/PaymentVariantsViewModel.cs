/*
 * Holds the bindable state of the payment variant window: the form fields of the selected variant,
 * flags that switch inputs and actions on or off, button captions and five summary strings. Unlike
 * the other view models, the dates are stored as DateOnly? directly, with no text wrapper. No
 * member here computes anything, so the flags and sums change only when other code assigns them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Elwig.Helpers.Billing;
using Elwig.Models.Entities;
using System.Windows;

namespace Elwig.ViewModels;

/// <summary>
/// State of the payment variants window: the form of the selected variant, which actions are
/// allowed, and the status sums PaymentVariantService fills in the background.
/// </summary>
public partial class PaymentVariantsViewModel : ObservableObject {
    [ObservableProperty] private PaymentVar? _selectedPaymentVariant;
    [ObservableProperty] private bool _isPaymentVariantSelected;
    [ObservableProperty] private bool _seasonLocked;

    [ObservableProperty] private string? _name;
    [ObservableProperty] private string? _comment;
    [ObservableProperty] private DateOnly? _date;
    [ObservableProperty] private DateOnly? _transferDate;
    [ObservableProperty] private double? _weightModifier;
    [ObservableProperty] private bool _weightModifierChanged;
    [ObservableProperty] private bool _considerModifiers;
    [ObservableProperty] private bool _considerPenalties;
    [ObservableProperty] private bool _considerPenalty;
    [ObservableProperty] private bool _considerAuto;
    [ObservableProperty] private bool _considerCustom;
    [ObservableProperty] private string? _data;
    [ObservableProperty] private BillingData? _billingData;

    [ObservableProperty] private bool _isEnabled;
    /// <summary>
    /// Both read-only flags start true and every Is*Enabled flag starts false, so a fresh instance
    /// allows no editing and no action until code enables them.
    /// </summary>
    [ObservableProperty] private bool _isReadOnly = true;
    [ObservableProperty] private bool _dataIsReadOnly = true;
    [ObservableProperty] private bool _saveIsEnabled;
    [ObservableProperty] private bool _deleteIsEnabled;
    [ObservableProperty] private bool _calculateIsEnabled;
    [ObservableProperty] private bool _commitIsEnabled;
    [ObservableProperty] private bool _revertIsEnabled;
    [ObservableProperty] private bool _exportIsEnabled;
    /// <summary>
    /// Visibility's zero value is Visible, so the commit button starts shown while the revert
    /// button starts hidden.
    /// </summary>
    [ObservableProperty] private Visibility _commitVisibility;
    [ObservableProperty] private Visibility _revertVisibility = Visibility.Hidden;
    [ObservableProperty] private string _editText = "Bearbeiten";
    [ObservableProperty] private string _arrow = "\uF0AF";

    /// <summary>
    /// Each status sum shows "-" until code assigns a computed text.
    /// </summary>
    [ObservableProperty] private string _statusModifierSum = "-";
    [ObservableProperty] private string _statusTotalSum = "-";
    [ObservableProperty] private string _statusVatSum = "-";
    [ObservableProperty] private string _statusDeductionSum = "-";
    [ObservableProperty] private string _statusPaymentSum = "-";
}
