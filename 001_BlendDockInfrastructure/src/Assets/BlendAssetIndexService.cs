// TODO-SKELETON: IndexAsync comes with the asset-index work.
using BlendDock.Core.Assets;
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.Assets;

public sealed class BlendAssetIndexService
{
    /// <summary>
    /// Identifies the file and the scanner Blender by path, size and write time, so a saved index
    /// is reused only while neither has changed.
    /// </summary>
    public BlendAssetIndexFingerprint CreateFingerprint(string filePath, BlenderInstall scanner)
    {
        var file = new FileInfo(Path.GetFullPath(filePath));
        var executable = new FileInfo(scanner.ExecutablePath);
        return new BlendAssetIndexFingerprint
        {
            FilePath = file.FullName,
            FileSize = file.Length,
            FileLastWriteUtcTicks = file.LastWriteTimeUtc.Ticks,
            ScannerExecutablePath = executable.FullName,
            ScannerFileSize = executable.Exists ? executable.Length : 0,
            ScannerLastWriteUtcTicks = executable.Exists ? executable.LastWriteTimeUtc.Ticks : 0,
            ScannerVersion = scanner.Version.ToString(),
            ScannerBuildHash = scanner.BuildHash
        };
    }

    public Task<BlendAssetIndexSnapshot> IndexAsync(string filePath, BlenderInstall scanner, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
