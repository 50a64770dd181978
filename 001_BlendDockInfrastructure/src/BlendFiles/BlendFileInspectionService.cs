// TODO-SKELETON: the analysis itself comes with the file-analysis work.
using BlendDock.Core.Inspection;
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.BlendFiles;

public sealed class BlendFileInspectionService
{
    /// <summary>
    /// Identifies the file and the scanner Blender by path, size and write time, so a saved
    /// analysis is reused only while neither has changed.
    /// </summary>
    public BlendFileInspectionFingerprint CreateFingerprint(string filePath, BlenderInstall scanner)
    {
        var file = new FileInfo(Path.GetFullPath(filePath));
        var executable = new FileInfo(scanner.ExecutablePath);
        return new BlendFileInspectionFingerprint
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
}
