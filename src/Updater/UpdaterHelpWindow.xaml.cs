/*
 * Code-behind for the Updater's help window. The constructor builds a JSON help provider over the
 * HelpContent folder next to the executable and passes it to the view model. The Loaded handler
 * starts one shared load task and, on success, selects the first section. Keyboard shortcuts,
 * section navigation and the scroll-to-top button act on named controls. Closing the window
 * cancels a load that is still running, and that cancellation is then treated as normal.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BusinessAutomationPro.ApplicationLayer.Help;
using BusinessAutomationPro.Infrastructure.Help;

namespace BusinessAutomationPro.Updater;

/// <summary>
/// Read-only Persian RTL help shell for the elevated Updater. It owns
/// presentation only.
/// </summary>
internal partial class UpdaterHelpWindow : Window
{
    private readonly UpdaterAuditLog _audit;
    private readonly UpdaterHelpWindowViewModel _viewModel;
    /// <summary>
    /// One token source per window. Both the load and the OnLoaded cancellation filter read it, and
    /// OnClosed cancels and disposes it.
    /// </summary>
    private readonly CancellationTokenSource _loadCancellation = new();
    private Task? _loadTask;

    internal UpdaterHelpWindow(UpdaterAuditLog audit)
    {
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        // Provider failures are logged through UpdaterHelpLogger, which keeps only exception type
        // names and status markers. Reads are capped by the Updater's maximum help content size.
        JsonFileHelpContentProvider contentProvider = new(
            Path.Combine(AppContext.BaseDirectory, "HelpContent"),
            new UpdaterHelpLogger(_audit),
            ElevatedUpdaterApplication.MaximumHelpContentBytes);
        _viewModel = new UpdaterHelpWindowViewModel(contentProvider);

        InitializeComponent();
        DataContext = _viewModel;
        // The window is sized before it is shown, so its first layout already fits the current
        // work area.
        ClampToWorkArea();
        Loaded += OnLoaded;
        KeyDown += OnKeyDown;
    }

    protected override void OnClosed(EventArgs e)
    {
        Loaded -= OnLoaded;
        KeyDown -= OnKeyDown;
        // Cancelling here makes a pending load end in OperationCanceledException, which OnLoaded
        // swallows because its token is now cancelled.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        base.OnClosed(e);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        CancellationToken cancellationToken = _loadCancellation.Token;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the control
            // updates below require.
            await EnsureContentLoadedAsync().ConfigureAwait(true);
            // Assign the initial section only after the content task completes.
            if (_viewModel.Sections.Count > 0)
            {
                SectionNavigation.SelectedIndex = 0;
                ContentScrollViewer.ScrollToTop();
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            // The help window was closed before content finished loading.
        }
        catch (Exception exception)
        {
            // Writes only the exception type; messages can contain local
            // file-system details and are intentionally never persisted here.
            _audit.Write("UPD-HELP-WINDOW-FAILED", exception.GetType().Name);
            // Any other failure switches the view model to its error state. Help problems stay
            // inside this window.
            _viewModel.ShowUnexpectedError();
        }
    }

    private Task EnsureContentLoadedAsync()
    {
        // The task is cached so that a repeated Loaded event reuses the first load instead of
        // starting another one.
        _loadTask ??= _viewModel.LoadAsync(_loadCancellation.Token);
        return _loadTask;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+F moves focus to the search box and selects its text. Escape closes the window. All
        // other keys pass through unhandled.
        if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            SearchBox.Focus();
            SearchBox.SelectAll();
            return;
        }

        if (e.Key != Key.Escape)
        {
            return;
        }

        e.Handled = true;
        Close();
    }

    private void SectionNavigation_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (SectionNavigation.SelectedItem is not HelpSection section)
        {
            return;
        }

        // Forces a layout pass so the item container for the chosen section exists before
        // ContainerFromItem is called.
        SectionsItems.UpdateLayout();
        if (SectionsItems.ItemContainerGenerator.ContainerFromItem(section)
            is FrameworkElement container)
        {
            container.BringIntoView();
        }
    }

    private void ScrollToTopButton_Click(object sender, RoutedEventArgs e)
    {
        // Selects the first section, or clears the selection with -1 when the filtered list is
        // empty.
        SectionNavigation.SelectedIndex = _viewModel.Sections.Count > 0 ? 0 : -1;
        ContentScrollViewer.ScrollToTop();
    }

    private void CloseButton_Click(object sender, MouseButtonEventArgs e)
    {
        Close();
    }

    private void ClampToWorkArea()
    {
        Rect workArea = SystemParameters.WorkArea;
        // On a 1366×728 work area the window gets 920×680 and minimums of 720×520. On 800×600 it
        // gets 768×568 with minimums of 720×520. Below 592×472 the floors of 560×440 apply, and
        // the minimums shrink to match the size.
        double availableWidth = Math.Max(560, workArea.Width - 32);
        double availableHeight = Math.Max(440, workArea.Height - 32);
        Width = Math.Min(920, availableWidth);
        Height = Math.Min(680, availableHeight);
        MinWidth = Math.Min(720, Width);
        MinHeight = Math.Min(520, Height);
    }
}
