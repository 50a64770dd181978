/*
 * Gathers basic facts about a file for display: its resolved path, whether it exists, its size and
 * whether one byte can be read. The blocking file-system work runs on the thread pool. I/O and
 * permission errors are absorbed, leaving the size or readability unset instead of failing.
 */
namespace BlendDock.Infrastructure.BlendFiles;

public sealed record FileInspectorMetadata(
    string FullPath,
    long? SizeBytes,
    bool Exists,
    bool IsReadable);

public sealed class FileInspectorMetadataService
{
    public Task<FileInspectorMetadata> InspectAsync(
        string filePath,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Inspect(filePath, cancellationToken), cancellationToken);

    private static FileInspectorMetadata Inspect(string filePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = Path.GetFullPath(filePath);
        // File.Exists is false for directories and for paths the caller cannot check, so those are
        // reported as missing.
        if (!File.Exists(fullPath))
        {
            return new FileInspectorMetadata(
                fullPath,
                SizeBytes: null,
                Exists: false,
                IsReadable: false);
        }

        long? sizeBytes = null;
        var readable = false;
        try
        {
            // The size is read before opening, so a file that exists but refuses reading still
            // reports its size, with IsReadable false.
            sizeBytes = new FileInfo(fullPath).Length;
            using var stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 1,
                options: FileOptions.SequentialScan);
            // Reading a single byte proves read access; an empty file returns -1 here and is
            // reported as not readable.
            readable = stream.ReadByte() >= 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Listing metadata is informational and must not make the main UI fail.
        }

        return new FileInspectorMetadata(fullPath, sizeBytes, Exists: true, readable);
    }
}
