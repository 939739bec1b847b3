/*
 * Placeholder, Glyph, HasError and ShowClearButton are plain attached values for TextBox templates
 * to read, and the class attaches no behaviour to them. The one behaviour is ClearCommand, bound
 * once for the whole TextBox class. It is enabled only for an editable box with text, and running
 * it empties the box and puts focus back in it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NetDoctor.Desktop.Controls;

public static class TextBoxAssist
{
    /// <summary>
    /// The registered name is the getter's name without Get, here Placeholder; no change callback
    /// is attached.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached(nameof(GetPlaceholder).Substring(3), typeof(string), typeof(TextBoxAssist), new FrameworkPropertyMetadata(default(string)));

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached(nameof(GetGlyph).Substring(3), typeof(string), typeof(TextBoxAssist), new FrameworkPropertyMetadata(default(string)));

    public static readonly DependencyProperty HasErrorProperty =
        DependencyProperty.RegisterAttached(nameof(GetHasError).Substring(3), typeof(bool), typeof(TextBoxAssist), new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty ShowClearButtonProperty =
        DependencyProperty.RegisterAttached(nameof(GetShowClearButton).Substring(3), typeof(bool), typeof(TextBoxAssist), new FrameworkPropertyMetadata(false));

    public static readonly RoutedUICommand ClearCommand =
        new("Clear", "Clear", typeof(TextBoxAssist));

    /// <summary>
    /// Runs once, on first use of any TextBoxAssist member, such as an attached property set in
    /// XAML; from then on every TextBox and subclass handles ClearCommand.
    /// </summary>
    static TextBoxAssist()
    {
        CommandManager.RegisterClassCommandBinding(
            typeof(TextBox),
            new CommandBinding(ClearCommand, OnClear, OnCanClear));
    }

    public static string? GetPlaceholder(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (string?)element.GetValue(PlaceholderProperty);
    }

    public static void SetPlaceholder(DependencyObject element, string? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(PlaceholderProperty, value);
    }

    public static string? GetGlyph(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (string?)element.GetValue(GlyphProperty);
    }

    public static void SetGlyph(DependencyObject element, string? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(GlyphProperty, value);
    }

    public static bool GetHasError(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(HasErrorProperty);
    }

    public static void SetHasError(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(HasErrorProperty, value);
    }

    public static bool GetShowClearButton(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(ShowClearButtonProperty);
    }

    public static void SetShowClearButton(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(ShowClearButtonProperty, value);
    }

    private static void OnCanClear(object sender, CanExecuteRoutedEventArgs e)
    {
        // Read-only or empty boxes disable the command; marking the query handled stops it from
        // routing further.
        e.CanExecute = sender is TextBox { IsReadOnly: false, Text.Length: > 0 };
        e.Handled = true;
    }

    private static void OnClear(object sender, ExecutedRoutedEventArgs e)
    {
        if (sender is TextBox box)
        {
            box.Clear();
            // Focus returns to the box after clearing, so typing can continue at once; other
            // senders are left unhandled.
            box.Focus();
            e.Handled = true;
        }
    }
}
