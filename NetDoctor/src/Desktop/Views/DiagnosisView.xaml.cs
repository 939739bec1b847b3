/*
 * Follows the page view model bound as DataContext and moves keyboard focus to the control that
 * fits each page state once the change has been laid out. Replacing the DataContext moves the
 * PropertyChanged subscription to the new page. It also picks the gaming or general options
 * template, and shows the load confirmation only for gaming pages. Resizing switches the page
 * between compact and normal layout.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NetDoctor.Desktop.Controls;
using NetDoctor.Presentation.ViewModels;
using NetDoctor.Presentation.Services;

namespace NetDoctor.Desktop.Views;

/// <summary>The guided diagnosis experience, from setup to report.</summary>
public partial class DiagnosisView : UserControl
{
    /// <summary>
    /// Widths below this many device-independent pixels use the compact layout; for example, 600 is
    /// compact and 700 is not.
    /// </summary>
    internal const double CompactWidth = 620;

    private DiagnosisPageViewModel? _page;

    public DiagnosisView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        SizeChanged += (_, _) => UpdateLayoutMode();
    }

    /// <summary>The primary action announced when a refresh completes.</summary>
    internal Button PrimaryButton => StartButton;

    /// <summary>Moves keyboard focus to the control for the page's current state.</summary>
    public void FocusMainControl()
    {
        if (_page is not null)
        {
            FocusFor(_page.State);
        }
    }

    internal T? FindByAutomationId<T>(string automationId)
        where T : FrameworkElement =>
        Find<T>(this, automationId);

    /// <summary>
    /// Searches the visual tree depth-first and returns the first element in pre-order whose type
    /// and automation id both match, or null. Only realized visual children are searched.
    /// </summary>
    private static T? Find<T>(DependencyObject root, string automationId)
        where T : FrameworkElement
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T element && AutomationProperties.GetAutomationId(element) == automationId)
            {
                return element;
            }

            var nested = Find<T>(child, automationId);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_page is not null)
        {
            // Unsubscribe first so the previous page no longer calls back into this view.
            _page.PropertyChanged -= OnPagePropertyChanged;
        }

        _page = DataContext as DiagnosisPageViewModel;
        var gaming = _page is GamingDiagnosisViewModel;
        OptionsHost.ContentTemplate = (DataTemplate)FindResource(
            gaming ? "Options.Gaming" : "Options.General");
        ConfirmationHost.ContentTemplate = gaming
            ? (DataTemplate)FindResource("LoadConfirmation")
            : null;
        // The confirmation template binds to the page itself, so non-gaming pages clear both the
        // template and the content.
        ConfirmationHost.Content = gaming ? _page : null;
        if (_page is not null)
        {
            _page.PropertyChanged += OnPagePropertyChanged;
        }
    }

    private void OnPagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DiagnosisPageViewModel.State) || _page is not { } page)
        {
            return;
        }

        // The page and state are captured so that the deferred focus is skipped if the DataContext
        // or the state changes before it runs.
        var state = page.State;
        // Loaded priority lets bindings and visibility catch up with the new state, so the
        // target's IsVisible and IsEnabled are current.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            () =>
            {
                if (_page == page && page.State == state && ShouldMoveFocus())
                {
                    FocusFor(state);
                }
            });
    }

    /// <summary>
    /// Focus is moved only if this view is visible and the user's focus is not elsewhere: no focus
    /// in an active window, focus inside this view, on a hidden element or on the window itself.
    /// Focus in another root visual is left alone.
    /// </summary>
    private bool ShouldMoveFocus()
    {
        if (!IsVisible)
        {
            return false;
        }

        var focused = Keyboard.FocusedElement;
        if (focused is null)
        {
            return Window.GetWindow(this)?.IsActive == true;
        }

        if (focused is DependencyObject dependency &&
            PresentationSource.FromDependencyObject(dependency)?.RootVisual is { } root &&
            root != Window.GetWindow(this))
        {
            return false;
        }

        return IsKeyboardFocusWithin || (focused is UIElement element && !element.IsVisible) || focused is Window;
    }

    private void FocusFor(PageState state)
    {
        // For any other state, Start is preferred while it is enabled, otherwise the adapter list.
        UIElement? target = state switch
        {
            PageState.Checking or PageState.Running => CancelButton,
            PageState.ConfirmingLoad => FindByAutomationId<Button>("DeclineLoadButton"),
            PageState.Finished => NewDiagnosisButton,
            PageState.Failed => FailureNewDiagnosisButton,
            _ => StartButton.IsEnabled ? StartButton : AdapterBox,
        };
        // A hidden, disabled or missing target falls back to the adapter list, and if that cannot
        // take focus either, focus stays where it is.
        if (target is null || !target.IsVisible || !target.IsEnabled)
        {
            target = AdapterBox.IsVisible && AdapterBox.IsEnabled ? AdapterBox : null;
        }

        if (target is null)
        {
            return;
        }

        target.Focus();
        if (state == PageState.Finished)
        {
            // Scrolls the verdict into view so the report opens at its headline, not wherever the
            // focused button sits.
            VerdictCard.BringIntoView();
        }
    }

    private void UpdateLayoutMode()
    {
        // ActualWidth is 0 before the first layout pass, and that must not count as compact.
        if (ActualWidth > 0)
        {
            LayoutAssist.SetCompact(PageContent, ActualWidth < CompactWidth);
        }
    }
}
