/*
 * Lists twelve premium features as a plain enum, numbered in declaration order from zero, starting
 * at FileInspection.
 */
namespace BlendDock.Core.Licensing;

public enum PremiumFeature
{
    FileInspection,
    LinkedFilesCheck,
    ProjectHealth,
    FileHistory,
    AssetSearch,
    GlobalSearch,
    ViewportThumbnails,
    PreferredBlenderVersion,
    SharedLibraries,
    ProjectSetupTransfer,
    HandoffPackage,
    GitPackage
}
