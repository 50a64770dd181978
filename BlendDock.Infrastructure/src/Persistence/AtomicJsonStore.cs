using System.Text.Json;

namespace BlendDock.Infrastructure.Persistence;

/// <summary>
/// Single-document JSON store. Saves write a temp file in the same directory and then move it over
/// the primary, after copying the previous valid primary to "&lt;path&gt;.bak". Loads fall back to
/// the backup, then to temp files left by an interrupted save.
/// </summary>
public sealed class AtomicJsonStore<T>(string filePath, Func<T> defaultFactory) where T : class
{
    private readonly string path = filePath;
    private readonly Func<T> defaultFactory = defaultFactory;
    /// <summary>
    /// Serializes loads and saves through this instance only; another store on the same path is not
    /// covered.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private int writesDisabled;
    private string BackupPath => path + ".bak";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.General)
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// One-way switch: nothing here clears it. Loads keep working, but every later SaveAsync
    /// throws.
    /// </summary>
    public void DisableWrites() => Interlocked.Exchange(ref writesDisabled, 1);

    /// <summary>
    /// Set only when neither the primary nor the backup parsed and defaults were returned. Prefers
    /// the primary's set-aside copy.
    /// </summary>
    public string? DamagedCopyPath { get; private set; }

    /// <summary>
    /// Loads the store document, recovering from damage rather than discarding it. A
    /// partial or corrupt JSON file is moved aside — kept as <c>*.damaged-*</c> for
    /// inspection — and the last complete copy is loaded instead, so one bad write can
    /// never silently turn a populated settings or library file back into its defaults.
    /// </summary>
    public async Task<T> LoadAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(path))
            {
                if (File.Exists(BackupPath))
                {
                    var recovered = await ReadAsync(BackupPath, cancellationToken).ConfigureAwait(false);
                    // Restore runs only after the backup parsed. An unparsable backup throws
                    // JsonException into the outer handler instead.
                    TryRestorePrimaryFromBackup();
                    return recovered;
                }

                // With neither file present, a temp file from a save cut off before its final move
                // is the only remaining copy.
                var interrupted = await TryRecoverInterruptedSaveAsync(cancellationToken).ConfigureAwait(false);
                return interrupted ?? defaultFactory();
            }

            try
            {
                return await ReadAsync(path, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException) when (File.Exists(BackupPath))
            {
                var recovered = await ReadAsync(BackupPath, cancellationToken).ConfigureAwait(false);
                TryRestorePrimaryFromBackup();
                return recovered;
            }
            catch (IOException) when (File.Exists(BackupPath))
            {
                // An IOException means the primary exists but could not be opened, not that it is
                // corrupt, so the backup is served without being copied over it.
                return await ReadAsync(BackupPath, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (JsonException)
        {
            // Reached when the backup is also unparsable or absent. An IOException with no backup
            // is not caught here and leaves LoadAsync.
            var primary = await SetAsideIfDamagedAsync(path, cancellationToken).ConfigureAwait(false);
            if (File.Exists(path))
            {
                // Something holds the file; surface the failure instead of overwriting it.
                throw new IOException(Path.GetFileName(path) + " can't be read right now.");
            }

            var backup = await SetAsideIfDamagedAsync(BackupPath, cancellationToken).ConfigureAwait(false);
            DamagedCopyPath = primary ?? backup;
            return defaultFactory();
        }
        finally
        {
            gate.Release();
        }
    }

    private static async Task<string?> SetAsideIfDamagedAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        try
        {
            await ReadAsync(path, cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (JsonException)
        {
            // The file exists but cannot be parsed. Set it aside, but never raise over it.
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // Names have one-second resolution, and overwrite replaces a copy set aside earlier in the
        // same second.
        var target = $"{path}.damaged-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
        try
        {
            File.Move(path, target, overwrite: true);
            return target;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static async Task<T> ReadAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A literal JSON null counts as damage, so it takes the same recovery path as malformed
        // text.
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken).ConfigureAwait(false)
            ?? throw new JsonException("The data file contained no document.");
    }

    public async Task SaveAsync(T value, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? temporaryPath = null;
        string? backupTemporaryPath = null;
        try
        {
            // Checked inside the gate, so a save queued before DisableWrites still refuses.
            if (Volatile.Read(ref writesDisabled) != 0)
                throw new InvalidOperationException("BlenDock data writes are disabled while restore or reset completes.");

            var directory = Path.GetDirectoryName(path)
                ?? throw new InvalidOperationException("Store path has no directory.");
            Directory.CreateDirectory(directory);
            // The leading dot and ".tmp" suffix match the pattern TryRecoverInterruptedSaveAsync
            // scans for. The GUID plus CreateNew keeps concurrent names distinct.
            temporaryPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                options: FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The backup is refreshed only from a primary that parses, so a corrupt primary never
            // replaces the last good backup. An IOException here aborts the save, and the finally
            // deletes the temp.
            if (File.Exists(path))
            {
                var primaryIsValid = true;
                try { await ReadAsync(path, cancellationToken).ConfigureAwait(false); }
                catch (JsonException) { primaryIsValid = false; }
                if (primaryIsValid)
                {
                    backupTemporaryPath = Path.Combine(directory,
                        $".{Path.GetFileName(BackupPath)}.{Guid.NewGuid():N}.tmp");
                    // Copy, verify, then move, so "<path>.bak" is never a half-written copy.
                    File.Copy(path, backupTemporaryPath);
                    await ReadAsync(backupTemporaryPath, cancellationToken).ConfigureAwait(false);
                    File.Move(backupTemporaryPath, BackupPath, overwrite: true);
                    backupTemporaryPath = null;
                }
            }

            // The primary is replaced last. A crash before this leaves the new document in the
            // temp file for recovery.
            File.Move(temporaryPath, path, overwrite: true);
            temporaryPath = null;
        }
        finally
        {
            // Both paths are nulled after a successful move, so only leftovers from a failed step
            // are deleted.
            TryDelete(temporaryPath);
            TryDelete(backupTemporaryPath);
            gate.Release();
        }
    }

    private void TryRestorePrimaryFromBackup()
    {
        var directory = Path.GetDirectoryName(path);
        if (directory is null) return;
        // This name also matches the interrupted-save scan pattern, so a crash between copy and
        // move still leaves it findable.
        var recoveryPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.recovery.tmp");
        try
        {
            File.Copy(BackupPath, recoveryPath);
            File.Move(recoveryPath, path, overwrite: true);
        }
        // This is last-good-data recovery, not the save operation that the backup-backed
        // LoadAsync fallback is actually trying to serve. Losing a brief race (something
        // read, tidied, or indexed these files between our steps) leaves the backup
        // perfectly in place and the load result already in hand, so the recovery step
        // backs off quietly instead of throwing past an answer the user was waiting on.
        // A full volume may also block promoting a recovered primary. The backup is intact,
        // so return the already-loaded value rather than masking recovery with a fatal error.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        finally { TryDelete(recoveryPath); }
    }

    private async Task<T?> TryRecoverInterruptedSaveAsync(CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path);
        if (directory is null || !Directory.Exists(directory)) return null;

        var fileName = Path.GetFileName(path);
        var backupPrefix = "." + Path.GetFileName(BackupPath) + ".";
        string[] candidates;
        try
        {
            candidates = Directory.GetFiles(directory, "." + fileName + ".*.tmp");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // Prefer verified temporary bytes over the stale backup copy, newest first;
        // either way, move a recovered candidate back to the primary path.
        foreach (var candidate in candidates.OrderBy(path => Path.GetFileName(path)
                     .StartsWith(backupPrefix, StringComparison.OrdinalIgnoreCase))
                     .ThenByDescending(File.GetLastWriteTimeUtc))
        {
            try
            {
                var recovered = await ReadAsync(candidate, cancellationToken).ConfigureAwait(false);
                // A failed move still returns the parsed value, and the candidate stays for the
                // next load to find.
                try { File.Move(candidate, path, overwrite: true); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                return recovered;
            }
            catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
            {
            }
        }

        return null;
    }

    private static void TryDelete(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        try { File.Delete(filePath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
