/*
 * Carries a detected creation version, its confidence, a recommended install and two availability
 * flags.
 */
using BlendDock.Core.Versioning;

namespace BlendDock.Core.Models;

public sealed record VersionResolution(
    BlenderVersion? CreatedVersion,
    VersionMatchConfidence Confidence,
    BlenderInstall? RecommendedInstall,
    bool ExactInstallAvailable,
    bool FamilyInstallAvailable);
