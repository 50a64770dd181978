/*
 * Nested helper classes of MainWindow, each holding a few values in public fields that the caller
 * fills in before using its methods. Most methods are one-argument tests that compare a
 * candidate's Guid Id, or a file path ignoring case, against the stored value, which lets them
 * serve as predicate delegates. The rest build or rewrite records: new ProjectFileEntry,
 * FavoriteItem and VersionOption values, or PreviewFile copies made with `with` for expanding or
 * dissolving a manual group. A few keep a MainWindow reference in `owner` and read its selection,
 * pending action or controls, so they see that window state as it is at call time.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using BlendDock.Core.History;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Downloads;
using BlendDock.Infrastructure.Processes;
using BlendDock.Infrastructure.Projects;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    private sealed partial class FileIdMatcher
    {
        /// <summary>
        /// Compared by MatchesFile. It is kept apart from historyFileId so that one instance can
        /// pick out two different entries in the same list.
        /// </summary>
        public Guid fileId;

        public Guid historyFileId;

        internal bool MatchesFile(ProjectFileEntry candidate)
        {
            return candidate.Id == fileId;
        }

        internal bool MatchesHistoryFile(ProjectFileEntry candidate)
        {
            return candidate.Id == historyFileId;
        }
    }

    private sealed class HistoryFileMatcher
    {
        /// <summary>
        /// Must be assigned before MatchesHistoryEntry runs. A history entry matches when its
        /// FileId equals this entry's Id.
        /// </summary>
        public ProjectFileEntry historyFile;

        internal bool MatchesHistoryEntry(FileHistoryEntry candidate)
        {
            return candidate.FileId == historyFile.Id;
        }
    }

    /// <summary>
    /// One Guid is tested against both the ProjectGroup and the PreviewProject kinds of project, so
    /// both lookups find the item with the same Id.
    /// </summary>
    private sealed class ProjectIdMatcher
    {
        public Guid projectId;

        internal bool MatchesProject(ProjectGroup candidate)
        {
            return candidate.Id == projectId;
        }

        internal bool MatchesPreviewProject(PreviewProject candidate)
        {
            return candidate.Id == projectId;
        }
    }

    private sealed class ProjectGroupMatcher
    {
        public Guid projectId;

        public Guid groupId;

        internal bool MatchesProject(ProjectGroup candidate)
        {
            return candidate.Id == projectId;
        }

        internal bool MatchesGroup(ProjectFileGroup candidate)
        {
            return candidate.Id == groupId;
        }
    }

    private sealed class AnalysisRequestMatcher
    {
        /// <summary>
        /// Gives a two-step lookup: MatchesProject compares against request.ProjectId and
        /// MatchesFile against request.FileId. The request must be set before either is called.
        /// </summary>
        public InspectorAnalysisRequest request;

        internal bool MatchesProject(ProjectGroup project)
        {
            return project.Id == request.ProjectId;
        }

        internal bool MatchesFile(ProjectFileEntry candidate)
        {
            return candidate.Id == request.FileId;
        }
    }

    private sealed class ProjectFileMatcher
    {
        public Guid projectId;

        public Guid fileId;

        internal bool MatchesProject(ProjectGroup candidate)
        {
            return candidate.Id == projectId;
        }

        internal bool MatchesFile(ProjectFileEntry candidate)
        {
            return candidate.Id == fileId;
        }
    }

    private sealed class ProjectFileLookup
    {
        public Guid projectId;

        public Guid fileId;

        internal bool MatchesProject(ProjectGroup project)
        {
            return project.Id == projectId;
        }

        internal bool MatchesFile(ProjectFileEntry candidate)
        {
            return candidate.Id == fileId;
        }
    }

    /// <summary>
    /// Header rows carry the group's ManualGroupId as well, so they are tested first and excluded.
    /// For group G, a header with id G gives false and an ordinary row with id G gives true.
    /// </summary>
    private sealed class GroupMemberFilter
    {
        public Guid groupId;

        internal bool IsGroupMember(PreviewFile file)
        {
            if (!file.IsManualGroupHeader) {
                return file.ManualGroupId == this.groupId;
            }
            return false;
        }
    }

    private sealed class NewerVersionFilter
    {
        /// <summary>
        /// Holds the earlier version text per key. It must be non-null before IsNewer is called.
        /// </summary>
        public Dictionary<string, string> previous;

        /// <summary>
        /// A key missing from previous, or with an earlier value that does not parse, counts as
        /// newer. Otherwise the new value goes through Parse, not TryParse, and must beat the old
        /// one: two equal versions compare as 0 and give false.
        /// </summary>
        internal bool IsNewer(KeyValuePair<string, string> pair)
        {
            if (this.previous.TryGetValue(pair.Key, out var value) && BlenderVersion.TryParse(value, out var oldVersion))
                return BlenderVersion.Parse(pair.Value).CompareTo(oldVersion) > 0;
            return true;
        }
    }

    private sealed class StableFamilyFilter
    {
        public BlenderVersion family;

        /// <summary>
        /// Only Stable-channel artifacts pass. Among those, the artifact's Version.Family must
        /// equal family.Family, so other builds of the same family are rejected.
        /// </summary>
        internal bool IsStableInFamily(ReleaseArtifact artifact)
        {
            if (artifact.Channel == BuildChannel.Stable)
                return artifact.Version.Family == this.family.Family;
            return false;
        }
    }

    private sealed class SampleFileFactory
    {
        public Guid groupId;

        /// <summary>
        /// Turns an (id, file name) tuple into an entry under a fixed folder. Every entry it makes
        /// lands in groupId and gets created version 4.5.3 with an empty suffix.
        /// </summary>
        internal ProjectFileEntry CreateEntry((Guid, string) file)
        {
            return new ProjectFileEntry {
                Id = file.Item1,
                FilePath = "D:\\Projects\\Solstice\\" + file.Item2,
                ManualGroupId = this.groupId,
                ResolvedCreatedVersion = new BlenderVersion(4, 5, 3, "")
            };
        }
    }

    /// <summary>
    /// Carries the ids of both projects and of the group, so a caller can find the source, the
    /// target and the group with one object.
    /// </summary>
    private sealed class GroupMoveMatcher
    {
        public Guid sourceProjectId;

        public Guid targetProjectId;

        public Guid groupId;

        internal bool IsSourceProject(ProjectGroup project)
        {
            return project.Id == this.sourceProjectId;
        }

        internal bool IsTargetProject(ProjectGroup project)
        {
            return project.Id == this.targetProjectId;
        }

        internal bool IsGroup(ProjectFileGroup candidate)
        {
            return candidate.Id == this.groupId;
        }
    }

    private sealed class SelectedFileFocus
    {
        public Guid selectedId;

        /// <summary>
        /// Can be null. In that case IsSelectedGroup compares the group's Id with a null value and
        /// gives false.
        /// </summary>
        public ProjectFileEntry? selectedEntry;
        public MainWindow owner;

        internal bool IsSelectedFile(ProjectFileEntry file)
        {
            return file.Id == this.selectedId;
        }

        internal bool IsSelectedGroup(ProjectFileGroup group)
        {
            return group.Id == this.selectedEntry?.ManualGroupId;
        }

        internal bool IsSelectedPreview(PreviewFile file)
        {
            return file.Id == this.selectedId;
        }

        /// <summary>
        /// Stops the smooth scroll first, then forces a layout pass so the row containers exist
        /// before they are searched. If no row holds the selected file, focus moves to the search
        /// box. Otherwise the row is centered, then given logical and keyboard focus.
        /// </summary>
        internal void FocusSelectedRow()
        {
            owner.StopSmoothProjectScroll();
            this.owner.ProjectFilesList.UpdateLayout();
            Border? border = this.owner.GetProjectFileRows().FirstOrDefault(IsSelectedRow);
            if (border == null) {
                this.owner.FileSearch.Focus();
                return;
            }
            CenterRowInScrollViewer(border, this.owner.ProjectFilesScrollViewer);
            border.Focus();
            Keyboard.Focus(border);
        }

        internal bool IsSelectedRow(Border candidate)
        {
            // A row matches only when its DataContext is a PreviewFile with the selected Id. Rows
            // bound to other data never match.
            return candidate.DataContext is PreviewFile previewFile && previewFile.Id == this.selectedId;
        }
    }

    private sealed class GroupExpander
    {
        public Guid groupId;

        /// <summary>
        /// The opposite of GroupMemberFilter: only the header row of the group passes, and member
        /// rows are skipped.
        /// </summary>
        internal bool IsGroupHeader(PreviewFile file)
        {
            if (file.IsManualGroupHeader) {
                return file.ManualGroupId == this.groupId;
            }
            return false;
        }

        /// <summary>
        /// Rows outside the group come back unchanged. Header and members are all marked expanded
        /// and visible, but only the header's Status becomes "Expanded"; member rows keep their
        /// Status.
        /// </summary>
        internal PreviewFile Expand(PreviewFile file)
        {
            if (file.ManualGroupId != this.groupId)
                return file;
            return file with {
                IsManualGroupExpanded = true,
                IsManualGroupVisible = true,
                Status = file.IsManualGroupHeader ? "Expanded" : file.Status
            };
        }
    }

    private sealed class FileGroupMatcher
    {
        public Guid groupId;

        internal bool IsGroup(ProjectFileGroup candidate)
        {
            return candidate.Id == this.groupId;
        }
    }

    private sealed class ProjectNameConflictCheck
    {
        public string name;
        public MainWindow owner;

        /// <summary>
        /// Names are compared ignoring case. While a rename is pending, the project being renamed
        /// does not clash with itself, so renaming "Forest" to "forest" is allowed. When no project
        /// is selected, its Id reads as null, so every same-named project counts as taken.
        /// </summary>
        internal bool IsNameTaken(ProjectGroup project)
        {
            if (project.Name.Equals(this.name, StringComparison.OrdinalIgnoreCase)) {
                if (this.owner.pendingProjectAction == PendingProjectAction.RenameProject) {
                    return project.Id != this.owner.selectedProject?.Id;
                }
                return true;
            }
            return false;
        }

        internal bool IsActiveMenuFile(ProjectFileEntry candidate)
        {
            // Reads activeFileMenuId from the window at call time, not a copy taken when the
            // object was built.
            return candidate.Id == this.owner.activeFileMenuId;
        }
    }

    private sealed class PreviewFileBuilder
    {
        public MainWindow owner;
        public ProjectGroup project;
        public Func<ProjectFileGroup, bool>? emptyGroupFilter;

        /// <summary>
        /// The preview is built using the project's preferred Blender version. IsSelected is then
        /// set from the window's current selected ids.
        /// </summary>
        internal PreviewFile ToSelectablePreview(ProjectFileEntry file)
        {
            return owner.ToPreviewFile(file, this.project.PreferredBlenderVersion) with {
                IsSelected = owner.selectedFileIds.Contains(file.Id)
            };
        }

        /// <summary>
        /// True when no file in the project points at the group. A project with no files makes
        /// every group count as empty.
        /// </summary>
        internal bool IsEmptyGroup(ProjectFileGroup group)
        {
            return project.Files.All(file => file.ManualGroupId != group.Id);
        }
    }

    private sealed class SelectedVersionMatcher
    {
        public BlenderVersion selectedVersion;

        internal bool MatchesVersion(BlenderInstall candidate)
        {
            return candidate.Version == this.selectedVersion;
        }
    }

    private sealed class VersionOptionFactory
    {
        public string originalVersion;

        /// <summary>
        /// Flags the option whose text equals originalVersion ignoring case. For an original of
        /// "4.2", the value "4.2" is marked and every other value is not.
        /// </summary>
        internal VersionOption CreateOption(string value)
        {
            return new VersionOption(value, value.Equals(this.originalVersion, StringComparison.OrdinalIgnoreCase));
        }
    }

    private sealed class FileActionContext
    {
        public PreviewFile file;

        public IReadOnlyList<Guid> actionIds;

        /// <summary>
        /// May be null. IsEntryGroup then gives false for every group.
        /// </summary>
        public ProjectFileEntry? entry;

        internal bool MatchesFile(ProjectFileEntry candidate)
        {
            return candidate.Id == this.file.Id;
        }

        /// <summary>
        /// Finds the manual group that holds the entry, if any.
        /// </summary>
        internal bool IsEntryGroup(ProjectFileGroup group)
        {
            return group.Id == this.entry?.ManualGroupId;
        }
    }

    private sealed class PreviewEntryMatcher
    {
        public PreviewFile preview;

        internal bool MatchesPreview(ProjectFileEntry candidate)
        {
            return candidate.Id == this.preview.Id;
        }
    }

    private sealed class PreviewEntryLookup
    {
        public PreviewFile preview;

        internal bool MatchesPreview(ProjectFileEntry candidate)
        {
            return candidate.Id == this.preview.Id;
        }
    }

    private sealed class PreviewGroupMatcher
    {
        public PreviewFile preview;

        internal bool MatchesPreview(ProjectFileGroup candidate)
        {
            return candidate.Id == this.preview.Id;
        }
    }

    private sealed class PreviewEntryFinder
    {
        public PreviewFile preview;

        internal bool MatchesPreview(ProjectFileEntry candidate)
        {
            return candidate.Id == this.preview.Id;
        }
    }

    private sealed class LaunchStateMatcher
    {
        /// <summary>
        /// Only the key is used: a file matches when its Id equals the Guid the launch state is
        /// stored under.
        /// </summary>
        public KeyValuePair<Guid, ProjectLaunchState> pair;

        internal bool MatchesKey(ProjectFileEntry candidate)
        {
            return candidate.Id == this.pair.Key;
        }
    }

    private sealed class SessionChangeMatcher
    {
        /// <summary>
        /// The methods test against either CurrentFilePath or PreviousFilePath. Each comparison
        /// ignores case, so one file written with different capitals still matches.
        /// </summary>
        public BlenderFileSessionChange change;

        /// <summary>
        /// Tests whether any file in the project has the current path. The file-level methods below
        /// then pick out that file.
        /// </summary>
        internal bool HasCurrentFile(ProjectGroup project)
        {
            return project.Files.Any(file => string.Equals(file.FilePath, change.CurrentFilePath, StringComparison.OrdinalIgnoreCase));
        }

        internal bool IsCurrentFile(ProjectFileEntry file)
        {
            return string.Equals(file.FilePath, change.CurrentFilePath, StringComparison.OrdinalIgnoreCase);
        }

        internal bool HasCurrentFileAfterChange(ProjectGroup project)
        {
            return project.Files.Any(file => string.Equals(file.FilePath, change.CurrentFilePath, StringComparison.OrdinalIgnoreCase));
        }

        internal bool IsCurrentFileAfterChange(ProjectFileEntry file)
        {
            return string.Equals(file.FilePath, change.CurrentFilePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same test against the path the file had before the change.
        /// </summary>
        internal bool HasPreviousFile(ProjectGroup project)
        {
            return project.Files.Any(file => string.Equals(file.FilePath, change.PreviousFilePath, StringComparison.OrdinalIgnoreCase));
        }

        internal bool IsPreviousFile(ProjectFileEntry file)
        {
            return string.Equals(file.FilePath, change.PreviousFilePath, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsPreviousFileEntry(ProjectFileEntry file)
        {
            return string.Equals(file.FilePath, change.PreviousFilePath, StringComparison.OrdinalIgnoreCase);
        }

        internal bool CandidateHasCurrentFile(ProjectGroup candidate)
        {
            return candidate.Files.Any(file => string.Equals(file.FilePath, change.CurrentFilePath, StringComparison.OrdinalIgnoreCase));
        }

        internal bool CandidateFileIsCurrent(ProjectFileEntry file)
        {
            return string.Equals(file.FilePath, change.CurrentFilePath, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsCurrentFileEntry(ProjectFileEntry file)
        {
            return string.Equals(file.FilePath, change.CurrentFilePath, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class TrackedFileChangeMatcher
    {
        /// <summary>
        /// The project is matched by Guid, while the file inside it is matched by path, ignoring
        /// case, since the event identifies the file by FilePath.
        /// </summary>
        public TrackedBlendFileChangedEventArgs changed;

        internal bool MatchesProject(ProjectGroup candidate)
        {
            return candidate.Id == this.changed.ProjectId;
        }

        internal bool MatchesFilePath(ProjectFileEntry candidate)
        {
            return string.Equals(candidate.FilePath, this.changed.FilePath, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class PreviewFileEntryMatcher
    {
        public PreviewFile preview;

        internal bool MatchesPreview(ProjectFileEntry candidate)
        {
            return candidate.Id == this.preview.Id;
        }
    }

    private sealed class FavoriteFileFactory
    {
        public ProjectGroup project;

        internal FavoriteItem CreateFavorite(ProjectFileEntry file)
        {
            // The version text falls back in order: the resolved created version, then the
            // metadata format text, then "Unknown".
            string version = file.ResolvedCreatedVersion?.ToString() ?? file.Metadata?.FormatVersionText ?? "Unknown";
            // The subtitle joins project name and version. For a project "Solstice" and version
            // "4.5.3" it reads "Solstice  |  4.5.3".
            return FavoriteItem.File(this.project.Id, file.Id, file.Name, this.project.Name + "  |  " + version);
        }
    }

    private sealed class FavoriteItemMatcher
    {
        /// <summary>
        /// The item's ProjectId is matched against both preview and real projects, and its FileId
        /// against files.
        /// </summary>
        public FavoriteItem item;

        internal bool MatchesPreviewProject(PreviewProject project)
        {
            return project.Id == this.item.ProjectId;
        }

        internal bool MatchesProject(ProjectGroup candidate)
        {
            return candidate.Id == this.item.ProjectId;
        }

        internal bool MatchesFile(ProjectFileEntry candidate)
        {
            return candidate.Id == this.item.FileId;
        }
    }

    private sealed class InstallVersionMatcher
    {
        public BlenderVersion version;

        internal bool MatchesVersion(BlenderInstall candidate)
        {
            return candidate.Version == this.version;
        }
    }

    private sealed class PreviewProjectMatcher
    {
        public ProjectGroup project;

        internal bool MatchesProject(PreviewProject candidate)
        {
            return candidate.Id == this.project.Id;
        }
    }

    private sealed class GroupFileFilter
    {
        public Guid groupId;

        internal bool IsInGroup(ProjectFileEntry file)
        {
            return file.ManualGroupId == this.groupId;
        }
    }

    private sealed class GroupDissolver
    {
        public Guid groupId;
        public PreviewFile header;

        /// <summary>
        /// Members only, never the header row, even though the header shares the group id.
        /// </summary>
        internal bool IsGroupMember(PreviewFile file)
        {
            if (!file.IsManualGroupHeader) {
                return file.ManualGroupId == this.groupId;
            }
            return false;
        }

        /// <summary>
        /// Drops the header row by Id, so it can be removed from the list while the members stay.
        /// </summary>
        internal bool IsNotHeader(PreviewFile file)
        {
            return file.Id != this.header.Id;
        }

        /// <summary>
        /// Rows outside the group come back unchanged. Former members lose their group id and
        /// first/last flags, become collapsed, and stay visible so they still show once the group
        /// is gone.
        /// </summary>
        internal PreviewFile Ungroup(PreviewFile file)
        {
            if (file.ManualGroupId != this.groupId)
                return file;
            return file with { ManualGroupId = null, IsManualGroupExpanded = false, IsManualGroupVisible = true,
                IsFirstManualGroupMember = false, IsLastManualGroupMember = false };
        }
    }

    private sealed class GroupHeaderFilter
    {
        public bool incremental;

        internal bool IsMatchingHeader(PreviewFile file)
        {
            // A row passes only if it is a header and its incremental flag equals the field.
            // Ordinary rows never pass, whatever their flag.
            return file.IsManualGroupHeader && file.IsIncrementalGroupHeader == this.incremental;
        }
    }
}
