/*
 * Entry point for the updater helper. It exits with NotElevated unless it runs on Windows under an
 * administrator token. It routes a leading --apply-protected to UpdaterUiHost and all other
 * arguments to ElevatedUpdaterApplication, and turns any escaping exception into an audit entry
 * and UnhandledFailure.
 */
using System.Security.Principal;
using System.Threading;
using BusinessAutomationPro.Infrastructure.Updates;

namespace BusinessAutomationPro.Updater;

internal static class Program
{
    /// <summary>
    /// Windows UI components need a single-threaded apartment on the entry thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (!OperatingSystem.IsWindows() || !IsAdministrator())
        {
            return (int)UpdaterExitCode.NotElevated;
        }

        try
        {
            var timeProvider = TimeProvider.System;
            var audit = UpdaterAuditLog.CreateDefault(timeProvider);
            // The flag must be the first argument and must match exactly, with ordinal comparison.
            if (args.Length > 0 && string.Equals(args[0], "--apply-protected", StringComparison.Ordinal))
            {
                return UpdaterUiHost.Run(
                    args,
                    string.Empty,
                    audit,
                    timeProvider);
            }

            var application = new ElevatedUpdaterApplication(
                string.Empty,
                audit,
                timeProvider);
            // Blocks synchronously on the async run, and no cancellation token is supplied.
            return application.RunAsync(args, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception ex)
        {
            // A fresh log is created because the exception may have come from creating the first
            // one.
            UpdaterAuditLog.CreateDefault(TimeProvider.System)
                .Write("UPD-HELPER-UNHANDLED", ex.Message);
            return (int)UpdaterExitCode.UnhandledFailure;
        }
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
