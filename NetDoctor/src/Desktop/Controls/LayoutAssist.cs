/*
 * Defines an inheritable attached flag, Compact, false by default: set once on a container, it
 * flows down to descendant elements, which read it through GetCompact or a binding. The class only
 * stores the flag.
 */
using System.Windows;

namespace NetDoctor.Desktop.Controls;

public static class LayoutAssist
{
    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.RegisterAttached("Compact", typeof(bool), typeof(LayoutAssist), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetCompact(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(CompactProperty);
    }

    public static void SetCompact(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(CompactProperty, value);
    }
}
