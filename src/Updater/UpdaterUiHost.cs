/*
 * Hosts the elevated updater inside a WPF application and turns its outcome into the process exit
 * code. The window is shown first; once its content renders, the update runs, progress flows into
 * the view model, and the result goes into exitCode before the window is allowed to close. Closing
 * the window shuts the application down with that code, which Run then returns.
 */
using System.Windows;

namespace BusinessAutomationPro.Updater;

internal static class UpdaterUiHost
{
    public static int Run(
        string[] args,
        string publicKeyPem,
        UpdaterAuditLog audit,
        TimeProvider timeProvider)
    {
        var viewModel = new UpdaterWindowViewModel();
        var window = new UpdaterWindow(viewModel, audit);

        // Explicit shutdown keeps the application alive until the Closed handler passes the exit
        // code to Shutdown.
        var application = new Application
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown
        };

        int exitCode = (int)UpdaterExitCode.UnhandledFailure;
        bool operationStarted = false;

        // Marking dispatcher exceptions as handled keeps the window open; the message goes to the
        // audit log and exitCode is left unchanged.
        application.DispatcherUnhandledException += (_, eventArgs) =>
        {
            audit.Write(
                "UPD-HELPER-UI-UNHANDLED",
                eventArgs.Exception.Message);

            eventArgs.Handled = true;
        };

        window.ContentRendered += async (_, _) =>
        {
            if (operationStarted)
                return;

            operationStarted = true;

            // Created on the UI thread, so reports are posted back to that thread.
            var progress = new Progress<UpdaterProgressUpdate>(
                viewModel.Apply);

            try
            {
                var updater = new ElevatedUpdaterApplication(
                    publicKeyPem,
                    audit,
                    timeProvider,
                    progress);

                int result = await updater.RunAsync(
                    args,
                    CancellationToken.None).ConfigureAwait(true);

                exitCode = result;

                if (result == (int)UpdaterExitCode.Success)
                {
                    viewModel.CompleteSuccessfully();
                }
                else
                {
                    viewModel.CompleteWithFailure(
                        (UpdaterExitCode)result,
                        updater.LastFailureCode);
                }
            }
            catch (Exception exception)
            {
                audit.Write(
                    "UPD-HELPER-UI-FAILED",
                    exception.Message);

                exitCode = (int)UpdaterExitCode.UnhandledFailure;

                viewModel.CompleteWithFailure(
                    UpdaterExitCode.UnhandledFailure);
            }
            finally
            {
                window.AllowClose();
            }
        };

        window.Closed += (_, _) => application.Shutdown(exitCode);

        application.Run(window);

        return exitCode;
    }
}
