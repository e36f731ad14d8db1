/*
 * Code-behind for the updater's main window, which refuses to close until AllowClose has been
 * called and keeps at most one help window open at a time. The host calls AllowClose when the
 * update finishes, and the close button sets the flag itself before closing.
 */
using System.ComponentModel;
using System.Windows;

namespace BusinessAutomationPro.Updater;

internal partial class UpdaterWindow : Window
{
    private readonly UpdaterAuditLog _audit;

    private bool _canClose;
    private UpdaterHelpWindow? _helpWindow;

    internal UpdaterWindow(
        UpdaterWindowViewModel viewModel,
        UpdaterAuditLog audit)
    {
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));

        InitializeComponent();
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    public void AllowClose()
    {
        _canClose = true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A blocked close is cancelled and the window is brought to the front instead.
        if (!_canClose)
        {
            e.Cancel = true;
            Activate();

            return;
        }

        base.OnClosing(e);
    }

    private void HelpButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            // An existing help window is reused and restored if minimized; the Closed handler
            // clears the field, so the next click builds a new one.
            if (_helpWindow is not null && _helpWindow.IsLoaded)
            {
                if (_helpWindow.WindowState == WindowState.Minimized)
                {
                    _helpWindow.WindowState = WindowState.Normal;
                }

                _helpWindow.Activate();

                return;
            }

            _helpWindow = new UpdaterHelpWindow(_audit)
            {
                Owner = this
            };

            _helpWindow.Closed += (_, _) => _helpWindow = null;
            _helpWindow.Show();
        }
        catch (Exception exception)
        {
            _audit.Write(
                "UPD-HELP-OPEN-FAILED",
                exception.GetType().Name);
        }
    }

    private void CloseButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        AllowClose();
        Close();
    }
}
