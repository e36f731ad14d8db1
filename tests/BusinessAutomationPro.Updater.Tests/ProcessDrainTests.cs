/*
 * Tests WindowsUpdateProcessDrain and WindowsUpdateFileLockInspector against real processes
 * started through sh and sleep, so a Unix-like shell must be present. One test checks which
 * children of a root process are captured while that root shuts down. Another checks that
 * WaitForExitAsync treats an exited process or a reused id as gone. The last checks that the
 * inspector names the process holding a file open. Helpers start a shell with redirected input and
 * output, build a TrackedUpdateProcess from id, UTC start ticks and name, and turn a pid line
 * printed by the shell into a Process.
 */
using System.Diagnostics;
using BusinessAutomationPro.Infrastructure.Updates;

namespace BusinessAutomationPro.Updater.Tests;

public sealed class ProcessDrainTests
{
    [Fact]
    public async Task CaptureKeepsAChildStartedDuringShutdownAndSkipsTheExcludedOne()
    {
        // The root starts the excluded child, waits for a line, starts a second child and exits
        // a second later, leaving both children running.
        using Process root = StartShell("sleep 30 & echo $!; read x; sleep 30 & echo $!; sleep 1");
        var children = new List<Process>();
        try
        {
            // The first pid printed is the child that the capture must exclude.
            children.Add(ReadChild(root));
            // Capture starts before the root goes on. root.WaitForExitAsync marks the end of
            // shutdown, and the first child is passed as excluded.
            Task<IReadOnlyList<TrackedUpdateProcess>> capture = new WindowsUpdateProcessDrain()
                .CaptureDescendantsAcrossRootShutdownAsync(
                    [root.Id], [children[0].Id], root.WaitForExitAsync, CancellationToken.None);
            // The empty line unblocks `read`, so the root starts its second child while the
            // capture is running.
            root.StandardInput.WriteLine();
            children.Add(ReadChild(root));

            IReadOnlyList<TrackedUpdateProcess> captured = await capture;

            Assert.True(root.HasExited);
            // Only the child started during shutdown is captured.
            Assert.Equal([children[1].Id], captured.Select(process => process.ProcessId));
        }
        finally
        {
            root.Kill();
            children.ForEach(child => { child.Kill(); child.Dispose(); });
        }
    }

    [Fact]
    public async Task WaitForExitReturnsOnlyTheProcessStillRunningAsRemaining()
    {
        using Process exiting = Process.Start("sleep", "0.2");
        using Process running = Process.Start("sleep", "30");
        try
        {
            TrackedUpdateProcess runningTracked = Track(running);
            TrackedUpdateProcess[] tracked =
            [
                Track(exiting),
                runningTracked,
                // The same id under another start time is a reused id, so it counts as exited.
                runningTracked with { StartTimeUtcTicks = runningTracked.StartTimeUtcTicks - 1 }
            ];
            var diagnostics = new List<UpdateProcessTerminationDiagnostic>();

            // With a 1 s timeout, the 0.2 s sleep has exited and the entry with a shifted start
            // time counts as exited. Only the running process remains.
            UpdateProcessDrainResult timedOut = await WindowsUpdateProcessDrain.WaitForExitAsync(
                tracked, TimeSpan.FromSeconds(1), CancellationToken.None, diagnostics.Add);
            running.Kill();
            // After the kill, a 5 s wait finds every tracked process gone.
            UpdateProcessDrainResult drained = await WindowsUpdateProcessDrain.WaitForExitAsync(
                tracked, TimeSpan.FromSeconds(5), CancellationToken.None, diagnostics.Add);

            Assert.False(timedOut.Completed);
            Assert.Equal([runningTracked], timedOut.RemainingProcesses);
            Assert.True(drained.Completed);
            Assert.Empty(drained.RemainingProcesses);
            // Neither wait reports a termination diagnostic.
            Assert.Empty(diagnostics);
        }
        finally
        {
            running.Kill();
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void InspectReportsTheProcessHoldingAFileOpen(bool held)
    {
        string root = Directory.CreateTempSubdirectory("drain-locks-").FullName;
        string file = Path.Combine(root, "nested", "data.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "data");
        // The two files here match the RegisteredResourceCount of 2 asserted below.
        File.WriteAllText(Path.Combine(root, "BusinessAutomationPro.exe"), "exe");
        // The holder opens the file as fd 3 before saying so, and keeps it across its exec.
        using Process? holder = held
            ? StartShell($"exec 3<'{file}'; echo ready; exec sleep 30")
            : null;
        try
        {
            // Reading "ready" ensures fd 3 is already open before the inspection runs.
            holder?.StandardOutput.ReadLine();

            UpdateFileLockInspectionResult result =
                new WindowsUpdateFileLockInspector().Inspect(root, CancellationToken.None);

            Assert.True(result.Succeeded);
            Assert.Equal(2, result.RegisteredResourceCount);
            // Only the holder's pid is expected when the file is held, and none otherwise.
            int[] owners = held ? [holder!.Id] : [];
            Assert.Equal(owners, result.Owners.Select(owner => owner.ProcessId));
            Assert.Equal(held ? 1 : 0, result.TotalOwnerCount);
        }
        finally
        {
            holder?.Kill();
            Directory.Delete(root, recursive: true);
        }
    }

    private static Process StartShell(string script)
        => Process.Start(new ProcessStartInfo("sh", ["-c", script])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;

    private static TrackedUpdateProcess Track(Process process)
        => new(process.Id, process.StartTime.ToUniversalTime().Ticks, process.ProcessName);

    private static Process ReadChild(Process root)
        => Process.GetProcessById(int.Parse(root.StandardOutput.ReadLine()!));
}
