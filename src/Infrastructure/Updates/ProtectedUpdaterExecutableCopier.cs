/*
 * Places the updater executable into an existing workspace under a fixed file name. The file is
 * first written to a uniquely named temporary file. The source's SHA-256 is computed while
 * copying, then the temporary file is re-read and compared, and only then moved to the final name.
 * IOException and UnauthorizedAccessException are retried according to the policy. Every attempt
 * gets a new temporary name, which is removed in a finally block whatever the outcome. The
 * workspace must already exist without the destination, as left by
 * ProtectedUpdateWorkspacePreparer.PrepareAsync. Diagnostics go through Report, so a failing
 * writer never interrupts the copy.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;

namespace BusinessAutomationPro.Infrastructure.Updates;

internal sealed class ProtectedUpdaterExecutableCopier
{
    /// <summary>
    /// Sixteen attempts, with the delay for each attempt computed by the policy from a 250 ms base
    /// and a 1 s maximum.
    /// </summary>
    internal static PortableUpdateDirectoryRetryPolicy ProductionRetryPolicy { get; } = new(
        maximumAttempts: 16,
        baseDelay: TimeSpan.FromMilliseconds(250),
        maximumDelay: TimeSpan.FromSeconds(1));

    private readonly PortableUpdateDirectoryRetryPolicy _retryPolicy;
    private readonly Action<PortableUpdateFileOperationDiagnostic> _writeDiagnostic;

    internal ProtectedUpdaterExecutableCopier(
        PortableUpdateDirectoryRetryPolicy retryPolicy,
        Action<PortableUpdateFileOperationDiagnostic> writeDiagnostic)
    {
        _retryPolicy = retryPolicy ?? throw new ArgumentNullException(nameof(retryPolicy));
        _writeDiagnostic = writeDiagnostic ?? throw new ArgumentNullException(nameof(writeDiagnostic));
    }

    internal async Task<string> CopyAsync(
        string sourceExecutable,
        string protectedWorkspace,
        CancellationToken cancellationToken)
    {
        string source = Path.GetFullPath(sourceExecutable);
        string workspace = Path.GetFullPath(protectedWorkspace);
        string destination = Path.Combine(workspace, "BusinessAutomationPro.Updater.exe");
        // The source file name must match exactly, ignoring case. Source and workspace must exist
        // and not be reparse points, and nothing may already sit at the destination, so the copy
        // never overwrites. The Exists checks come before each IsReparsePoint call, so
        // GetAttributes only runs on existing paths. This InvalidDataException is not retried.
        if (!string.Equals(
                Path.GetFileName(source),
                "BusinessAutomationPro.Updater.exe",
                StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(source) ||
            IsReparsePoint(source) ||
            !Directory.Exists(workspace) ||
            IsReparsePoint(workspace) ||
            File.Exists(destination) ||
            Directory.Exists(destination))
        {
            throw new InvalidDataException("The protected updater copy source or destination state is invalid.");
        }

        for (int attempt = 1; attempt <= _retryPolicy.MaximumAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A fresh GUID in "N" form (32 hex digits) per attempt keeps FileMode.CreateNew from
            // colliding with a leftover temporary file.
            string temporaryPath = destination + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                await CopyAndVerifyAsync(source, temporaryPath, cancellationToken).ConfigureAwait(false);
                // Checked before the move so a cancelled copy is never put in place.
                cancellationToken.ThrowIfCancellationRequested();
                // File.Move without overwrite throws IOException if the destination now exists,
                // and that goes through the retry filter.
                File.Move(temporaryPath, destination);

                if (attempt > 1)
                {
                    Report(new PortableUpdateFileOperationDiagnostic(
                        "UPD-BOOTSTRAP-HELPER-COPY-RECOVERED",
                        "CopyProtectedUpdaterExecutable",
                        source,
                        destination,
                        attempt,
                        _retryPolicy.MaximumAttempts,
                        0,
                        string.Empty));
                }

                return destination;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                bool exhausted = attempt == _retryPolicy.MaximumAttempts;
                Report(new PortableUpdateFileOperationDiagnostic(
                    exhausted ? "UPD-BOOTSTRAP-HELPER-COPY-LOCKED" : "UPD-BOOTSTRAP-HELPER-COPY-RETRY",
                    "CopyProtectedUpdaterExecutable",
                    source,
                    destination,
                    attempt,
                    _retryPolicy.MaximumAttempts,
                    exception.HResult,
                    exception.GetType().Name));
                if (exhausted)
                {
                    // The rethrow keeps the original exception; the finally still removes the
                    // temporary file.
                    throw;
                }

                await Task.Delay(_retryPolicy.GetDelay(attempt), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Runs after success too; by then the move has already taken the temporary path
                // away.
                PortableUpdateEngine.TryDeleteFile(temporaryPath);
            }
        }

        // Reached only when MaximumAttempts is below 1, because every iteration that runs either
        // returns, throws or continues.
        throw new InvalidOperationException("The protected updater copy retry loop was exhausted.");
    }

    private static async Task CopyAndVerifyAsync(
        string source,
        string temporaryPath,
        CancellationToken cancellationToken)
    {
        // The pool may hand back a larger array; buffer.Length is used throughout, so the whole
        // rented array serves as buffer. It is cleared when returned.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
        try
        {
            long copiedBytes = 0;
            using IncrementalHash sourceHashBuilder = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // FileShare.Read lets others read the source but not write it during the copy. The
            // output uses CreateNew, allows no sharing, and uses WriteThrough.
            await using (FileStream input = new(
                             source,
                             FileMode.Open,
                             FileAccess.Read,
                             FileShare.Read,
                             buffer.Length,
                             FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (FileStream output = new(
                             temporaryPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             buffer.Length,
                             FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                while (true)
                {
                    int read = await input
                        .ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                        .ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    // The source is hashed from the same bytes that are written, so it is read
                    // only once.
                    sourceHashBuilder.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // Overflow raises OverflowException, which the retry filter does not catch.
                    copiedBytes = checked(copiedBytes + read);
                }

                // FlushAsync hands the buffered data to the operating system, and Flush(true) asks
                // for it to reach the disk before the file is read back.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                output.Flush(flushToDisk: true);
            }

            byte[] sourceHash = sourceHashBuilder.GetHashAndReset();
            // The file is reopened only after the writing stream has been disposed, so the bytes
            // on disk are what get verified.
            await using FileStream verification = new(
                temporaryPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            byte[] copiedHash = await SHA256
                .HashDataAsync(verification, cancellationToken)
                .ConfigureAwait(false);
            // Both the byte count and the hash must match. The InvalidDataException skips the
            // retry and propagates, and the caller's finally deletes the temporary file.
            if (verification.Length != copiedBytes ||
                !CryptographicOperations.FixedTimeEquals(sourceHash, copiedHash))
            {
                throw new InvalidDataException("The protected updater executable copy failed integrity verification.");
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    /// <summary>
    /// Writer exceptions are swallowed and traced by type name only, unlike in PrepareAsync, where
    /// they propagate.
    /// </summary>
    private void Report(PortableUpdateFileOperationDiagnostic diagnostic)
    {
        try
        {
            _writeDiagnostic(diagnostic);
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[ProtectedUpdaterExecutableCopier] Boundary=diagnostic; ExceptionType={exception.GetType().Name}");
        }
    }

    private static bool IsReparsePoint(string path)
    {
        FileAttributes attributes = File.GetAttributes(path);
        return (attributes & FileAttributes.ReparsePoint) != 0;
    }
}
