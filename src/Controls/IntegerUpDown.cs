/*
 * Keeps a nullable whole number and the text of a text box in step. Typed text is reduced to
 * digits and an optional leading minus, then parsed into Value; a new Value is written back as
 * text. The up and down buttons, the arrow keys and the mouse wheel all go through Step, which
 * clamps the new value to Minimum and Maximum. Typed values are clamped only when focus is lost.
 * The _updating flag stops each side from writing back into the other while it is itself being
 * updated.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Elwig.Controls;

/// <summary>
/// A text box for whole numbers (seasons) with up and down buttons. Arrow keys and the mouse wheel
/// step the value, which stays between Minimum and Maximum. Value and Text are kept in step: an
/// empty or unreadable text gives a null Value.
/// </summary>
[TemplatePart(Name = "PART_Up", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_Down", Type = typeof(ButtonBase))]
public class IntegerUpDown : TextBox
{
    /// <summary>
    /// Two-way by default, so a bound view-model property follows typing; every change also reaches
    /// OnValueChanged, which rewrites Text.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(int?), typeof(IntegerUpDown),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));
    /// <summary>
    /// A null Minimum or Maximum leaves that side without a bound, both for Step and for the clamp
    /// on lost focus.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(int?), typeof(IntegerUpDown), new FrameworkPropertyMetadata(null));
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(int?), typeof(IntegerUpDown), new FrameworkPropertyMetadata(null));

    public int? Value
    {
        get => (int?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int? Minimum
    {
        get => (int?)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public int? Maximum
    {
        get => (int?)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>
    /// True while Text is written from Value or Value from Text, so the handler on the other side
    /// returns early instead of writing back in a loop.
    /// </summary>
    private bool _updating = false;

    public IntegerUpDown() : base()
    {
        TextAlignment = TextAlignment.Right;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The template parts are optional: a template without them simply gets no click handlers.
        if (GetTemplateChild("PART_Up") is ButtonBase up)
            up.Click += (_, _) => Step(1);
        if (GetTemplateChild("PART_Down") is ButtonBase down)
            down.Click += (_, _) => Step(-1);
    }

    /// <summary>
    /// d is +1 or -1. With Value 2023, d = 1 and Maximum 2024 the result is 2024; with an empty
    /// box, d = 1 and Minimum 2000 it is 2000, and with no Minimum it is the current year.
    /// </summary>
    private void Step(int d)
    {
        if (IsReadOnly || !IsEnabled) return;
        // An empty input starts at the bound it moves away from, or at the current year.
        var v = Value is int cur ? cur + d : (d > 0 ? Minimum : Maximum) ?? DateTime.Today.Year;
        // Clamping comes after the step, so a value already out of range snaps back: 1999 stepped
        // down with Minimum 2000 becomes 1998, then 2000.
        if (Minimum is int min && v < min) v = min;
        if (Maximum is int max && v > max) v = max;
        Value = v;
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs evt)
    {
        var c = (IntegerUpDown)d;
        // A Value set from OnTextChanged is not turned back into text, so the text and caret the
        // user is editing stay as they are.
        if (c._updating) return;
        c._updating = true;
        c.Text = evt.NewValue?.ToString() ?? "";
        c._updating = false;
    }

    protected override void OnTextChanged(TextChangedEventArgs evt)
    {
        // Only digits (and a leading minus) stay; the caret keeps its place.
        var text = new string(Text.Where((ch, i) => char.IsAsciiDigit(ch) || (i == 0 && ch == '-')).ToArray());
        // Typing "20a2" with the caret at 4 gives "202" and a caret at 4 - (4 - 3) = 3. Setting
        // Text runs this method again with the reduced text, which then passes this check and is
        // parsed; the early return keeps the unreduced text from being parsed or passed on.
        if (text != Text)
        {
            var pos = Math.Max(0, CaretIndex - (Text.Length - text.Length));
            Text = text;
            CaretIndex = Math.Min(pos, text.Length);
            return;
        }
        if (!_updating)
        {
            _updating = true;
            // Empty text or a lone "-" fails to parse and gives a null Value.
            Value = int.TryParse(text, out var v) ? v : null;
            _updating = false;
        }
        base.OnTextChanged(evt);
    }

    protected override void OnLostFocus(RoutedEventArgs evt)
    {
        // Typed values are not clamped while typing, so "2" on the way to "2024" is not snapped to
        // Minimum; only leaving the box corrects them.
        if (Value is int v)
        {
            if (Minimum is int min && v < min) Value = min;
            else if (Maximum is int max && v > max) Value = max;
        }
        base.OnLostFocus(evt);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs evt)
    {
        // Handled in the preview pass, so the keys step the value instead of moving the caret.
        if (evt.Key == Key.Up)
        {
            Step(1);
            evt.Handled = true;
        }
        else if (evt.Key == Key.Down)
        {
            Step(-1);
            evt.Handled = true;
        }
        base.OnPreviewKeyDown(evt);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs evt)
    {
        // The wheel steps only a focused box, so scrolling over an unfocused one leaves its value
        // alone; marking it handled keeps the surrounding view from scrolling too.
        if (IsKeyboardFocusWithin)
        {
            Step(evt.Delta > 0 ? 1 : -1);
            evt.Handled = true;
        }
        base.OnMouseWheel(evt);
    }
}
