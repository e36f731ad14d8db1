using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using BusinessAutomationPro.Infrastructure.Updates;

namespace BusinessAutomationPro.Updater.Tests;

[Collection(UpdateLeaseCollection.Name)]
public sealed class BootstrapTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("bap-bootstrap-").FullName;
    private readonly List<Process> _processes = [];
    private readonly string _programFiles;
    private readonly string _root;
    private readonly string _package;

    public BootstrapTests()
    {
        _programFiles = Path.Combine(_folder, "ProgramFiles");
        _root = Path.Combine(_programFiles, "App");
        _package = Path.Combine(_folder, "package.zip");
        File.WriteAllBytes(_package, [1, 2, 3, 4, 5]);
    }

    public void Dispose()
    {
        foreach (Process process in _processes)
        {
            process.Kill();
            process.Dispose();
        }
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void MainRefusesToRunOffWindowsBeforeAnythingElse()
    {
        MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;

        object? exitCode = main.Invoke(null, [new[] { "--bootstrap", Path.Combine(_folder, "handoff.json") }]);

        Assert.Equal(11, exitCode);
    }

    [Theory]
    [InlineData("--bootstrap")]
    [InlineData("--update", "handoff.json")]
    public async Task RunAsyncRejectsWrongArguments(params string[] args)
    {
        var application = new ElevatedUpdaterApplication(string.Empty, Audit(), TimeProvider.System);

        Assert.Equal(10, await application.RunAsync(args, CancellationToken.None));
        Assert.Equal("UPD-HELPER-ARGS", application.LastFailureCode);
    }

    [Fact]
    public async Task BootstrapInTheTestHostStopsAtTheHelperNameCheck()
    {
        var application = new ElevatedUpdaterApplication(string.Empty, Audit(), TimeProvider.System);

        // On a thread of its own, so a lease it leaves owned is recovered as abandoned later.
        int exitCode = await Task.Factory.StartNew(
            () => application.RunAsync(["--bootstrap", Path.Combine(_folder, "handoff.json")], CancellationToken.None)
                .GetAwaiter().GetResult(),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

        Assert.Equal(12, exitCode);
        Assert.Contains(" UPD-BOOTSTRAP-NAME", File.ReadAllText(AuditPath));
    }

    [Theory]
    [InlineData("")]
    [InlineData("schema")]
    [InlineData("otherRoot")]
    [InlineData("programFilesItself")]
    [InlineData("programFilesPrefix")]
    [InlineData("relativePackage")]
    [InlineData("relativeUserData")]
    [InlineData("shortHash")]
    [InlineData("nonHexHash")]
    [InlineData("size")]
    [InlineData("version")]
    [InlineData("parentId")]
    [InlineData("parentTicks")]
    [InlineData("signature")]
    public void BootstrapHandoffValidationChecksEachRule(string broken)
    {
        using RSA key = TestHandoffs.CreateKey(out string publicKeyPem);
        ElevatedUpdateHandoff handoff = CreateHandoff(key);
        string prefixed = _programFiles + "2" + Path.DirectorySeparatorChar + "App";
        handoff = broken switch
        {
            "schema" => handoff with { SchemaVersion = 2 },
            "programFilesItself" => handoff with { ApplicationRoot = _programFiles },
            "programFilesPrefix" => handoff with { ApplicationRoot = prefixed },
            "relativePackage" => handoff with { PackagePath = "package.zip" },
            "relativeUserData" => handoff with { UserDataRoot = "data" },
            "shortHash" => TestHandoffs.Sign(key, handoff with { PackageSha256 = "ABCDEF" }),
            "nonHexHash" => TestHandoffs.Sign(key, handoff with { PackageSha256 = new string('G', 64) }),
            "size" => TestHandoffs.Sign(key, handoff with { PackageSize = 0 }),
            "version" => TestHandoffs.Sign(key, handoff with { Version = "2.x" }),
            "parentId" => handoff with { ParentProcessId = 0 },
            "parentTicks" => handoff with { ParentProcessStartTimeUtcTicks = 0 },
            "signature" => handoff with { Channel = "beta" },
            _ => handoff,
        };
        string protectedRoot = broken == "otherRoot" ? Path.Combine(_programFiles, "Other") : handoff.ApplicationRoot;

        string? rejection = ElevatedUpdateProtocol.ValidateBootstrapHandoff(
            handoff, protectedRoot, publicKeyPem, [_programFiles]);

        Assert.Equal(broken.Length == 0, rejection is null);
    }

    [Theory]
    [InlineData("")]
    [InlineData("noProtectedRoot")]
    [InlineData("otherProtectedRoot")]
    [InlineData("otherWorkspace")]
    [InlineData("bootstrapId")]
    [InlineData("bootstrapTicks")]
    public void ProtectedHandoffValidationChecksTheBootstrapFields(string broken)
    {
        using RSA key = TestHandoffs.CreateKey(out string publicKeyPem);
        ElevatedUpdateHandoff handoff = CreateHandoff(key).WithProtectedBootstrap(_root, 42, 1);
        handoff = broken switch
        {
            "noProtectedRoot" => handoff with { ProtectedRoot = null },
            "otherProtectedRoot" => handoff with { ProtectedRoot = _programFiles },
            "bootstrapId" => handoff with { BootstrapProcessId = 0 },
            "bootstrapTicks" => handoff with { BootstrapProcessStartTimeUtcTicks = 0 },
            _ => handoff,
        };
        string workspace = broken == "otherWorkspace"
            ? _folder
            : ElevatedUpdateProtocol.GetProtectedWorkspacePath(handoff.ProtectedRoot ?? _root);

        string? rejection = ElevatedUpdateProtocol.ValidateProtectedHandoff(handoff, workspace, publicKeyPem);

        Assert.Equal(broken.Length == 0, rejection is null);
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("field", false)]
    [InlineData("otherKey", false)]
    [InlineData("malformedKey", false)]
    [InlineData("oversized", false)]
    public void ManifestSignatureVerifiesOnlyTheSignedFieldsAndKey(string fault, bool expected)
    {
        using RSA key = TestHandoffs.CreateKey(out string publicKeyPem);
        using RSA otherKey = TestHandoffs.CreateKey(out string otherPem);
        ElevatedUpdateHandoff handoff = CreateHandoff(key);
        (handoff, publicKeyPem) = fault switch
        {
            "field" => (handoff with { Mandatory = true }, publicKeyPem),
            "otherKey" => (handoff, otherPem),
            "malformedKey" => (handoff, "not a key"),
            // Base64 decoding skips white space, so only the length limit refuses this signature.
            "oversized" => (handoff with { ManifestSignature = handoff.ManifestSignature + new string(' ', 16_384) }, publicKeyPem),
            _ => (handoff, publicKeyPem),
        };

        Assert.Equal(expected, UpdateManifestSignature.Verify(
            publicKeyPem, handoff.ManifestSignature, handoff.ManifestSchemaVersion, handoff.Version,
            handoff.Channel, handoff.RuntimeIdentifier, handoff.PackageUrl, handoff.PackageSha256,
            handoff.PackageSize, handoff.ReleaseNotes, handoff.Mandatory));
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("lowerCaseHash", true)]
    [InlineData("size", false)]
    [InlineData("hash", false)]
    public async Task PackageVerificationChecksSizeAndHash(string fault, bool expected)
    {
        using RSA key = TestHandoffs.CreateKey(out _);
        ElevatedUpdateHandoff handoff = CreateHandoff(key);
        handoff = fault switch
        {
            "lowerCaseHash" => handoff with { PackageSha256 = handoff.PackageSha256.ToLowerInvariant() },
            "size" => handoff with { PackageSize = handoff.PackageSize + 1 },
            "hash" => handoff with { PackageSha256 = new string('0', 64) },
            _ => handoff,
        };

        Assert.Equal(expected, await ElevatedUpdateProtocol.VerifyPackageAsync(handoff, CancellationToken.None));
    }

    [Fact]
    public async Task HandoffSurvivesAWriteAndReadWithTheBootstrapIdentity()
    {
        using RSA key = TestHandoffs.CreateKey(out _);
        ElevatedUpdateHandoff expected = CreateHandoff(key).WithProtectedBootstrap(_root, 4321, 638_000_000_000_000_000);
        string path = Path.Combine(_folder, "protected-handoff.json");

        await ElevatedUpdateProtocol.WriteHandoffAsync(path, expected, CancellationToken.None);

        Assert.Equal(expected, await ElevatedUpdateProtocol.ReadHandoffAsync(path, CancellationToken.None));
        Assert.Contains("\"bootstrapProcessStartTimeUtcTicks\":638000000000000000", File.ReadAllText(path));
    }

    [Theory]
    [InlineData("link")]
    [InlineData("tooLarge")]
    [InlineData("invalidJson")]
    public async Task HandoffReadRefusesAnUntrustedFile(string fault)
    {
        string path = Path.Combine(_folder, "handoff.json");
        string target = Path.Combine(_folder, "target.json");
        File.WriteAllText(target, "{}");
        if (fault == "link")
        {
            File.CreateSymbolicLink(path, target);
        }
        else
        {
            File.WriteAllText(path, fault == "tooLarge" ? $"{{\"releaseNotes\":\"{new string('x', 64 * 1024)}\"}}" : "{\"schemaVersion\":");
        }

        await Assert.ThrowsAsync<InvalidDataException>(
            () => ElevatedUpdateProtocol.ReadHandoffAsync(path, CancellationToken.None));
    }

    [Theory]
    [InlineData(0, 120)]
    [InlineData(80L * 1024 * 1024 + 1, 130)]
    [InlineData(long.MaxValue, 900)]
    public void BootstrapTimeoutGrowsWithThePackageUpToTheCap(long packageSize, int expectedSeconds)
        => Assert.Equal(TimeSpan.FromSeconds(expectedSeconds), ElevatedUpdateBootstrapTimeoutPolicy.GetTimeout(packageSize));

    [Fact]
    public void IdentityCheckMatchesOnlyTheStartTimeAndExecutable()
    {
        var handshake = new ProtectedUpdaterProcessHandshake(Audit());
        Process sleeper = StartSleeper("30", out string executable);
        long startTicks = sleeper.StartTime.ToUniversalTime().Ticks;

        Assert.True(handshake.ValidateRunningProcessIdentity(sleeper.Id, startTicks, executable));
        Assert.False(handshake.ValidateRunningProcessIdentity(sleeper.Id, startTicks + 1, executable));
        Assert.False(handshake.ValidateRunningProcessIdentity(sleeper.Id, startTicks, executable + ".exe"));
    }

    [Fact]
    public async Task ReadyWaitSucceedsOnceSignalledAndFailsWhenTheProcessExitsFirst()
    {
        var handshake = new ProtectedUpdaterProcessHandshake(Audit());
        string readyPath = handshake.GetReadyPath(_folder);
        using Process self = Process.GetCurrentProcess();

        handshake.SignalReady(_folder);

        Assert.True(await handshake.WaitForReadySignalAsync(self, readyPath, CancellationToken.None));
        // The file holds the test process's id, not the sleeper's.
        Process sleeper = StartSleeper("0.2", out _);
        Assert.False(await handshake.WaitForReadySignalAsync(sleeper, readyPath, CancellationToken.None));
    }

    [Fact]
    public async Task CancelFileCancelsTheOperationAndAStoppedMonitorEndsQuietly()
    {
        string handoffPath = Path.Combine(_folder, "handoff.json");
        using var operation = new CancellationTokenSource();
        using var idleOperation = new CancellationTokenSource();
        using var stop = new CancellationTokenSource();
        Task monitor = ElevatedUpdateBootstrapControl.MonitorCancellationAsync(handoffPath, operation, CancellationToken.None);
        Task stopped = ElevatedUpdateBootstrapControl.MonitorCancellationAsync(_package, idleOperation, stop.Token);

        File.WriteAllText(ElevatedUpdateBootstrapControl.GetCancellationPath(handoffPath), string.Empty);
        stop.Cancel();
        await Task.WhenAll(monitor, stopped).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(operation.IsCancellationRequested);
        Assert.False(idleOperation.IsCancellationRequested);
    }

    private string AuditPath => Path.Combine(_folder, "audit.log");

    private UpdaterAuditLog Audit() => new(AuditPath, TimeProvider.System);

    private ElevatedUpdateHandoff CreateHandoff(RSA key)
        => TestHandoffs.Create(key, _root, Path.Combine(_folder, "data"), _package);

    /// <summary>A copy of sleep, so the process's executable path is a file of the test's own.</summary>
    private Process StartSleeper(string seconds, out string executable)
    {
        executable = Path.Combine(_folder, "sleeper");
        if (!File.Exists(executable))
        {
            File.Copy("/bin/sleep", executable);
        }
        Process process = Process.Start(executable, seconds);
        _processes.Add(process);
        return process;
    }
}
