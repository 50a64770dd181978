/*
 * Watches the folders of tracked .blend source files while the launched process runs, and raises
 * events in two cases. FileDetected fires when a numbered sibling of the source appears, and
 * FileChanged fires when the file a context currently follows is rewritten. Track adds a context
 * for each project and source under a launch and shares one non-recursive FileSystemWatcher per
 * folder; created and renamed files go to QueueCandidate and changed files go to QueueChangedFile.
 * Each queues one async notifier per key in pending, which polls until the file stops changing and
 * then re-checks the generation under the lock before updating the context and raising its event
 * outside the lock.
 */
using System.Collections.Concurrent;
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.Projects;

public sealed class IncrementalSaveWatcher : IDisposable
{
    /// <summary>
    /// Guards directories, every context list, generation, disposed and each context's
    /// CurrentFilePath and LastReportedWriteUtc.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Keyed by full folder path, compared case-insensitively; every context in a folder shares
    /// that folder's single watcher.
    /// </summary>
    private readonly Dictionary<string, DirectoryWatch> directories = new(
        StringComparer.OrdinalIgnoreCase
    );
    /// <summary>
    /// Holds the keys of notifiers still waiting; only the presence of a key matters, so repeated
    /// watcher events for one file start just one wait.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> pending = new(
        StringComparer.OrdinalIgnoreCase
    );
    /// <summary>
    /// Captured by each notifier when it is queued; Clear and Dispose bump it, so a notifier queued
    /// earlier drops its result instead of reporting.
    /// </summary>
    private int generation;
    private bool disposed;

    public event EventHandler<IncrementalSaveDetectedEventArgs>? FileDetected;
    public event EventHandler<TrackedBlendFileChangedEventArgs>? FileChanged;

    /// <summary>
    /// Returns false when the source folder is missing, the watcher is disposed, or the path or
    /// file system throws one of the caught exceptions; otherwise the context is in place when it
    /// returns true.
    /// </summary>
    public bool Track(Guid projectId, string sourceFilePath, LaunchRecord launch)
    {
        try
        {
            // Normalising here makes the folder key and the later source comparisons match the
            // full paths the watcher reports.
            var source = Path.GetFullPath(sourceFilePath);
            var directory = Path.GetDirectoryName(source);
            if (directory is null || !Directory.Exists(directory))
            {
                return false;
            }

            lock (gate)
            {
                if (disposed)
                {
                    return false;
                }
                // Drops this launch's contexts in every folder first, so a launch follows only one
                // source at a time; if that empties this same folder, its watcher is disposed here
                // and a new one is made below.
                RemoveLaunchContextsLocked(launch);
                if (!directories.TryGetValue(directory, out var watch))
                {
                    // FileName reports creates and renames, and LastWrite and CreationTime report
                    // rewrites; only top-level *.blend names in the folder are seen.
                    var watcher = new FileSystemWatcher(
                        directory,
                        "*.blend"
                    )
                    {
                        IncludeSubdirectories = false,
                        NotifyFilter =
                            NotifyFilters.FileName
                            | NotifyFilters.LastWrite
                            | NotifyFilters.CreationTime,
                    };
                    watch = new DirectoryWatch(watcher);
                    directories.Add(directory, watch);
                    // Each handler captures the folder key and looks the entry up again under the
                    // lock, so events from a watcher that was already removed return early.
                    watcher.Created += (_, e) =>
                        QueueCandidate(directory, e.FullPath);
                    watcher.Renamed += (_, e) =>
                        QueueCandidate(directory, e.FullPath);
                    watcher.Changed += (_, e) =>
                        QueueChangedFile(directory, e.FullPath);
                    // Raising starts once the entry is in directories; handlers take the same
                    // lock, so they wait until the context below has been added.
                    watcher.EnableRaisingEvents = true;
                }

                // Tracking the same project and source again replaces its context, which resets
                // CurrentFilePath to the source and LastReportedWriteUtc to the source's current
                // write time.
                watch.Contexts.RemoveAll(context =>
                    context.ProjectId == projectId
                    && string.Equals(
                        context.SourceFilePath,
                        source,
                        StringComparison.OrdinalIgnoreCase
                    )
                );
                watch.Contexts.Add(new WatchContext(projectId, source, launch));
            }

            return true;
        }
        catch (Exception exception)
            when (exception is
                IOException
                or UnauthorizedAccessException
                or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Disposes every watcher and forgets all contexts, but unlike Dispose it leaves the instance
    /// usable for further Track calls; the generation bump makes running notifiers discard their
    /// results.
    /// </summary>
    public void Clear()
    {
        lock (gate)
        {
            foreach (var watch in directories.Values)
            {
                watch.Watcher.Dispose();
            }

            directories.Clear();
            pending.Clear();
            generation++;
        }
    }

    public void Untrack(LaunchRecord launch)
    {
        lock (gate)
        {
            if (!disposed)
            {
                RemoveLaunchContextsLocked(launch);
            }
        }
    }

    /// <summary>
    /// A context belongs to the launch when the process id matches and the start times differ by
    /// under 2 seconds, so a reused id with another start time is left alone. The loop walks a
    /// ToArray copy because it removes entries, and it disposes the watcher of any folder left
    /// without contexts. The caller must hold gate.
    /// </summary>
    private void RemoveLaunchContextsLocked(LaunchRecord launch)
    {
        foreach (var directory in directories.ToArray())
        {
            directory.Value.Contexts.RemoveAll(context =>
                context.Launch.ProcessId == launch.ProcessId
                && Math.Abs(
                    (
                        context.Launch.ProcessStartUtc - launch.ProcessStartUtc
                    ).TotalSeconds
                ) < 2
            );
            if (directory.Value.Contexts.Count > 0)
            {
                continue;
            }
            directory.Value.Watcher.Dispose();
            directories.Remove(directory.Key);
        }
    }

    /// <summary>
    /// True only for a different path in the same family with a sequence number that differs from
    /// the source's, and a lower number counts too. For example, source scene.blend has no number
    /// and the key is folder, scene, and an empty suffix; candidate scene_002.blend gives prefix
    /// scene_, which trims to scene, with sequence 2, so it matches. Scene_01 against scene_1 is
    /// false, because both parse to 1.
    /// </summary>
    public static bool IsIncrementalSave(
        string sourceFilePath,
        string candidateFilePath
    )
    {
        try
        {
            var source = Path.GetFullPath(sourceFilePath);
            var candidate = Path.GetFullPath(candidateFilePath);
            if (
                string.Equals(
                    source,
                    candidate,
                    StringComparison.OrdinalIgnoreCase
                )
                || !TryGetIdentity(source, out var sourceIdentity)
                || !TryGetIdentity(candidate, out var candidateIdentity)
            )
            {
                return false;
            }

            return candidateIdentity.HasSequence
                && sourceIdentity.FamilyKey.Equals(
                    candidateIdentity.FamilyKey,
                    StringComparison.OrdinalIgnoreCase
                )
                && (
                    !sourceIdentity.HasSequence
                    || sourceIdentity.Sequence != candidateIdentity.Sequence
                );
        }
        catch (Exception exception)
            when (exception is
                ArgumentException
                or NotSupportedException
                or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Splits the file name at its last run of digits. For shot10_v3_final, the scan back from the
    /// end stops after the 3, so the sequence is 3, the prefix is shot10_v and the suffix is
    /// _final. A name with no digits gets HasSequence false and sequence -1. Returns false for a
    /// non-.blend extension, a path with no folder, or a path that Path rejects.
    /// </summary>
    internal static bool TryGetIdentity(
        string filePath,
        out IncrementalFileIdentity identity
    )
    {
        identity = default;
        try
        {
            var full = Path.GetFullPath(filePath);
            if (
                !Path.GetExtension(full).Equals(
                    ".blend",
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                return false;
            }

            var directory = Path.GetDirectoryName(full);
            if (directory is null)
            {
                return false;
            }

            var name = Path.GetFileNameWithoutExtension(full);
            var end = name.Length;
            while (end > 0 && !char.IsDigit(name[end - 1]))
            {
                end--;
            }

            // With no digits the whole name, minus trailing separators, is the prefix, so scene
            // and scene_ fall into the same family.
            if (end == 0)
            {
                identity = new IncrementalFileIdentity(
                    BuildFamilyKey(
                        directory,
                        TrimIncrementSeparator(name),
                        string.Empty
                    ),
                    BuildFamilyName(
                        TrimIncrementSeparator(name),
                        string.Empty,
                        name
                    ),
                    false,
                    -1
                );
                return true;
            }

            var start = end - 1;
            while (start > 0 && char.IsDigit(name[start - 1]))
            {
                start--;
            }

            // NumberStyles.None accepts bare digits only; a run that long.TryParse rejects, such
            // as twenty nines, still counts as numbered with long.MaxValue.
            var sequence = long.TryParse(
                name[start..end],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value
            )
                ? value
                : long.MaxValue;
            var currentPrefix = name[..start];
            var currentSuffix = name[end..];
            identity = new IncrementalFileIdentity(
                BuildFamilyKey(
                    directory,
                    TrimIncrementSeparator(currentPrefix),
                    currentSuffix
                ),
                BuildFamilyName(
                    TrimIncrementSeparator(currentPrefix),
                    currentSuffix,
                    name
                ),
                true,
                sequence
            );
            return true;
        }
        catch (Exception exception)
            when (exception is
                ArgumentException
                or NotSupportedException
                or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Setting disposed and bumping generation makes in-flight notifiers stop at their next check,
    /// and makes pending watcher callbacks return at their disposed test.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            generation++;
            foreach (var watch in directories.Values)
            {
                watch.Watcher.Dispose();
            }

            directories.Clear();
            pending.Clear();
        }
    }

    /// <summary>
    /// Under the lock, this drops contexts whose process is no longer the launched one. It then
    /// keeps contexts for which the path is a new incremental save of their source and not the file
    /// they already follow, taking the first per project. A folder left with no live contexts loses
    /// its watcher. The notifiers start outside the lock.
    /// </summary>
    private void QueueCandidate(string directory, string path)
    {
        List<WatchContext> candidates;
        int currentGeneration;
        lock (gate)
        {
            if (disposed || !directories.TryGetValue(directory, out var watch))
            {
                return;
            }

            currentGeneration = generation;
            watch.Contexts.RemoveAll(context => !IsProcessActive(context.Launch));
            candidates = watch
                .Contexts.Where(context =>
                    !string.Equals(
                        context.CurrentFilePath,
                        path,
                        StringComparison.OrdinalIgnoreCase
                    )
                    && IsIncrementalSave(context.SourceFilePath, path)
                )
                .GroupBy(context => context.ProjectId)
                .Select(group => group.First())
                .ToList();

            if (watch.Contexts.Count == 0)
            {
                directories.Remove(directory);
                watch.Watcher.Dispose();
            }
        }

        foreach (var context in candidates)
        {
            // The key joins generation, project and full path, so the bursts of created and
            // renamed events for one save start a single wait, while a new generation starts a
            // fresh one.
            var key = $"incremental|{currentGeneration}|{context.ProjectId:N}|{Path.GetFullPath(path)}";
            if (pending.TryAdd(key, 0))
            {
                _ = NotifyWhenReadyAsync(key, context, path, currentGeneration);
            }
        }
    }

    /// <summary>
    /// Matches only contexts whose followed file is this path, the source or the last detected
    /// save, taking one per project; the notifier decides later whether the write is new.
    /// </summary>
    private void QueueChangedFile(string directory, string path)
    {
        List<WatchContext> matches;
        int currentGeneration;
        lock (gate)
        {
            if (disposed || !directories.TryGetValue(directory, out var watch))
            {
                return;
            }

            currentGeneration = generation;
            watch.Contexts.RemoveAll(context => !IsProcessActive(context.Launch));
            matches = watch
                .Contexts.Where(context =>
                    string.Equals(
                        context.CurrentFilePath,
                        path,
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                .GroupBy(context => context.ProjectId)
                .Select(group => group.First())
                .ToList();
        }

        foreach (var context in matches)
        {
            // The changed prefix keeps these keys apart from incremental keys for the same file
            // and project.
            var key = $"changed|{currentGeneration}|{context.ProjectId:N}|{Path.GetFullPath(path)}";
            if (pending.TryAdd(key, 0))
            {
                _ = NotifyChangedWhenReadyAsync(
                    key,
                    context,
                    path,
                    currentGeneration
                );
            }
        }
    }

    /// <summary>
    /// After the file is stable and the generation still matches, the context moves to the new save
    /// and records its write time. The change events produced by that same write then meet an equal
    /// LastReportedWriteUtc and are not reported again.
    /// </summary>
    private async Task NotifyWhenReadyAsync(
        string key,
        WatchContext context,
        string path,
        int queuedGeneration
    )
    {
        try
        {
            var stableWrite = await WaitUntilStableAsync(
                    path,
                    context,
                    queuedGeneration
                )
                .ConfigureAwait(false);
            if (stableWrite is null)
            {
                return;
            }

            string oldPath;
            lock (gate)
            {
                if (disposed || generation != queuedGeneration)
                {
                    return;
                }

                oldPath = context.CurrentFilePath;
                context.CurrentFilePath = Path.GetFullPath(path);
                context.LastReportedWriteUtc = stableWrite.Value;
            }

            // Raised outside the lock with oldPath as the file followed before, so handlers do not
            // run while gate is held.
            FileDetected?.Invoke(
                this,
                new IncrementalSaveDetectedEventArgs(
                    context.ProjectId,
                    context.SourceFilePath,
                    oldPath,
                    context.CurrentFilePath,
                    context.Launch
                )
            );
        }
        finally
        {
            // The key is released even when the wait gives up or the generation changed, so a
            // later event for the same file can queue again.
            pending.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Reports only when the context still follows this path and the stable write time differs from
    /// the last one reported. Because the constructor seeds that time from the source, events for
    /// an unchanged source stay silent.
    /// </summary>
    private async Task NotifyChangedWhenReadyAsync(
        string key,
        WatchContext context,
        string path,
        int queuedGeneration
    )
    {
        try
        {
            var stableWrite = await WaitUntilStableAsync(
                    path,
                    context,
                    queuedGeneration
                )
                .ConfigureAwait(false);
            if (stableWrite is null)
            {
                return;
            }

            lock (gate)
            {
                if (
                    disposed
                    || generation != queuedGeneration
                    || !string.Equals(
                        context.CurrentFilePath,
                        path,
                        StringComparison.OrdinalIgnoreCase
                    )
                    || context.LastReportedWriteUtc == stableWrite.Value
                )
                {
                    return;
                }

                context.LastReportedWriteUtc = stableWrite.Value;
            }

            FileChanged?.Invoke(
                this,
                new TrackedBlendFileChangedEventArgs(
                    context.ProjectId,
                    Path.GetFullPath(path)
                )
            );
        }
        finally
        {
            pending.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Polls every 250 ms up to 12 times, about 3 seconds. It returns the write time once two reads
    /// in a row show the same nonzero length and write time. For example, 0 bytes at 250 ms, then
    /// 4096 at 500 ms, then 4096 with the same time at 750 ms returns on the third poll. It returns
    /// null on a generation change, an exited process, a missing file, or no stable pair.
    /// </summary>
    private async Task<DateTime?> WaitUntilStableAsync(
        string path,
        WatchContext context,
        int queuedGeneration
    )
    {
        var previousLength = -1L;
        var previousWrite = default(DateTime);
        for (var attempt = 0; attempt < 12; attempt++)
        {
            await Task.Delay(250).ConfigureAwait(false);
            if (
                !IsCurrentGeneration(queuedGeneration)
                || !IsProcessActive(context.Launch)
                || !File.Exists(path)
            )
            {
                return null;
            }

            try
            {
                var info = new FileInfo(path);
                if (
                    info.Length > 0
                    && info.Length == previousLength
                    && info.LastWriteTimeUtc == previousWrite
                )
                {
                    return info.LastWriteTimeUtc;
                }

                previousLength = info.Length;
                previousWrite = info.LastWriteTimeUtc;
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                // Resetting the length means a read after an IO error cannot count as a match, so
                // two clean reads are needed again.
                previousLength = -1;
            }
        }

        return null;
    }

    /// <summary>
    /// Removes only trailing separators, so scene_ and scene give the same family prefix while a
    /// leading underscore is kept.
    /// </summary>
    private static string TrimIncrementSeparator(string value)
    {
        return value.TrimEnd('_', '-', '.', ' ');
    }

    private static string BuildFamilyName(
        string prefix,
        string suffix,
        string fallback
    )
    {
        // Gives the readable family name from prefix and suffix, trimmed at both ends; _001 yields
        // an empty string and falls back to the full file name.
        var name = (prefix + suffix).Trim('_', '-', '.', ' ');
        return name.Length == 0 ? fallback : name;
    }

    /// <summary>
    /// NUL cannot appear in file names, so splitting a name differently, as a plus b_c against ab
    /// plus _c, cannot yield the same key.
    /// </summary>
    private static string BuildFamilyKey(
        string directory,
        string prefix,
        string suffix
    ) => $"{directory}\0{prefix}\0{suffix}";

    private bool IsCurrentGeneration(int value)
    {
        lock (gate)
        {
            return !disposed && generation == value;
        }
    }

    /// <summary>
    /// The process counts as the launched one only if it is still running and its start time is
    /// within 2 seconds of the record, which rules out a reused id. A failed lookup or an
    /// unreadable start time counts as inactive.
    /// </summary>
    private static bool IsProcessActive(LaunchRecord record)
    {
        try
        {
            using var process =
                System.Diagnostics.Process.GetProcessById(record.ProcessId);
            return !process.HasExited
                && Math.Abs(
                    (
                        process.StartTime.ToUniversalTime()
                        - record.ProcessStartUtc.UtcDateTime
                    ).TotalSeconds
                ) < 2;
        }
        catch (Exception exception)
            when (exception is
                ArgumentException
                or InvalidOperationException
                or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// One source followed for one project under one launch. CurrentFilePath starts at the source
    /// and moves to each detected save, and LastReportedWriteUtc is seeded from the source's write
    /// time when tracking begins.
    /// </summary>
    private sealed class WatchContext(
        Guid projectId,
        string sourceFilePath,
        LaunchRecord launch
    )
    {
        public Guid ProjectId { get; } = projectId;
        public string SourceFilePath { get; } = sourceFilePath;
        public LaunchRecord Launch { get; } = launch;
        public string CurrentFilePath { get; set; } = sourceFilePath;
        public DateTime LastReportedWriteUtc { get; set; } =
            File.GetLastWriteTimeUtc(sourceFilePath);
    }

    /// <summary>
    /// Contexts is read and changed only while gate is held.
    /// </summary>
    private sealed class DirectoryWatch(FileSystemWatcher watcher)
    {
        public FileSystemWatcher Watcher { get; } = watcher;
        public List<WatchContext> Contexts { get; } = [];
    }
}
