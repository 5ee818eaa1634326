/*
 * Tracks the state of every form input of a record-editing window and turns XAML events into
 * validity, colour and button updates. A change handler runs a checker, which may rewrite the text
 * and returns a ValidationResult. InputTextChanged stores that result in Valid, recolours the
 * input through UpdateInputState and calls the subclass's UpdateButtons. Filling the form must end
 * with FinishInputFilling, whose snapshot in OriginalValues is what HasChanged and the changed
 * colour compare against, while IsValid reads Valid and the required set. The list of inputs is
 * found again by walking the logical tree each time it is read.
 */
using System.Collections;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Elwig.Controls;
using Elwig.Helpers;
using Elwig.Models.Entities;
using Elwig.Services;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Windows;

/// <summary>
/// Base of the windows that edit records (list on the left, form on the right). It knows every
/// input of the form (text boxes, combo boxes, check boxes, radio buttons and CheckComboBoxes that
/// are not exempt), remembers their original and default values, their validity, colours them
/// (changed, invalid) and provides the validation handlers the XAML of the windows wires. The
/// windows tell it which inputs are required or exempt and override UpdateButtons and the five
/// shortcuts (Ctrl+N new, Ctrl+B edit, Ctrl+L delete, Ctrl+S save, Ctrl+R reset).
/// </summary>
public abstract class AdministrationWindow : ContextWindow
{
    /// <summary>
    /// Set by subclasses; here these flags only decide whether closing asks about unsaved changes.
    /// </summary>
    public bool IsEditing { get; protected set; } = false;
    public bool IsCreating { get; protected set; } = false;

    /// <summary>
    /// Exempt inputs drop out of Inputs, so they are never locked, cleared, snapshotted or
    /// coloured. RequiredInputs is read on its own, so a required input is still checked by
    /// IsFilled and ValidateRequiredInputs even if it is also exempt.
    /// </summary>
    protected Control[] ExemptInputs { get; set; } = [];
    protected Control[] RequiredInputs { get; set; } = [];

    /// <summary>
    /// Whether an invalid input shows a message when it loses the focus.
    /// </summary>
    protected bool DoShowWarningWindows { get; set; } = true;

    /// <summary>
    /// Validity per input as last reported by a handler. An input with no entry counts as valid,
    /// and ClearInputStates empties the whole dictionary.
    /// </summary>
    private readonly Dictionary<Control, bool> Valid = [];
    /// <summary>
    /// Values captured by FinishInputFilling: the text of a text box, the item or null for a combo
    /// box, a set of items for a CheckComboBox, and IsChecked for a check box or radio button.
    /// </summary>
    private readonly Dictionary<Control, object?> OriginalValues = [];
    /// <summary>
    /// Values an input is compared with in addition to its original, so HasChanged is also true
    /// while an input with a default holds something else.
    /// </summary>
    private readonly Dictionary<Control, object?> DefaultValues = [];

    /// <summary>
    /// Static, so every window shares the same five command objects and binds them to its own
    /// shortcut methods.
    /// </summary>
    private static readonly RoutedCommand CtrlN = new("CtrlN", typeof(AdministrationWindow), [new KeyGesture(Key.N, ModifierKeys.Control)]);
    private static readonly RoutedCommand CtrlB = new("CtrlB", typeof(AdministrationWindow), [new KeyGesture(Key.B, ModifierKeys.Control)]);
    private static readonly RoutedCommand CtrlL = new("CtrlL", typeof(AdministrationWindow), [new KeyGesture(Key.L, ModifierKeys.Control)]);
    private static readonly RoutedCommand CtrlS = new("CtrlS", typeof(AdministrationWindow), [new KeyGesture(Key.S, ModifierKeys.Control)]);
    private static readonly RoutedCommand CtrlR = new("CtrlR", typeof(AdministrationWindow), [new KeyGesture(Key.R, ModifierKeys.Control)]);

    public AdministrationWindow() : base()
    {
        // Runs on Loaded, when the logical tree is in place for Inputs to find the controls.
        Loaded += (_, _) =>
        {
            // Added after the window's own bindings, so that its gestures come first (Ctrl+L saves
            // the delivery journal in DeliveryAdminWindow).
            CommandBindings.Add(new(CtrlN, (_, _) => ShortcutNew()));
            CommandBindings.Add(new(CtrlB, (_, _) => ShortcutEdit()));
            CommandBindings.Add(new(CtrlL, (_, _) => ShortcutDelete()));
            CommandBindings.Add(new(CtrlS, (_, _) => ShortcutSave()));
            CommandBindings.Add(new(CtrlR, (_, _) => ShortcutReset()));
            // Selection changes of combo boxes count as input even where the XAML wires no handler.
            foreach (var input in Inputs)
            {
                // Any input deriving from Selector, such as a ComboBox, gets the handler here.
                if (input is Selector s)
                    s.SelectionChanged += ComboBox_SelectionChanged;
            }
        };
        Closing += OnClosing;
    }

    protected abstract void UpdateButtons();
    protected abstract void ShortcutNew();
    protected abstract void ShortcutEdit();
    protected abstract void ShortcutDelete();
    protected abstract void ShortcutSave();
    protected abstract void ShortcutReset();

    private void OnClosing(object? sender, CancelEventArgs evt)
    {
        // Asks only while editing or creating and only when something differs; declining cancels
        // the close and keeps the window open.
        if ((IsEditing || IsCreating) && HasChanged &&
            !InteractionService.AskContinue(Title, "Es gibt ungespeicherte Änderungen.\nSollen diese verworfen werden?"))
        {
            evt.Cancel = true;
        }
    }

    /// <summary>
    /// Every input of the form: the window's text boxes, combo boxes, check combo boxes, check
    /// boxes and radio buttons that are not exempt.
    /// </summary>
    private IEnumerable<Control> Inputs => FindInputs(this).Where(c => !ExemptInputs.Contains(c));

    /// <summary>
    /// Searches the logical tree depth-first and returns a matched control without searching inside
    /// it. Template parts are not in the logical tree, so a text box inside a combo box is not
    /// found. Being a lazy iterator, it walks the tree again on every enumeration.
    /// </summary>
    private static IEnumerable<Control> FindInputs(DependencyObject parent)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            if (child is TextBox or ComboBox or CheckComboBox or CheckBox or RadioButton)
            {
                yield return (Control)child;
            }
            else
            {
                foreach (var c in FindInputs(child))
                    yield return c;
            }
        }
    }

    /// <summary>
    /// A NullItem selection reads as null, so it equals an empty combo box. A CheckComboBox yields
    /// a new set on each call, and CheckBox and RadioButton both fall under ToggleButton.
    /// </summary>
    private static object? GetInputValue(Control input) => input switch
    {
        TextBox tb => tb.Text,
        ComboBox cb => cb.SelectedItem is NullItem ? null : cb.SelectedItem,
        CheckComboBox ccb => ccb.SelectedItems.Cast<object>().ToHashSet(),
        ToggleButton b => b.IsChecked,
        _ => null,
    };

    /// <summary>
    /// Sets are compared by content, so selection order does not matter. An empty string equals
    /// null, so an original or default of null matches an empty text box. Everything else uses
    /// object.Equals.
    /// </summary>
    private static bool ValuesEqual(object? a, object? b) => (a, b) switch
    {
        (HashSet<object> x, HashSet<object> y) => x.SetEquals(y),
        (string x, null) => x == "",
        (null, string y) => y == "",
        _ => Equals(a, b),
    };

    /// <summary>
    /// A check box or radio button counts as filled whether checked or unchecked; only the
    /// indeterminate null is empty. Controls of other kinds always count as filled.
    /// </summary>
    private static bool IsFilled(Control input) => input switch
    {
        TextBox tb => tb.Text.Length > 0,
        ComboBox cb => cb.SelectedItem != null && cb.SelectedItem is not NullItem,
        CheckComboBox ccb => ccb.SelectedItems.Count > 0,
        ToggleButton b => b.IsChecked != null,
        _ => true,
    };

    /// <summary>
    /// Some input differs from its original value (or, without one, is filled) or from its default.
    /// </summary>
    protected bool HasChanged => Inputs.Any(i => InputHasChanged(i) || InputIsNotDefault(i));

    /// <summary>
    /// No input is marked invalid and every required input is filled.
    /// </summary>
    protected bool IsValid => Inputs.All(GetInputValid) && RequiredInputs.All(IsFilled);

    protected bool InputHasChanged(Control input)
    {
        if (OriginalValues.TryGetValue(input, out var orig))
            return !ValuesEqual(orig, GetInputValue(input));
        // With no snapshot, such as while a new record is being filled before FinishInputFilling
        // ran, a toggle never counts as changed and any other input counts as changed as soon as
        // it is filled.
        return input is not ToggleButton && IsFilled(input);
    }

    protected bool InputIsNotDefault(Control input)
    {
        // An input without a default is never reported here.
        return DefaultValues.TryGetValue(input, out var def) && !ValuesEqual(def, GetInputValue(input));
    }

    protected bool GetInputValid(Control input)
    {
        return Valid.GetValueOrDefault(input, true);
    }

    protected bool SenderIsRequired(object? input)
    {
        // A sender that is not a Control is never required.
        return input is Control c && RequiredInputs.Contains(c);
    }

    private void UpdateInputState(Control input)
    {
        // Invalid wins over changed, and default values play no part in the colour.
        if (!GetInputValid(input))
        {
            ControlUtils.SetInputInvalid(input);
        }
        else if (InputHasChanged(input))
        {
            ControlUtils.SetInputChanged(input);
        }
        else
        {
            ControlUtils.ClearInputState(input);
        }
    }

    private HashSet<TextBox>? _readOnlyInputs;

    /// <summary>
    /// The text boxes that are read-only before the first LockInputs/UnlockInputs (set so in the
    /// XAML, e.g. an address shown for the chosen member): UnlockInputs leaves them read-only.
    /// </summary>
    private HashSet<TextBox> ReadOnlyInputs => _readOnlyInputs ??= Inputs.OfType<TextBox>().Where(t => t.IsReadOnly).ToHashSet();

    protected void LockInputs()
    {
        // Reads the property before anything is made read-only, so the capture records only the
        // text boxes the XAML made read-only. If UnlockInputs captured first after a lock, every
        // text box would be recorded and none would unlock.
        _ = ReadOnlyInputs;
        foreach (var input in Inputs)
        {
            // Text boxes are made read-only rather than disabled, which keeps their text
            // selectable.
            if (input is TextBox tb)
                tb.IsReadOnly = true;
            else
                input.IsEnabled = false;
        }
    }

    protected void UnlockInputs()
    {
        foreach (var input in Inputs)
        {
            if (input is TextBox tb)
                tb.IsReadOnly = ReadOnlyInputs.Contains(tb);
            else
                input.IsEnabled = true;
        }
    }

    protected void ClearInputs(bool validate = false)
    {
        foreach (var input in Inputs)
        {
            switch (input)
            {
                // Each assignment fires the input's change handler, which may mark the input
                // invalid or changed.
                case TextBox tb: tb.Text = ""; break;
                case ComboBox cb: cb.SelectedItem = null; break;
                case CheckComboBox ccb: ccb.UnselectAll(); break;
                // Toggles are set to false, not null, so afterwards they count as filled.
                case ToggleButton b: b.IsChecked = false; break;
            }
        }
        // Runs after the values are cleared, so the flags and colours the handlers just set are
        // dropped.
        ClearInputStates();
        if (validate)
            ValidateRequiredInputs();
    }

    /// <summary>
    /// Leaves OriginalValues and DefaultValues untouched.
    /// </summary>
    protected void ClearInputStates()
    {
        Valid.Clear();
        foreach (var input in Inputs)
            ControlUtils.ClearInputState(input);
    }

    protected void ClearOriginalValues()
    {
        OriginalValues.Clear();
    }

    protected void ClearDefaultValues()
    {
        DefaultValues.Clear();
    }

    /// <summary>
    /// Takes the values the inputs show now as their original values (after filling the form or
    /// after saving), so that only later edits count as changes.
    /// </summary>
    protected void FinishInputFilling()
    {
        foreach (var input in Inputs)
        {
            OriginalValues[input] = GetInputValue(input);
            // Valid is not touched, so an input already marked invalid keeps its invalid colour.
            UpdateInputState(input);
        }
    }

    /// <summary>
    /// Marks empty required inputs invalid; a filled required combo box becomes valid.
    /// </summary>
    protected void ValidateRequiredInputs()
    {
        foreach (var input in RequiredInputs)
        {
            if (!IsFilled(input))
                Valid[input] = false;
            else if (input is not TextBox)
                Valid[input] = true;
            UpdateInputState(input);
        }
    }

    protected void SetDefaultValue(Control input)
    {
        // Snapshots what the input shows now, in the same form GetInputValue gives, so later
        // comparisons match in kind.
        DefaultValues[input] = GetInputValue(input);
    }

    protected void SetDefaultValue(Control input, object? value)
    {
        // The value is compared through ValuesEqual, so for a CheckComboBox it must be a
        // HashSet<object> to be compared by content.
        DefaultValues[input] = value;
    }

    protected void UnsetDefaultValue(Control input)
    {
        DefaultValues.Remove(input);
    }

    protected bool InputTextChanged(TextBox input, ValidationResult res)
    {
        // Returns the validity so callers such as PlzInput_TextChanged can act on it.
        Valid[input] = res.IsValid;
        UpdateInputState(input);
        UpdateButtons();
        return res.IsValid;
    }

    protected bool InputTextChanged(TextBox input, Func<TextBox, bool, ValidationResult> checker)
    {
        // The checker gets the required flag so it can decide the empty case itself.
        return InputTextChanged(input, checker(input, SenderIsRequired(input)));
    }

    /// <summary>
    /// Like InputTextChanged; an invalid input is reported with msg (or the checker's message) if
    /// DoShowWarningWindows is set.
    /// </summary>
    protected bool InputLostFocus(TextBox input, ValidationResult res, string? msg = null)
    {
        // Validity and colour are recorded before the message, so the input is already marked when
        // the dialog opens.
        InputTextChanged(input, res);
        // Read-only inputs are never reported.
        if (!res.IsValid && !input.IsReadOnly && DoShowWarningWindows)
            InteractionService.ShowWarning("Ungültige Eingabe", msg ?? res.ErrorContent?.ToString() ?? "Ungültige Eingabe");
        return res.IsValid;
    }

    protected bool InputLostFocus(TextBox input, Func<TextBox, bool, ValidationResult> checker, string? msg = null)
    {
        return InputLostFocus(input, checker(input, SenderIsRequired(input)), msg);
    }

    protected void TextBox_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        // Any non-empty text is valid; empty text is invalid only for a required input.
        InputTextChanged(input, new ValidationResult(!SenderIsRequired(input) || input.Text.Length > 0, "Eingabe erforderlich"));
    }

    protected void UpperCaseInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        // Setting Text moves the caret, so its old position is restored afterwards.
        var pos = input.CaretIndex;
        input.Text = input.Text.ToUpper();
        input.CaretIndex = pos;
        TextBox_TextChanged(sender, evt);
    }

    protected void CheckBox_Changed(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not Control input) return;
        // A required check box is invalid only while indeterminate, since IsFilled treats
        // unchecked as filled.
        Valid[input] = !SenderIsRequired(input) || IsFilled(input);
        UpdateInputState(input);
        UpdateButtons();
    }

    protected void RadioButton_Changed(object? sender, RoutedEventArgs? evt)
    {
        CheckBox_Changed(sender, evt);
    }

    protected void ComboBox_SelectionChanged(object? sender, RoutedEventArgs? evt)
    {
        // Returns early for controls not in Inputs, such as an exempt combo box the XAML wires to
        // this handler.
        if (sender is not Control input || !Inputs.Contains(input)) return;
        Valid[input] = !SenderIsRequired(input) || IsFilled(input);
        UpdateInputState(input);
        UpdateButtons();
    }

    protected void IntegerInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, Validator.CheckInteger(input, SenderIsRequired(input), 9));
    }

    protected void DateInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, Validator.CheckDate);
    }

    protected void DateInput_LostFocus(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputLostFocus(input, Validator.CheckDate, "Ungültiges Datum! (TT.MM.JJJJ)");
    }

    protected void TimeInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, CheckTime);
    }

    protected void TimeInput_LostFocus(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputLostFocus(input, CheckTime, "Ungültige Uhrzeit! (HH:MM)");
    }

    protected void PartialDateInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, CheckPartialDate);
    }

    protected void PartialDateInput_LostFocus(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputLostFocus(input, CheckPartialDate, "Ungültiges Datum! (TT.MM.JJJJ oder JJJJ)");
    }

    protected void AddressInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, (i, r) => Validator.CheckAddress(i, r, null));
    }

    /// <summary>
    /// Checks the PLZ and offers its places in the Ort combo box of the same address (PlzInput →
    /// OrtInput, BillingPlzInput → BillingOrtInput, BranchPlzInput → BranchOrtInput). The list is
    /// set with SetCurrentValue, so a two-way binding of ItemsSource passes it to the view model.
    /// </summary>
    protected void PlzInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        var valid = InputTextChanged(input, CheckPlz);
        // Replace swaps every occurrence of Plz in the name. If no matching combo box exists, only
        // the validation above takes place.
        if (FindName(input.Name.Replace("Plz", "Ort")) is not ComboBox ortInput) return;
        List<AT_PlzDest> list = [];
        // An empty optional PLZ is also valid, so the length test keeps int.Parse away from empty
        // text. CheckPlz has already reduced the text to digits, so the parse cannot fail. Every
        // other case leaves the list empty, which clears the places.
        if (valid && input.Text.Length == 4)
        {
            var plz = int.Parse(input.Text);
            // A fresh context per lookup, disposed at the end of the block, so the places are new
            // instances each time.
            using var ctx = new AppDbContext();
            // The filter runs in the database; AsEnumerable moves the sort by place name into
            // memory.
            list = ctx.Set<AT_PlzDest>().Where(p => p.Plz == plz).Include(p => p.Ort).AsEnumerable().OrderBy(p => p.Ort.Name).ToList();
        }
        // Read before ItemsSource is replaced; it is matched by Id below because the new list
        // holds other instances.
        var selected = ortInput.SelectedItem as AT_PlzDest;
        ortInput.SetCurrentValue(ItemsControl.ItemsSourceProperty, list);
        // The place that was selected stays selected if it belongs to the new PLZ; a PLZ with a
        // single place selects that one.
        ortInput.SelectedItem = list.FirstOrDefault(p => p.Id == selected?.Id) ?? (list.Count == 1 ? list[0] : null);
    }

    protected void PlzInput_LostFocus(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputLostFocus(input, CheckPlz, "Ungültige Postleitzahl!");
    }

    protected void EmailAddressInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, Validator.CheckEmailAddress);
    }

    protected void EmailAddressInput_LostFocus(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputLostFocus(input, Validator.CheckEmailAddress, "Ungültige E-Mail-Adresse!");
    }

    protected void PhoneNrInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, CheckPhoneNr);
    }

    protected void PhoneNrInput_LostFocus(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputLostFocus(input, CheckPhoneNr, "Ungültige Telefonnummer!");
    }

    protected void IbanInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, CheckIban);
    }

    protected void IbanInput_LostFocus(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputLostFocus(input, CheckIban, "Ungültiger IBAN!");
    }

    protected void BicInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, CheckBic);
    }

    protected void BicInput_LostFocus(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputLostFocus(input, CheckBic, "Ungültiger BIC!");
    }

    protected void LfbisNrInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, CheckLfbisNr);
    }

    protected void LfbisNrInput_LostFocus(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputLostFocus(input, CheckLfbisNr, "Ungültige Betriebsnummer!");
    }

    protected void UstIdNrInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, CheckUstIdNr);
    }

    protected void UstIdNrInput_LostFocus(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputLostFocus(input, CheckUstIdNr, "Ungültige UID!");
    }

    protected void OrganicAuthorityCodeInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, CheckOrganicAuthorityCode);
    }

    protected void OrganicAuthorityCodeInput_LostFocus(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputLostFocus(input, CheckOrganicAuthorityCode, "Ungültiger Code der Kontrollstelle! (z.B. AT-BIO-301)");
    }

    protected void OrganicOperatorIdInput_TextChanged(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputTextChanged(input, CheckOrganicOperatorId);
    }

    protected void OrganicOperatorIdInput_LostFocus(object? sender, RoutedEventArgs? evt)
    {
        if (sender is not TextBox input) return;
        InputLostFocus(input, CheckOrganicOperatorId, "Ungültige Bio-Betriebsnummer!");
    }

    /// <summary>
    /// Shows the tool tip of the ⓘ sign at once and keeps it open while the mouse is over it.
    /// </summary>
    protected void ToolTipInfo_MouseEnter(object sender, MouseEventArgs evt)
    {
        // Only a ToolTip object is handled; a tool tip given as plain text keeps the default
        // behaviour.
        if (sender is FrameworkElement { ToolTip: ToolTip tt } el)
        {
            // A tool tip opened by code needs a placement target, here the sign itself.
            tt.PlacementTarget = el;
            tt.IsOpen = true;
        }
    }

    protected void ToolTipInfo_MouseLeave(object sender, MouseEventArgs evt)
    {
        if (sender is FrameworkElement { ToolTip: ToolTip tt })
            tt.IsOpen = false;
    }

    // The checks of the inputs above that Validator has no counterpart for. Like the Validator
    // checks, they may normalise the text.

    private static ValidationResult Result(TextBox input, bool required, bool valid, string msg)
    {
        // Empty text is judged by the required flag alone, whatever the format test said.
        if (input.Text.Length == 0)
            return new(!required, "Eingabe erforderlich");
        return new(valid, valid ? null : msg);
    }

    private static void SetText(TextBox input, string text)
    {
        // Unchanged text returns at once. Otherwise setting Text raises TextChanged again and the
        // checker runs on the normalised text, where this test ends the loop.
        if (text == input.Text) return;
        // Shifts the caret by the change in length. For example, text 12a3 with the caret after a
        // (3) becomes 123, and the caret becomes 3 + 3 - 4 = 2, between 2 and 3. Clamp keeps the
        // caret within the text.
        var pos = input.CaretIndex + text.Length - input.Text.Length;
        input.Text = text;
        input.CaretIndex = Math.Clamp(pos, 0, text.Length);
    }

    private static ValidationResult CheckTime(TextBox input, bool required)
    {
        // H:mm takes a one- or two-digit hour but two-digit minutes: 7:30 and 07:30 pass, while
        // 7:5 and 24:00 fail.
        return Result(input, required, TimeOnly.TryParseExact(input.Text, "H:mm", out _), "Ungültige Uhrzeit");
    }

    private static ValidationResult CheckPartialDate(TextBox input, bool required)
    {
        // Accepts a bare four-digit year or a full date with a one- or two-digit day and month; a
        // day and month without a year fail.
        var valid = Regex.IsMatch(input.Text, @"^[0-9]{4}$") ||
            DateOnly.TryParseExact(input.Text, ["d.M.yyyy", "dd.MM.yyyy"], out _);
        return Result(input, required, valid, "Ungültiges Datum");
    }

    private static ValidationResult CheckPlz(TextBox input, bool required)
    {
        // Keeps only the first four digits, e.g. A-12345 becomes 1234, so the length test fails
        // only for fewer digits.
        SetText(input, new string(input.Text.Where(char.IsAsciiDigit).Take(4).ToArray()));
        return Result(input, required, input.Text.Length == 4, "PLZ zu kurz");
    }

    private static ValidationResult CheckPhoneNr(TextBox input, bool required)
    {
        // Leading spaces and every character except digits, plus, space, slash and hyphen are
        // dropped. The number must begin with + or 0 and hold 6 to 15 digits, so one starting with
        // any other digit fails at any length.
        SetText(input, Regex.Replace(input.Text.TrimStart(), @"[^0-9+ /-]", ""));
        var digits = input.Text.Count(char.IsAsciiDigit);
        return Result(input, required, Regex.IsMatch(input.Text, @"^(\+|0)") && digits >= 6 && digits <= 15, "Ungültige Telefonnummer");
    }

    private static ValidationResult CheckIban(TextBox input, bool required)
    {
        // Grouped by four characters; the check digits are tested with modulo 97.
        var iban = Regex.Replace(input.Text.ToUpper(), @"[^A-Z0-9]", "");
        // The text shows the cleaned value in groups of four. The lookahead prevents a trailing
        // space, so eight characters become two groups with one space between. The tests below use
        // the ungrouped iban.
        SetText(input, Regex.Replace(iban, ".{4}(?!$)", "$0 "));
        // Needs a length of 15 to 34 and two letters plus two digits at the start. Anything else
        // fails before the checksum, though the text has already been regrouped.
        if (iban.Length < 15 || iban.Length > 34 || !Regex.IsMatch(iban, @"^[A-Z]{2}[0-9]{2}"))
            return Result(input, required, false, "Ungültiger IBAN");
        var rem = 0;
        // The first four characters move to the end. A letter counts as the two-digit number 10 to
        // 35, so rem is multiplied by 100 for a letter and by 10 for a digit. Reducing after every
        // step keeps rem below 97, so the int cannot overflow; for example, B gives (0 · 100 + 11)
        // % 97 = 11.
        foreach (var ch in iban[4..] + iban[..4])
        {
            var v = char.IsAsciiDigit(ch) ? ch - '0' : ch - 'A' + 10;
            rem = (v < 10 ? rem * 10 + v : rem * 100 + v) % 97;
        }
        // The IBAN is accepted only when the final remainder is 1.
        return Result(input, required, rem == 1, "Ungültige Prüfsumme");
    }

    private static ValidationResult CheckBic(TextBox input, bool required)
    {
        // After cleaning, needs eight or eleven characters, the first six of them letters.
        SetText(input, Regex.Replace(input.Text.ToUpper(), @"[^A-Z0-9]", ""));
        return Result(input, required, Regex.IsMatch(input.Text, @"^[A-Z]{6}[A-Z0-9]{2}([A-Z0-9]{3})?$"), "Ungültiger BIC");
    }

    private static ValidationResult CheckLfbisNr(TextBox input, bool required)
    {
        // Keeps the first seven digits; exactly seven are needed.
        SetText(input, new string(input.Text.Where(char.IsAsciiDigit).Take(7).ToArray()));
        return Result(input, required, input.Text.Length == 7, "Betriebsnummer zu kurz");
    }

    private static ValidationResult CheckUstIdNr(TextBox input, bool required)
    {
        SetText(input, Regex.Replace(input.Text.ToUpper(), @"[^A-Z0-9]", ""));
        // Needs two letters, then 2 to 12 letters or digits.
        return Result(input, required, Regex.IsMatch(input.Text, @"^[A-Z]{2}[A-Z0-9]{2,12}$"), "Ungültige UID");
    }

    private static ValidationResult CheckOrganicAuthorityCode(TextBox input, bool required)
    {
        // Only upper-cases, so the hyphens must be typed; nothing is inserted or removed.
        SetText(input, input.Text.ToUpper());
        return Result(input, required, Regex.IsMatch(input.Text, @"^[A-Z]{2}-[A-Z]{2,3}-[0-9]{2,3}$"), "Ungültiger Code");
    }

    private static ValidationResult CheckOrganicOperatorId(TextBox input, bool required)
    {
        // The only check here that leaves the text as typed; one or more letters, digits, dots,
        // slashes, spaces or hyphens pass.
        return Result(input, required, Regex.IsMatch(input.Text, @"^[A-Za-z0-9./ -]+$"), "Ungültige Bio-Betriebsnummer");
    }
}
