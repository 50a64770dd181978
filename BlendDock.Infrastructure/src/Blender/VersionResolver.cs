/*
 * Chooses the Blender version a .blend file needs, and an install to open it with, from the file's
 * recorded build hash and format version. An install whose build hash matches comes first. Failing
 * that, a matching known release gives the exact version, plus any install of that version.
 * Otherwise only the format family is known, no exact version is claimed, and the newest install
 * in that family is suggested.
 */
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.Blender;

public sealed class VersionResolver
{
    public VersionResolution Resolve(
        BlendFileMetadata metadata,
        IReadOnlyCollection<BlenderInstall> installs,
        IReadOnlyCollection<ReleaseArtifact>? releases = null)
    {
        var hash = metadata.BuildHash;
        var install = string.IsNullOrWhiteSpace(hash) ? null : installs.FirstOrDefault(install => HashMatches(hash, install.BuildHash));
        var exactRelease = string.IsNullOrWhiteSpace(hash) ? null : releases?.FirstOrDefault(release => HashMatches(hash, release.BuildHash));
        if (install is not null)
        {
            return new VersionResolution(install.Version, VersionMatchConfidence.ExactBuildHash, install, true, true);
        }

        if (exactRelease is not null)
        {
            var localMatch = installs.FirstOrDefault(candidate => candidate.Version == exactRelease.Version);
            return new VersionResolution(exactRelease.Version, VersionMatchConfidence.ExactBuildHash, localMatch, localMatch is not null, installs.Any(candidate => candidate.Version.Family == exactRelease.Version.Family));
        }

        var family = metadata.FormatVersion.Family;
        var familyInstalls = installs.Where(install => install.Version.Family == family).OrderByDescending(static install => install.Version).ToList();
        return new VersionResolution(null, VersionMatchConfidence.MajorMinorOnly, familyInstalls.FirstOrDefault(), ExactInstallAvailable: false, FamilyInstallAvailable: familyInstalls.Count > 0);
    }

    /// <summary>
    /// Two hashes match when both have at least 7 characters and one is a case-insensitive prefix
    /// of the other. So "a1b2c3d" matches "A1B2C3D4E5", but a 6-character hash never matches.
    /// </summary>
    public static bool HashMatches(string? left, string? right) =>
        left?.Length >= 7 && right?.Length >= 7 &&
        (left.StartsWith(right, StringComparison.OrdinalIgnoreCase) || right.StartsWith(left, StringComparison.OrdinalIgnoreCase));
}
