/*
 * End-to-end tests of ElevatedUpdaterApplication's --apply-protected mode. Each test builds
 * Programs/App with old.txt, the protected workspace derived from that root, and a UserData
 * folder. A signed handoff then names a zip holding a new version, plus sleeping processes that
 * stand for the desktop program and the bootstrap. With the matching public key, the test expects
 * the folder swap, result.json and a fixed sequence of progress values. With another key, it
 * expects refusal and an unchanged root. The collection attribute keeps these tests from running
 * in parallel with other tests in UpdateLeaseCollection.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using BusinessAutomationPro.Infrastructure.Updates;

namespace BusinessAutomationPro.Updater.Tests;

[Collection(UpdateLeaseCollection.Name)]
public sealed class ProtectedApplyTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("bap-apply-").FullName;
    private readonly string _root;
    private readonly string _workspace;
    private readonly List<Process> _processes = [];

    public ProtectedApplyTests()
    {
        _root = Path.Combine(_folder, "Programs", "App");
        // The workspace path is derived from the root by the protocol and must exist before the
        // handoff is written into it.
        _workspace = ElevatedUpdateProtocol.GetProtectedWorkspacePath(_root);
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(_workspace);
        Directory.CreateDirectory(Path.Combine(_folder, "UserData"));
        File.WriteAllText(Path.Combine(_root, "old.txt"), "old");
    }

    public void Dispose()
    {
        // The sleep copies run from inside _root, so they are killed before the folder is deleted.
        foreach (Process process in _processes)
        {
            process.Kill();
            process.Dispose();
        }
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task ProtectedApplySwapsTheInstallFolderAfterTheProgramsExit()
    {
        using RSA key = TestHandoffs.CreateKey(out string publicKeyPem);
        var progress = new RecordingProgress();
        string handoffPath = await WriteHandoffAsync(key);

        int exitCode = await RunAsync(new ElevatedUpdaterApplication(publicKeyPem, Audit(), TimeProvider.System, progress), handoffPath);

        Assert.Equal(0, exitCode);
        Assert.True(File.Exists(Path.Combine(_root, "new.txt")));
        Assert.False(File.Exists(Path.Combine(_root, "old.txt")));
        Assert.True(File.Exists(Path.Combine(_root + ".phase3-backup", "old.txt")));
        using JsonDocument result = JsonDocument.Parse(File.ReadAllText(Path.Combine(_workspace, "result.json")));
        Assert.Equal("Applied", result.RootElement.GetProperty("status").GetString());
        Assert.Equal(ProductVersion(), result.RootElement.GetProperty("version").GetString());
        // Progress values must arrive in exactly this order.
        Assert.Equal([5, 12, 18, 22, 30, 42, 72, 88, 96], progress.Updates.Select(update => update.Percentage));
    }

    [Fact]
    public async Task ProtectedHandoffSignedWithAnotherKeyIsRejected()
    {
        using RSA key = TestHandoffs.CreateKey(out _);
        using RSA otherKey = TestHandoffs.CreateKey(out string otherPublicKeyPem);
        string handoffPath = await WriteHandoffAsync(key);
        var application = new ElevatedUpdaterApplication(otherPublicKeyPem, Audit(), TimeProvider.System);

        int exitCode = await RunAsync(application, handoffPath);

        // A handoff signed with the wrong key ends with exit code 12 and the rejection code. No
        // ready signal is written, and neither the root nor the backup path is touched.
        Assert.Equal(12, exitCode);
        Assert.Equal("UPD-APPLY-HANDOFF-REJECTED", application.LastFailureCode);
        Assert.False(File.Exists(Path.Combine(_workspace, "protected-ready.signal")));
        Assert.True(File.Exists(Path.Combine(_root, "old.txt")));
        Assert.False(Directory.Exists(_root + ".phase3-backup"));
    }

    /// <summary>
    /// Starts short-lived copies of sleep as the desktop program and the bootstrap, and writes the
    /// protected handoff that the bootstrap would write for a package holding a new version.
    /// </summary>
    private async Task<string> WriteHandoffAsync(RSA key)
    {
        string package = Path.Combine(_folder, "package.zip");
        using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            // The executable entry is this test assembly, so its version equals ProductVersion().
            archive.CreateEntryFromFile(typeof(ProtectedApplyTests).Assembly.Location, "BusinessAutomationPro.exe");
            using StreamWriter writer = new(archive.CreateEntry("new.txt").Open());
            writer.Write("new");
        }

        // These run for 1 and 3 seconds, so they exit while the apply waits for them.
        Process desktop = Start("BusinessAutomationPro.exe", "1");
        Process bootstrap = Start("BusinessAutomationPro.Updater.exe", "3");
        // The handoff records the desktop process's pid and UTC start ticks as its parent.
        ElevatedUpdateHandoff handoff = TestHandoffs.Create(key, _root, Path.Combine(_folder, "UserData"), package, ProductVersion()) with
        {
            ParentProcessId = desktop.Id,
            ParentProcessStartTimeUtcTicks = desktop.StartTime.ToUniversalTime().Ticks,
        };
        string handoffPath = Path.Combine(_workspace, "protected-handoff.json");
        await ElevatedUpdateProtocol.WriteHandoffAsync(
            handoffPath,
            handoff.WithProtectedBootstrap(_root, bootstrap.Id, bootstrap.StartTime.ToUniversalTime().Ticks),
            CancellationToken.None);
        return handoffPath;
    }

    private Process Start(string fileName, string seconds)
    {
        string path = Path.Combine(_root, fileName);
        // Copying /bin/sleep into the root makes each process image live inside the install
        // folder.
        File.Copy("/bin/sleep", path);
        Process process = Process.Start(path, seconds);
        _processes.Add(process);
        return process;
    }

    /// <summary>
    /// On a thread of its own, so the apply lease it leaves owned is recovered as abandoned later.
    /// </summary>
    private static Task<int> RunAsync(ElevatedUpdaterApplication application, string handoffPath)
        => Task.Factory.StartNew(
            () => application.RunAsync(["--apply-protected", handoffPath], CancellationToken.None).GetAwaiter().GetResult(),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

    /// <summary>
    /// Each call opens a new log on the same file.
    /// </summary>
    private UpdaterAuditLog Audit() => new(Path.Combine(_folder, "audit.log"), TimeProvider.System);

    private static string ProductVersion()
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(typeof(ProtectedApplyTests).Assembly.Location);
        // The four product version parts of the test assembly, which is the version the packaged
        // executable carries.
        return $"{info.ProductMajorPart}.{info.ProductMinorPart}.{info.ProductBuildPart}.{info.ProductPrivatePart}";
    }

    private sealed class RecordingProgress : IProgress<UpdaterProgressUpdate>
    {
        public List<UpdaterProgressUpdate> Updates { get; } = [];

        public void Report(UpdaterProgressUpdate value)
        {
            // Locked because the application may report progress from other threads.
            lock (Updates)
            {
                Updates.Add(value);
            }
        }
    }
}
