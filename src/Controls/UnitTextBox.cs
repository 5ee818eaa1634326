using System.Windows;
using System.Windows.Controls;

namespace Elwig.Controls;

/// <summary>
/// A text box that shows its unit (kg, €/kg, %, ...) right of the typed number. The default style
/// (Controls/Styles.xaml, merged in App.xaml) draws the unit inside the border.
/// </summary>
public class UnitTextBox : TextBox
{
    public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(
        nameof(Unit), typeof(string), typeof(UnitTextBox), new FrameworkPropertyMetadata(""));

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public UnitTextBox() : base()
    {
        TextAlignment = TextAlignment.Right;
    }
}
