/*
 * Works out an unused file name beside a chosen .blend file, then fills that name with a byte copy
 * of the original. Plan and PlanRestoreAsCopy only pick a suffix and pass it to PlanCore. PlanCore
 * resolves the full path, checks the extension and numbers the name until nothing exists there.
 * The plan record is the only state handed on: CreateAsync receives it later, checks its paths
 * again, copies into a temporary file in the same folder and renames that into place without
 * overwriting.
 */
using BlendDock.Core.Versioning;

namespace BlendDock.Infrastructure.BlendFiles;

/// <summary>Describes one unique destination beside the selected Blender file.</summary>
public sealed record BlendFileSafetyCopyPlan(
    BlendFileSafetyCopyKind Kind,
    string SourcePath,
    string DestinationPath,
    BlenderVersion? TargetVersion);

/// <summary>Plans and atomically creates non-overwriting Blender file safety copies.</summary>
public sealed class BlendFileSafetyCopyService
{
    public BlendFileSafetyCopyPlan Plan(
        string sourcePath,
        BlenderVersion targetVersion,
        BlendFileSafetyCopyKind kind)
    {
        if (kind == BlendFileSafetyCopyKind.RestoreAsCopy)
        {
            throw new ArgumentException(
                "Use the history restore planner for restored copies.",
                nameof(kind));
        }
        // Only the major and minor parts reach the name. For version 4.2, OpenAsCopy gives
        // "__test_in_4_2" and any other allowed kind gives "__backup_before_4_2".
        var versionSuffix = $"{targetVersion.Major}_{targetVersion.Minor}";
        var filenameSuffix = kind == BlendFileSafetyCopyKind.OpenAsCopy
            ? $"__test_in_{versionSuffix}"
            : $"__backup_before_{versionSuffix}";

        return PlanCore(sourcePath, kind, filenameSuffix, targetVersion);
    }

    public BlendFileSafetyCopyPlan PlanRestoreAsCopy(string sourcePath)
        => PlanCore(
            sourcePath,
            BlendFileSafetyCopyKind.RestoreAsCopy,
            "__restored_copy",
            null);

    private static BlendFileSafetyCopyPlan PlanCore(
        string sourcePath,
        BlendFileSafetyCopyKind kind,
        string suffix,
        BlenderVersion? targetVersion)
    {
        var source = Path.GetFullPath(sourcePath);
        if (!Path.GetExtension(source).Equals(".blend", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Choose a Blender .blend file.", nameof(sourcePath));
        }

        var directory = Path.GetDirectoryName(source)
            ?? throw new ArgumentException("The Blender file needs a parent folder.", nameof(sourcePath));
        var baseName = Path.GetFileNameWithoutExtension(source);
        var candidate = Path.Combine(directory, baseName + suffix + ".blend");
        var number = 2;

        // Path.Exists is true for folders as well as files, so either one blocks a name. For
        // "scene.blend" with "__restored_copy", the tries run "scene__restored_copy.blend", then
        // "scene__restored_copy (2).blend", then "(3)" and so on.
        while (Path.Exists(candidate))
        {
            candidate = Path.Combine(directory, $"{baseName}{suffix} ({number}).blend");
            number++;
        }

        return new BlendFileSafetyCopyPlan(kind, source, candidate, targetVersion);
    }

    /// <summary>
    /// Copies through a hidden temporary file and publishes it with a same-folder move.
    /// If an unchecked external process creates the destination before that move, the
    /// existing no-overwrite move fails and the prepared destination is left untouched.
    /// </summary>
    public async Task<string> CreateAsync(BlendFileSafetyCopyPlan plan, CancellationToken cancellationToken = default)
    {
        // A plan may have been made earlier or built directly, so every planning rule is checked
        // again here before any bytes are copied.
        var source = Path.GetFullPath(plan.SourcePath);
        var destination = Path.GetFullPath(plan.DestinationPath);

        if (!File.Exists(source))
        {
            throw new FileNotFoundException("The original Blender file is missing.", source);
        }

        if (!Path.GetExtension(source).Equals(".blend", StringComparison.OrdinalIgnoreCase)
            || !Path.GetExtension(destination).Equals(".blend", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Safe copies must use Blender .blend files.");
        }

        if (!string.Equals(
                Path.GetDirectoryName(source),
                Path.GetDirectoryName(destination),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The safe copy must stay beside the original file.");
        }

        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The safe copy cannot replace the original file.");
        }

        // Something may have taken the name since planning. This check catches that early, and the
        // no-overwrite move below catches it again.
        if (Path.Exists(destination))
        {
            throw new IOException("A file already exists at the displayed destination.");
        }

        // The leading dot and the random part keep this name apart from other calls. Keeping it in
        // the destination folder makes the final move a rename within one folder.
        var temporaryPath = Path.Combine(
            Path.GetDirectoryName(destination)!,
            $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.partial");
        try
        {
            await using (var input = new FileStream(
                source,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                // Both streams are closed at the end of this block, so the move below runs only
                // after the temporary file is released.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // A cancel that arrives after the copy has finished still stops the result from being
            // published.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, destination, overwrite: false);
            return destination;
        }
        catch
        {
            try
            {
                // This runs for any failure, including cancellation and a lost race at the move.
                // If the temporary file was never created, File.Delete finds nothing and does not
                // throw.
                File.Delete(temporaryPath);
            }
            catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException)
            {
                // The caller already has the original operation failure. The temporary name is unique.
            }

            // The original failure is rethrown unchanged, whether or not the cleanup succeeded.
            throw;
        }
    }
}
