/*
 * Describes one downloadable build; FileName takes the last segment of DownloadUri's path and
 * unescapes it, so "a%20b.zip" gives "a b.zip".
 */
using BlendDock.Core.Versioning;

namespace BlendDock.Core.Models;

public sealed record ReleaseArtifact(
    BlenderVersion Version,
    BuildChannel Channel,
    CpuArchitecture Architecture,
    PackageKind PackageKind,
    Uri DownloadUri,
    Uri ChecksumUri,
    string BuildHash = "",
    DateTimeOffset? PublishedUtc = null)
{
    public string FileName => Uri.UnescapeDataString(Path.GetFileName(DownloadUri.AbsolutePath));
}
