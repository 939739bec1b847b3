/*
 * Raises the UI Automation LiveRegionChanged event when the attached Content changes, so screen
 * readers speak new status text. With no SettleTime, the first non-empty change posts one callback
 * at Loaded priority, and the IsPending flag absorbs further changes until it runs, so a burst
 * yields one announcement of the latest text. With a positive SettleTime, every change restarts a
 * per-element timer, so only text left unchanged that long is announced. Both paths announce only
 * if the element is visible and its content is non-empty at that moment.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Threading;

namespace NetDoctor.Desktop.Controls;

public static class LiveRegion
{
    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.RegisterAttached(nameof(GetContent).Substring(3), typeof(object), typeof(LiveRegion), new PropertyMetadata(null, AnnounceOnChange));

    /// <summary>
    /// Read at each Content change, so changing it later does not reschedule an announcement
    /// already pending.
    /// </summary>
    public static readonly DependencyProperty SettleTimeProperty =
        DependencyProperty.RegisterAttached(nameof(GetSettleTime).Substring(3), typeof(TimeSpan), typeof(LiveRegion), new PropertyMetadata(TimeSpan.Zero));

    /// <summary>An announce pending its dispatcher tick: a debounce collapse point.</summary>
    private static readonly DependencyProperty IsPendingProperty =
        DependencyProperty.RegisterAttached("IsPending", typeof(bool), typeof(LiveRegion), new PropertyMetadata(false));

    private static readonly DependencyProperty SettleTimerProperty =
        DependencyProperty.RegisterAttached("SettleTimer", typeof(DispatcherTimer), typeof(LiveRegion), new PropertyMetadata(null));

    public static object? GetContent(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(ContentProperty);
    }

    public static void SetContent(DependencyObject element, object? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(ContentProperty, value);
    }

    public static TimeSpan GetSettleTime(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (TimeSpan)element.GetValue(SettleTimeProperty);
    }

    public static void SetSettleTime(DependencyObject element, TimeSpan value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(SettleTimeProperty, value);
    }

    public static void Announce(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Reuses the element's peer or creates one; when there is none, nothing is raised.
        var peer = UIElementAutomationPeer.FromElement(element) ?? UIElementAutomationPeer.CreatePeerForElement(element);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private static void AnnounceOnChange(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not UIElement target)
        {
            return;
        }

        var settle = GetSettleTime(target);
        if (settle > TimeSpan.Zero)
        {
            var timer = (DispatcherTimer?)target.GetValue(SettleTimerProperty)
                ?? CreateSettleTimer(target);
            // Every change stops the timer first, so clearing the content cancels a pending
            // announcement; with a 500 ms settle time and changes at 0 and 300 ms, one
            // announcement fires at 800 ms.
            timer.Stop();
            if (!IsEmpty(e.NewValue))
            {
                timer.Interval = settle;
                timer.Start();
            }

            return;
        }

        if (IsEmpty(e.NewValue) || (bool)target.GetValue(IsPendingProperty))
        {
            return;
        }

        target.SetValue(IsPendingProperty, true);
        target.Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(() =>
            {
                // Cleared before announcing, so the next change schedules a new callback.
                target.ClearValue(IsPendingProperty);
                AnnounceIfShown(target);
            }));
    }

    /// <summary>
    /// Lazily created and attached once per element.
    /// </summary>
    private static DispatcherTimer CreateSettleTimer(UIElement target)
    {
        var timer = new DispatcherTimer(DispatcherPriority.Loaded, target.Dispatcher);
        timer.Tick += (_, _) =>
        {
            // Stopped on the first tick, so each start yields one announcement.
            timer.Stop();
            AnnounceIfShown(target);
        };
        target.SetValue(SettleTimerProperty, timer);
        return timer;
    }

    private static void AnnounceIfShown(UIElement target)
    {
        if (target.IsVisible && !IsEmpty(GetContent(target)))
        {
            Announce(target);
        }
    }

    /// <summary>
    /// Only null and the empty string count as empty; whitespace or any non-string object is
    /// announced.
    /// </summary>
    private static bool IsEmpty(object? value) => value is null or string { Length: 0 };
}
