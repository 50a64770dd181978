/*
 * Turns a Blender download URI into a ReleaseArtifact by matching its unescaped file name against
 * two Windows naming patterns. Daily-style names are tried first and also supply a channel and
 * commit hash. Archive-style names are always treated as Stable and point at a checksum file in
 * the same folder. A name matching neither pattern returns false with a null artifact.
 */
using System.Text.RegularExpressions;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;

namespace BlendDock.Infrastructure.Catalog;

public sealed partial class ReleaseArtifactParser
{
    public bool TryParse(Uri downloadUri, out ReleaseArtifact? artifact)
    {
        artifact = null;
        // Relative URIs are rejected up front because reading AbsolutePath on them throws.
        if (!downloadUri.IsAbsoluteUri) return false;
        // Unescaping turns "%2B" back into '+', which the daily pattern needs to separate channel
        // from branch.
        string fileName = Uri.UnescapeDataString(Path.GetFileName(downloadUri.AbsolutePath));

        Match daily = DailyPattern().Match(fileName);
        if (daily.Success)
        {
            BlenderVersion version = BlenderVersion.Parse(daily.Groups["version"].Value);
            // Channel labels outside the known set fall back to Custom instead of failing.
            BuildChannel channel = ParseChannel(daily.Groups["channel"].Value);
            CpuArchitecture architecture = ParseArchitecture(daily.Groups["arch"].Value);
            PackageKind package = ParsePackage(daily.Groups["package"].Value);
            // The checksum sits beside the download, e.g. ".../x.zip" gives ".../x.zip.sha256".
            Uri hashUri = new(downloadUri.AbsoluteUri + ".sha256");
            // The hash is lowercased because IgnoreCase lets uppercase hex through the pattern.
            artifact = new ReleaseArtifact(version, channel, architecture, package, downloadUri, hashUri, daily.Groups["hash"].Value.ToLowerInvariant());
            return true;
        }

        Match archive = ArchivePattern().Match(fileName);
        if (!archive.Success) return false;
        BlenderVersion archiveVersion = BlenderVersion.Parse(archive.Groups["version"].Value);
        CpuArchitecture archiveArchitecture = ParseArchitecture(archive.Groups["arch"].Value);
        PackageKind archivePackage = ParsePackage(archive.Groups["package"].Value);
        // Resolving against the download URI replaces its file name, keeping the same folder.
        Uri archiveHashUri = new(downloadUri, $"blender-{archiveVersion}.sha256");
        artifact = new ReleaseArtifact(archiveVersion, BuildChannel.Stable, archiveArchitecture, archivePackage, downloadUri, archiveHashUri);
        return true;
    }

    private static BuildChannel ParseChannel(string value) => value.ToLowerInvariant() switch
    {
        "stable" => BuildChannel.Stable,
        "lts" => BuildChannel.Lts,
        "beta" => BuildChannel.Beta,
        "candidate" or "rc" or "release-candidate" => BuildChannel.ReleaseCandidate,
        "alpha" or "experimental" => BuildChannel.Experimental,
        "daily" => BuildChannel.Daily,
        _ => BuildChannel.Custom
    };

    /// <summary>
    /// Daily names spell it "amd64" and archive names "x64"; both map to X64.
    /// </summary>
    private static CpuArchitecture ParseArchitecture(string value) => value.ToLowerInvariant() switch
    {
        "amd64" or "x64" => CpuArchitecture.X64,
        "arm64" => CpuArchitecture.Arm64,
        _ => CpuArchitecture.Unknown
    };

    private static PackageKind ParsePackage(string value) => value.ToLowerInvariant() switch
    {
        "zip" => PackageKind.Zip,
        "msi" => PackageKind.Msi,
        "msix" => PackageKind.Msix,
        _ => throw new InvalidDataException("Unsupported Blender package type.")
    };

    /// <summary>
    /// For example "blender-4.3.0-alpha+main.1a2b3c4-windows.amd64-release.zip" yields version
    /// 4.3.0, channel alpha (Experimental), hash 1a2b3c4 and X64.
    /// </summary>
    [GeneratedRegex(@"^blender-(?<version>\d+\.\d+\.\d+)-(?<channel>[a-z-]+)\+[^.]+\.(?<hash>[0-9a-f]{7,40})-windows\.(?<arch>amd64|arm64)-release\.(?<package>zip|msi|msix)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DailyPattern();

    [GeneratedRegex(@"^blender-(?<version>\d+\.\d+\.\d+)-windows-(?<arch>x64|arm64)\.(?<package>zip|msi|msix)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ArchivePattern();
}
