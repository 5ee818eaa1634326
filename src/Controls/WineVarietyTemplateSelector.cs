/*
 * Chooses the data template for a wine variety by the same rule: collapsed inside a ComboBox
 * selection box, expanded in any other container.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elwig.Controls;

public class WineVarietyTemplateSelector : DataTemplateSelector {

    public override DataTemplate? SelectTemplate(object item, DependencyObject container) {
        var cp = (ContentPresenter)container;

        if (cp.TemplatedParent is ComboBox) {
            return (DataTemplate)cp.FindResource("WineVarietyTemplateCollapsed");
        } else {
            return (DataTemplate)cp.FindResource("WineVarietyTemplateExpanded");
        }
    }

}
