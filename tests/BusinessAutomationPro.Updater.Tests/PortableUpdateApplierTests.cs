/*
 * Tests PortableSingleFileUpdateApplier, which installs a zip package over an app folder. It does
 * this by staging the package, moving the current folder to a backup and activating the staged
 * copy. The constructor builds "app" with old.txt and an applier whose retry policy allows two
 * attempts 1 ms apart. Diagnostic codes and "observed" markers are collected in _events. Package
 * writes the zip and fills a request with its SHA-256 and length; tests change one field with a
 * `with` expression to trigger each refusal. The sibling folders root + ".phase3-staging" and
 * ".phase3-backup" are the staging and backup paths checked throughout.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BusinessAutomationPro.Infrastructure.Updates;

namespace BusinessAutomationPro.Updater.Tests;

public sealed class PortableUpdateApplierTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("applier-").FullName;
    private readonly string _root;
    private readonly List<string> _events = [];
    private readonly PortableSingleFileUpdateApplier _applier;

    public PortableUpdateApplierTests()
    {
        _root = Path.Combine(_folder, "app");
        Directory.CreateDirectory(_root);
        File.WriteAllText(Path.Combine(_root, "old.txt"), "old");
        // Two attempts with 1 ms delays keep the locked case fast. The last lambda ignores its
        // arguments and records "observed" each time it is called.
        _applier = new(
            new PortableUpdateDirectoryRetryPolicy(2, TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(1)),
            diagnostic => _events.Add(diagnostic.EventCode),
            (_, _) =>
            {
                _events.Add("observed");
                return ValueTask.CompletedTask;
            });
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task PackageReplacesRootAndKeepsPreviousVersionAsBackup()
    {
        List<PortableUpdateCheckpoint> checkpoints = [];
        // App.exe is this test assembly, so its product version is the assembly's version.
        PortableUpdateRequest request = Package("App.exe", "lib/a.txt") with
        {
            ExpectedProductVersion = typeof(PortableUpdateApplierTests).Assembly.GetName().Version!.ToString(),
        };

        PortableUpdateResult result = await _applier.ApplyAsync(request, checkpoints.Add, CancellationToken.None);

        Assert.Equal(PortableUpdateStatus.Applied, result.Status);
        Assert.Equal(_root + ".phase3-backup", result.BackupPath);
        Assert.True(File.Exists(Path.Combine(_root, "lib", "a.txt")));
        Assert.False(File.Exists(Path.Combine(_root, "old.txt")));
        Assert.True(File.Exists(Path.Combine(result.BackupPath!, "old.txt")));
        // Every checkpoint is reached once, in the order the enum declares them.
        Assert.Equal(Enum.GetValues<PortableUpdateCheckpoint>(), checkpoints);
        // A successful apply leaves no staging folder behind.
        Assert.False(Directory.Exists(_root + ".phase3-staging"));
    }

    [Theory]
    [InlineData("hash", PortableUpdateStatus.Rejected, "UPD-APPLY-PACKAGE-HASH")]
    [InlineData("escape", PortableUpdateStatus.Rejected, "UPD-APPLY-PACKAGE-ENTRY-PATH")]
    [InlineData("required", PortableUpdateStatus.Rejected, "UPD-APPLY-REQUIRED-FILE")]
    [InlineData("version", PortableUpdateStatus.Rejected, "UPD-APPLY-PRODUCT-VERSION")]
    [InlineData("entries", PortableUpdateStatus.Rejected, "UPD-APPLY-PACKAGE-ENTRIES")]
    [InlineData("bytes", PortableUpdateStatus.Rejected, "UPD-APPLY-PACKAGE-TOO-LARGE")]
    [InlineData("userdata", PortableUpdateStatus.Rejected, "UPD-APPLY-USER-DATA-OVERLAP")]
    [InlineData("space", PortableUpdateStatus.InsufficientSpace, "UPD-APPLY-DISK-SPACE")]
    [InlineData("cancelled", PortableUpdateStatus.Cancelled, "UPD-APPLY-CANCELLED")]
    [InlineData("locked", PortableUpdateStatus.Locked, "UPD-APPLY-DIRECTORY-LOCKED")]
    [InlineData("rollback", PortableUpdateStatus.RolledBack, "UPD-APPLY-ACTIVATION-FAILED")]
    public async Task StoppedUpdateLeavesRootUntouchedAndNoStaging(
        string fault, PortableUpdateStatus expectedStatus, string expectedCode)
    {
        string staging = _root + ".phase3-staging";
        PortableUpdateRequest request = Package("App.exe", fault == "escape" ? "../escaped.txt" : "b.txt");
        request = fault switch
        {
            "hash" => request with { ExpectedPackageSha256 = new string('0', 64) },
            "required" => request with { AdditionalRequiredFileNames = ["App.dll"] },
            "version" => request with { ExpectedProductVersion = "9.8.7.6" },
            "entries" => request with { MaximumEntries = 1 },
            "bytes" => request with { MaximumExtractedBytes = 100 },
            "userdata" => request with { UserDataRoot = Path.Combine(_root, "data") },
            "space" => request with { MinimumFreeSpaceReserveBytes = long.MaxValue },
            _ => request,
        };
        if (fault == "locked")
        {
            // A non-empty folder at the backup path makes every move of the root fail.
            Directory.CreateDirectory(Path.Combine(_root + ".phase3-backup", "stale"));
        }
        // Losing the staging folder after the backup makes activation fail, so the backup moves back.
        Action<PortableUpdateCheckpoint>? checkpointReached = fault != "rollback" ? null : checkpoint =>
        {
            if (checkpoint == PortableUpdateCheckpoint.BackupCreated)
            {
                Directory.Delete(staging, recursive: true);
            }
        };

        // The cancelled case starts with an already-cancelled token.
        PortableUpdateResult result = await _applier.ApplyAsync(
            request, checkpointReached, new CancellationToken(fault == "cancelled"));

        Assert.Equal(expectedStatus, result.Status);
        Assert.Equal(expectedCode, result.FailureCode);
        // Whatever the failure, the root still holds only old.txt.
        Assert.Equal(["old.txt"], Directory.GetFileSystemEntries(_root).Select(Path.GetFileName));
        Assert.False(Directory.Exists(staging));
        Assert.False(File.Exists(Path.Combine(_folder, "escaped.txt")));
        // Only the locked case emits events: one retry diagnostic, then DIRECTORY-LOCKED, each
        // followed by an "observed" call. That matches two attempts with one retry between them.
        // Every other failure emits nothing.
        Assert.Equal(
            fault == "locked" ? ["UPD-APPLY-BACKUP-RETRY", "observed", "UPD-APPLY-DIRECTORY-LOCKED", "observed"] : [],
            _events);
    }

    /// <summary>
    /// Root missing with a backup gives a restore. Both present keeps the root. Root alone needs
    /// nothing. Neither present fails.
    /// </summary>
    [Theory]
    [InlineData(false, true, PortableUpdateRecoveryStatus.RestoredPreviousVersion)]
    [InlineData(true, true, PortableUpdateRecoveryStatus.PreservedActivatedVersion)]
    [InlineData(true, false, PortableUpdateRecoveryStatus.NoRecoveryNeeded)]
    [InlineData(false, false, PortableUpdateRecoveryStatus.Failed)]
    public async Task RecoveryRestoresBackupOnlyWhenRootIsMissing(
        bool rootExists, bool backupExists, PortableUpdateRecoveryStatus expectedStatus)
    {
        string backup = _root + ".phase3-backup";
        if (backupExists)
        {
            Directory.CreateDirectory(backup);
            File.WriteAllText(Path.Combine(backup, "previous.txt"), "previous");
        }
        if (!rootExists)
        {
            Directory.Delete(_root, recursive: true);
        }
        Directory.CreateDirectory(_root + ".phase3-staging");

        // The root is passed with a trailing "/". The sibling folders asserted below are still
        // named from the root without it.
        PortableUpdateRecoveryResult result = await _applier.RecoverAsync(_root + "/", CancellationToken.None);

        Assert.Equal(expectedStatus, result.Status);
        Assert.Equal(expectedStatus == PortableUpdateRecoveryStatus.Failed, result.FailureCode is not null);
        Assert.False(Directory.Exists(_root + ".phase3-staging"));
        // The backup survives only when both the root and the backup existed.
        Assert.Equal(rootExists && backupExists, Directory.Exists(backup));
        if (rootExists || backupExists)
        {
            Assert.True(File.Exists(Path.Combine(_root, rootExists ? "old.txt" : "previous.txt")));
        }
    }

    /// <summary>
    /// Builds a package of the given entries; App.exe is this test assembly, every other entry a
    /// short text.
    /// </summary>
    private PortableUpdateRequest Package(params string[] names)
    {
        string package = Path.Combine(_folder, "package.zip");
        using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            foreach (string name in names)
            {
                if (name == "App.exe")
                {
                    archive.CreateEntryFromFile(typeof(PortableUpdateApplierTests).Assembly.Location, name);
                    continue;
                }
                using StreamWriter writer = new(archive.CreateEntry(name).Open());
                writer.Write(name);
            }
        }
        // The hash and length are read after the using block, because the archive is only complete
        // on disk once it is disposed.
        byte[] bytes = File.ReadAllBytes(package);
        // User data lives at _folder/data, outside the root, so no overlap is reported by default.
        return new(_root, Path.Combine(_folder, "data"), package,
            Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length, "App.exe");
    }
}
