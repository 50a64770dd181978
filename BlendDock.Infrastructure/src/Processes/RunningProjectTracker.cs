/*
 * Keeps a saved registry of Blender launches and brings it in line with the running processes
 * before each public operation. Every public method starts with SynchronizeAsync. It loads the
 * document from the store and upgrades its schema. It drops records whose process has exited or
 * whose process id now belongs to a different process. When a bridge is present, it reads each
 * remaining launch's latest snapshot and reports path changes. FindAsync can also find untracked
 * Blender processes by scanning their command lines, while TrackAsync and UpdateFilePathAsync edit
 * the synchronized document and save it.
 */
using System.Collections.Concurrent;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Persistence;

namespace BlendDock.Infrastructure.Processes;

public sealed class RunningProjectTracker
{
    /// <summary>
    /// Reloaded on every synchronize, so no list of launches is kept in memory between calls.
    /// </summary>
    private readonly AtomicJsonStore<LaunchRegistryDocument> _store;
    /// <summary>
    /// When null, no snapshots are read and no bridge state is deleted, so every refresh reports an
    /// empty change list.
    /// </summary>
    private readonly BlenderSessionBridge? _bridge;
    /// <summary>
    /// Documents below this version are upgraded and resaved; documents above it are rejected.
    /// </summary>
    private const int CurrentSchemaVersion = 2;

    public RunningProjectTracker(
        AtomicJsonStore<LaunchRegistryDocument> store,
        BlenderSessionBridge? bridge = null)
    {
        _store = store;
        _bridge = bridge;
    }

    public async Task<IReadOnlyList<string>> GetOpenFilePathsAsync(
        CancellationToken cancellationToken = default)
    {
        // Synchronizing first means launches whose process has exited are already gone from the
        // list.
        var session = await RefreshSessionsAsync(cancellationToken).ConfigureAwait(false);
        return session.ActiveLaunches
            .Where(static record => !string.IsNullOrWhiteSpace(record.FilePath))
            .Select(static record => record.FilePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns the whole pruned launch list together with only the changes detected during this
    /// synchronize.
    /// </summary>
    public async Task<BlenderSessionRefresh> RefreshSessionsAsync(
        CancellationToken cancellationToken = default)
    {
        var synchronized = await SynchronizeAsync(cancellationToken)
            .ConfigureAwait(false);
        return new BlenderSessionRefresh(
            synchronized.Document.Launches,
            synchronized.Changes);
    }

    public async Task<LaunchRecord?> FindAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // Normalized so that a relative argument compares equal to the full paths stored in
        // records.
        var target = Path.GetFullPath(filePath);
        var document = (await SynchronizeAsync(cancellationToken).ConfigureAwait(false)).Document;
        // A registry hit needs both the same path and a live process whose start time still
        // matches the record.
        var tracked = document.Launches.FirstOrDefault(record =>
            string.Equals(record.FilePath, target, StringComparison.OrdinalIgnoreCase) &&
            IsSameProcess(record));
        if (tracked is not null)
        {
            return tracked;
        }

        // Fallback for Blender processes the registry does not know about, keyed by process id.
        foreach (var process in WindowsCommandLineReader.ReadBlenderCommandLines())
        {
            // Process ids already in the registry are not checked again by command line, even if
            // their recorded path differs.
            if (document.Launches.Any(record => record.ProcessId == process.Key))
            {
                continue;
            }

            var tokens = WindowsCommandLineReader.Split(process.Value);
            // The first token is the executable, so only the arguments after it are compared with
            // the target.
            if (tokens.Skip(1).Any(argument => IsSamePath(argument, target)))
            {
                var startedAt = TryGetStartTime(process.Key);
                // This record is built for the caller and is not added to the registry here.
                return new LaunchRecord
                {
                    FilePath = target,
                    ProcessId = process.Key,
                    ProcessStartUtc = startedAt ?? DateTimeOffset.UtcNow
                };
            }
        }

        return null;
    }

    public async Task TrackAsync(
        LaunchRecord record,
        CancellationToken cancellationToken = default)
    {
        var document = (await SynchronizeAsync(cancellationToken).ConfigureAwait(false)).Document;
        // Removes the earlier entry for the same process (same id and start time within two
        // seconds) and any entry with the same path. For example, id 4100 starting at 10:00:00.5
        // replaces an entry with id 4100 at 10:00:01.9, since they differ by 1.4 s. A blank path
        // only deduplicates by process.
        document.Launches.RemoveAll(item =>
            (item.ProcessId == record.ProcessId &&
             Math.Abs((item.ProcessStartUtc - record.ProcessStartUtc).TotalSeconds) < 2) ||
            (!string.IsNullOrWhiteSpace(record.FilePath) &&
             string.Equals(item.FilePath, record.FilePath, StringComparison.OrdinalIgnoreCase)));
        document.Launches.Add(record);
        // Saved every time, even when nothing was removed.
        await _store.SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateFilePathAsync(
        LaunchRecord launch,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(filePath);
        var document = (await SynchronizeAsync(cancellationToken)
            .ConfigureAwait(false)).Document;
        // Matched by process identity rather than by path, because the path is what is changing.
        // Throws if synchronize pruned the launch because its process is gone.
        var tracked = document.Launches.FirstOrDefault(record =>
            record.ProcessId == launch.ProcessId &&
            Math.Abs((record.ProcessStartUtc - launch.ProcessStartUtc)
                .TotalSeconds) < 2)
            ?? throw new InvalidOperationException(
                "The active Blender launch is no longer tracked.");

        // Removes any other record already claiming the new path, so each path stays on one
        // record.
        document.Launches.RemoveAll(record =>
            !ReferenceEquals(record, tracked) &&
            string.Equals(record.FilePath, fullPath,
                StringComparison.OrdinalIgnoreCase));
        tracked.FilePath = fullPath;
        // The caller's object is updated too, so it matches the saved record.
        launch.FilePath = fullPath;
        await _store.SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    private async Task<SynchronizationResult> SynchronizeAsync(
        CancellationToken cancellationToken)
    {
        var document = await _store.LoadAsync(cancellationToken)
            .ConfigureAwait(false);
        // A newer document is refused rather than rewritten at the older version.
        if (document.SchemaVersion > CurrentSchemaVersion)
        {
            throw new InvalidDataException(
                $"Launch schema {document.SchemaVersion} is newer than this BlenDock version supports.");
        }

        // An older schema counts as a change so that the upgraded version number is saved.
        var changed = document.SchemaVersion < CurrentSchemaVersion;
        document.SchemaVersion = CurrentSchemaVersion;
        if (document.Launches is null)
        {
            document.Launches = [];
            changed = true;
        }
        // Copied to an array first, because removing from the list while enumerating it would
        // throw.
        var stale = document.Launches.Where(record => !IsSameProcess(record)).ToArray();
        changed |= stale.Length > 0;
        foreach (var record in stale)
        {
            document.Launches.Remove(record);
            // Also removes the bridge's state for the dropped launch.
            _bridge?.DeleteState(record);
        }

        var changes = new List<BlenderFileSessionChange>();
        if (_bridge is not null)
        {
            foreach (var record in document.Launches)
            {
                var snapshot = await _bridge.ReadAsync(record, cancellationToken)
                    .ConfigureAwait(false);
                if (snapshot is null)
                {
                    continue;
                }

                // Any snapshot forces a save, because the stored sequence has been updated.
                record.BridgeSequence = snapshot.Sequence;
                changed = true;
                var previousPath = record.FilePath;
                // A preview is treated as a commit, just like a save.
                var preview = snapshot.Event.Equals(
                    "preview",
                    StringComparison.OrdinalIgnoreCase);
                var commit = preview ||
                    snapshot.Event.Equals("save", StringComparison.OrdinalIgnoreCase);
                // An unchanged path with a non-commit event such as "open" is skipped. A "save"
                // with the same path is still reported, with the previous and new paths equal.
                if (string.Equals(previousPath, snapshot.FilePath,
                        StringComparison.OrdinalIgnoreCase) &&
                    !commit)
                {
                    continue;
                }

                record.FilePath = snapshot.FilePath;
                changes.Add(new BlenderFileSessionChange(
                    record,
                    previousPath,
                    snapshot.FilePath,
                    commit,
                    snapshot.ViewportPreviewPath));
            }
        }

        // Saving only on change means pure reads do not rewrite the file.
        if (changed)
        {
            await _store.SaveAsync(document, cancellationToken).ConfigureAwait(false);
        }

        return new SynchronizationResult(document, changes);
    }

    private sealed record SynchronizationResult(
        LaunchRegistryDocument Document,
        IReadOnlyList<BlenderFileSessionChange> Changes);

    /// <summary>
    /// Process ids can be reused, so the start time must also be within two seconds of the recorded
    /// one. If the process is missing, inaccessible or exited while being read, the result is
    /// false.
    /// </summary>
    private static bool IsSameProcess(LaunchRecord record)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(record.ProcessId);
            return !process.HasExited &&
                Math.Abs((process.StartTime.ToUniversalTime() -
                    record.ProcessStartUtc.UtcDateTime).TotalSeconds) < 2;
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidOperationException or
            System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Null when the process cannot be found or its start time cannot be read.
    /// </summary>
    private static DateTimeOffset? TryGetStartTime(int processId)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            return process.StartTime.ToUniversalTime();
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidOperationException or
            System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Only arguments with a .blend extension are considered. Relative arguments are resolved
    /// against this process's current directory, and paths that cannot be parsed count as no match.
    /// </summary>
    private static bool IsSamePath(string argument, string target)
    {
        if (!Path.GetExtension(argument).Equals(
                ".blend",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            return string.Equals(
                Path.GetFullPath(argument),
                target,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            NotSupportedException or
            PathTooLongException)
        {
            return false;
        }
    }
}
