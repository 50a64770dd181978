/*
 * Chooses the Blender install used to scan a project file. The target version is the resolved
 * created version, then the metadata format version, then the user override; an exact match wins.
 * Otherwise it returns the highest version in the same family, preferring managed installs on
 * ties, or null when none match.
 */
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.Assets;

public static class BlendAssetScannerResolver
{
    public static BlenderInstall? Resolve(ProjectFileEntry file, IReadOnlyList<BlenderInstall> installs)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(installs);

        var targetVersion = file.ResolvedCreatedVersion ?? file.Metadata?.FormatVersion ?? file.SelectedVersionOverride;
        if (targetVersion is { } version)
        {
            // If several installs share that exact version, the first in the caller's list order
            // is taken.
            var exact = installs.FirstOrDefault(install => install.Version == version);
            if (exact is not null)
            {
                return exact;
            }
        }

        var family = targetVersion?.Family ?? file.Metadata?.FormatVersion.Family;
        return installs
            .Where(install => string.Equals(install.Version.Family, family, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(install => install.Version)
            .ThenByDescending(install => install.IsManaged)
            .FirstOrDefault();
    }
}
