/*
 * Declares the shared model enums for file status, CPU architecture, build channels, package and
 * uninstall kinds, version-match confidence and sorting. No member sets an explicit value, so each
 * default value is the enum's first member, such as Ready or Unknown.
 */
namespace BlendDock.Core.Models;

public enum ProjectFileStatus { Ready, FileMissing, UnreadableFile, ExactVersionMissing, VersionFamilyMissing, ExactPatchUnknown, AlreadyOpen }
public enum CpuArchitecture { Unknown, X64, Arm64 }
public enum BuildChannel { Stable, Lts, Beta, ReleaseCandidate, Daily, Experimental, Custom }
public enum PackageKind { Zip, Msi, Msix }
public enum VersionMatchConfidence { Unknown, MajorMinorOnly, ExactVersion, ExactBuildHash }
public enum UninstallKind { NotAvailable, ManagedReversible, RegisteredExternal }
public enum ProjectSortField { Name, Modified, BlenderVersion, Status, Favorite }
public enum ProjectGroupSortField { LatestEdit, Name, Created }
public enum SortDirection { Ascending, Descending }
