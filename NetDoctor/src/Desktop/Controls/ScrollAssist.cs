/*
 * Lets a scrollable element hand mouse-wheel input to its container once its own scrolling is
 * exhausted. With PassesWheelAtEnds set, the preview handler checks the first ScrollViewer in the
 * element's visual subtree. If that viewer cannot move further in the wheel direction, or there is
 * none, the event is marked handled and a new MouseWheel is raised on the visual parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NetDoctor.Desktop.Controls;

public static class ScrollAssist
{
    public static readonly DependencyProperty PassesWheelAtEndsProperty =
        DependencyProperty.RegisterAttached(nameof(GetPassesWheelAtEnds).Substring(3), typeof(bool), typeof(ScrollAssist), new PropertyMetadata(false, OnPassesWheelAtEndsChanged));

    public static bool GetPassesWheelAtEnds(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(PassesWheelAtEndsProperty);
    }

    public static void SetPassesWheelAtEnds(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(PassesWheelAtEndsProperty, value);
    }

    /// <summary>
    /// A positive delta is wheel-up: with offset 0 and delta 120 this returns true, and with offset
    /// 50 of a scrollable 200 it returns false in both directions.
    /// </summary>
    internal static bool PassesToParent(DependencyObject element, int delta)
    {
        ArgumentNullException.ThrowIfNull(element);
        var scroller = FindScrollViewer(element);
        if (scroller is null || scroller.ScrollableHeight <= 0)
        {
            return true;
        }

        return (delta > 0 && scroller.VerticalOffset <= 0)
            || (delta < 0 && scroller.VerticalOffset >= scroller.ScrollableHeight);
    }

    private static void OnPassesWheelAtEndsChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not UIElement target)
        {
            return;
        }

        // Removing first keeps the handler single; setting false just removes it.
        target.PreviewMouseWheel -= OnPreviewMouseWheel;
        if (e.NewValue is true)
        {
            target.PreviewMouseWheel += OnPreviewMouseWheel;
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not UIElement element
            || !PassesToParent(element, e.Delta)
            || VisualTreeHelper.GetParent(element) is not UIElement parent)
        {
            return;
        }

        // Handling the preview stops the inner ScrollViewer from also scrolling.
        e.Handled = true;
        var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = sender
        };

        parent.RaiseEvent(forwarded);
    }

    /// <summary>
    /// Depth-first search that checks the element itself before its children, in child order.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject element)
    {
        if (element is ScrollViewer scroller)
        {
            return scroller;
        }

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
        {
            if (FindScrollViewer(VisualTreeHelper.GetChild(element, index)) is { } found)
            {
                return found;
            }
        }

        return null;
    }
}
