/*
 * The main window. It builds MainViewModel over the Windows engine and the WPF clipboard and file
 * services, shows the two pages as tabs over one DiagnosisView, and once loaded fills the adapter
 * list and focuses the page. Enter and Escape go to the view model's keyboard actions, unexpected
 * errors are shown in a message box, and the remembered placement and zoom are applied at start
 * and saved on closing. Closing the window disposes the view model.
 */
using System.Windows;
using System.Windows.Input;
using NetDoctor.Desktop.Services;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.ViewModels;
using NetDoctor.Windows;

namespace NetDoctor.Desktop;

/// <summary>The NetDoctor window: the two diagnosis pages and the shared feedback.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(SettingsStore store, DesktopSettings settings, string version)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(settings);
        InitializeComponent();
        _viewModel = new MainViewModel(
            WindowsNetDoctorEngine.Create(),
            new WpfClipboardService(),
            new WpfReportFileService(() => this),
            ValueFormat.Current(TimeProvider.System),
            TimeProvider.System,
            version);
        DataContext = _viewModel;
        Restore(settings);

        _viewModel.UnexpectedError += (_, exception) => MessageBox.Show(
            this, exception.Message, _viewModel.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        Loaded += async (_, _) =>
        {
            await _viewModel.InitializeAsync().ConfigureAwait(true);
            PageView.FocusMainControl();
        };
        // The normal bounds are saved even when the window is maximized or minimized, so the next
        // start restores the size the window had before.
        Closing += (_, _) => store.Save(settings with
        {
            Window = new WindowPlacement(
                (int)RestoreBounds.Left, (int)RestoreBounds.Top, (int)RestoreBounds.Right, (int)RestoreBounds.Bottom,
                WindowState == WindowState.Maximized),
        });
        Closed += (_, _) => _viewModel.Dispose();
    }

    private void Restore(DesktopSettings settings)
    {
        if (settings.Window is { } placement)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = placement.Left;
            Top = placement.Top;
            Width = placement.Width;
            Height = placement.Height;
            if (placement.Maximized)
            {
                WindowState = WindowState.Maximized;
            }
        }

        // Zoom is a percentage, so 125 scales the whole window content by 1.25.
        if (settings.Zoom is { } zoom)
        {
            ZoomTransform.ScaleX = zoom / 100;
            ZoomTransform.ScaleY = zoom / 100;
        }
    }

    /// <summary>
    /// Enter and Escape that no focused control handled act on the current page; the key counts as
    /// handled only when the page acted on it.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = _viewModel.PrimaryAction();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = _viewModel.EscapeAction();
        }
    }
}
