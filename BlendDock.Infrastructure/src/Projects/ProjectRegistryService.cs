/*
 * Keeps the persisted registry of project groups: each group holds registered .blend file entries,
 * manual and automatic file groups, shared library mappings and history "current" selections.
 * Callers load the document once through LoadAsync, which upgrades the schema and repairs nulls
 * and dangling references, then pass that same in-memory document to each mutator. Each mutator
 * changes the document in place and finishes by saving through the atomic JSON store.
 * RefreshFileCoreAsync fills each entry's metadata, resolved version and status. After any change
 * to files, paths or flags, ReconcileIncrementalFamilies rebuilds the automatic incremental-save
 * groups and prunes stale history links and current ids. Several mutators take snapshots first and
 * undo their in-memory changes if the save throws.
 */
using System.Security.Cryptography;
using BlendDock.Core.History;
using BlendDock.Core.Models;
using BlendDock.Core.Studio;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Blender;
using BlendDock.Infrastructure.BlendFiles;
using BlendDock.Infrastructure.Persistence;

namespace BlendDock.Infrastructure.Projects;

public sealed class ProjectRegistryService
{
    /// <summary>
    /// Cap on the number of directories popped during a folder import walk. When it is reached, any
    /// directories still on the stack are skipped without an error, so a very large tree yields a
    /// partial list of files.
    /// </summary>
    private const int MaximumImportDirectories = 20000;
    /// <summary>
    /// Schema number stamped on every save. Documents with a higher number are rejected by both
    /// LoadAsync and SaveAsync; lower numbers are upgraded on load.
    /// </summary>
    private const int CurrentSchemaVersion = 9;

    private readonly AtomicJsonStore<ProjectRegistryDocument> store;
    private readonly BlendFileMetadataReader metadataReader;
    private readonly VersionResolver versionResolver;

    /// <summary>
    /// Returns the current project maximum, or null for no limit. EnsureCanAddProject invokes it on
    /// every check, so the limit can change between calls without rebuilding the service.
    /// </summary>
    public Func<int?> ProjectLimit { get; set; } = () => null;
    /// <summary>
    /// Passes through the store's value unchanged.
    /// </summary>
    public string DamagedCopyPath => store.DamagedCopyPath;

    public ProjectRegistryService(
        AtomicJsonStore<ProjectRegistryDocument> store,
        BlendFileMetadataReader metadataReader,
        VersionResolver versionResolver)
    {
        this.store = store;
        this.metadataReader = metadataReader;
        this.versionResolver = versionResolver;
    }

    /// <summary>
    /// Throws ProjectLimitReachedException once the count has reached a set limit. With a limit of
    /// 3, a document holding 3 projects is refused and one holding 2 passes. A limit of 0 refuses
    /// every add.
    /// </summary>
    public void EnsureCanAddProject(ProjectRegistryDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (ProjectLimit() is { } limit && document.Projects.Count >= limit)
        {
            throw new ProjectLimitReachedException(limit);
        }
    }

    /// <summary>
    /// Returns the stored document after upgrading and repairing it in memory, and writes it back
    /// only when a repair or upgrade actually happened.
    /// </summary>
    public async Task<ProjectRegistryDocument> LoadAsync(CancellationToken cancellationToken = default)
    {
        var document = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        // The newer schema is refused before any repair, so the repair-and-save path below never
        // rewrites a document that carries a higher schema number.
        if (document.SchemaVersion > CurrentSchemaVersion)
        {
            throw new InvalidDataException($"Project schema {document.SchemaVersion} is newer than this BlenDock version supports.");
        }

        // Any older schema marks the document as changed, so an upgrade is written back even when
        // no other repair applies.
        var changed = document.SchemaVersion < CurrentSchemaVersion;
        document.SchemaVersion = CurrentSchemaVersion;
        // Null collections, here and on each project, are replaced with empty ones. This lets
        // every later step and every mutator iterate them without null checks.
        if (document.Projects is null) { document.Projects = new List<ProjectGroup>(); changed = true; }
        foreach (var project in document.Projects)
        {
            // Entries that have no provider id are assigned the classic provider.
            if (string.IsNullOrWhiteSpace(project.ProviderId)) { project.ProviderId = ProjectProviderIds.Classic; changed = true; }
            if (project.Files is null) { project.Files = new List<ProjectFileEntry>(); changed = true; }
            if (project.FileGroups is null) { project.FileGroups = new List<ProjectFileGroup>(); changed = true; }
            if (project.FileHistoryCurrentIds is null) { project.FileHistoryCurrentIds = new Dictionary<string, Guid>(); changed = true; }
            if (project.SharedLibraries is null) { project.SharedLibraries = new List<ProjectLibraryMapping>(); changed = true; }
        }

        // A project with no folder takes the directory of its first file whose path has a
        // directory part, made absolute. For files "C:\a\x.blend" and "C:\b\y.blend" the folder
        // becomes "C:\a". A project with no such file keeps an empty folder.
        foreach (var project in document.Projects.Where(project => string.IsNullOrWhiteSpace(project.FolderPath)))
        {
            var folder = project.Files.Select(file => Path.GetDirectoryName(file.FilePath)).FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
            if (folder is not null)
            {
                project.FolderPath = Path.GetFullPath(folder);
                changed = true;
            }
        }

        foreach (var project in document.Projects)
        {
            // Stored initials are repaired instead of rejected. For example, " ab " becomes "AB",
            // "abc" is cut to "AB", and "A-" becomes empty.
            var initials = NormalizePersistedCustomInitials(project.CustomInitials);
            if (!string.Equals(project.CustomInitials, initials, StringComparison.Ordinal))
            {
                project.CustomInitials = initials;
                changed = true;
            }
            // Any file that points at a group id no longer present in the project loses its manual
            // group assignment.
            var groupIds = project.FileGroups.Select(group => group.Id).ToHashSet();
            foreach (var file in project.Files.Where(file => file.ManualGroupId is { } groupId && !groupIds.Contains(groupId)))
            {
                file.ManualGroupId = null;
                changed = true;
            }
            // The return value of the family rebuild joins the change flag, so a group created,
            // merged or deleted there also triggers the save.
            changed |= ReconcileIncrementalFamilies(project);
        }

        // A plain load of a document that is already current performs no write.
        if (changed)
        {
            await SaveAsync(document, cancellationToken).ConfigureAwait(false);
        }

        return document;
    }

    /// <summary>
    /// Every save path funnels through here. Stamping the current schema means a freshly built
    /// document, or one loaded at an older version, is written at the current version.
    /// </summary>
    public Task SaveAsync(ProjectRegistryDocument document, CancellationToken cancellationToken = default)
    {
        if (document.SchemaVersion > CurrentSchemaVersion)
        {
            throw new InvalidDataException($"Project schema {document.SchemaVersion} is newer than this BlenDock version supports.");
        }

        document.SchemaVersion = CurrentSchemaVersion;
        return store.SaveAsync(document, cancellationToken);
    }

    /// <summary>
    /// The name is validated before the limit check, so a blank name throws ArgumentException even
    /// when the limit has been reached. The project is appended to the in-memory list before the
    /// save is awaited.
    /// </summary>
    public async Task<ProjectGroup> AddProjectAsync(ProjectRegistryDocument document, string name, string customInitials = "", CancellationToken cancellationToken = default)
    {
        var normalizedName = RequireName(name);
        EnsureCanAddProject(document);
        var project = new ProjectGroup { Name = normalizedName, CustomInitials = NormalizeCustomInitials(customInitials) };
        document.Projects.Add(project);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
        return project;
    }

    /// <summary>
    /// Scans the folder and all its subfolders for .blend files, sorts the paths ignoring case,
    /// then reads each file before grouping incremental families and saving. The project joins the
    /// document only after every file has been read, so a cancellation or an unhandled exception
    /// during the reads leaves the document's project list unchanged.
    /// </summary>
    public async Task<ProjectGroup> ImportFolderAsync(
        ProjectRegistryDocument document,
        string name,
        string folderPath,
        IReadOnlyCollection<BlenderInstall> installs,
        IReadOnlyCollection<ReleaseArtifact>? releases = null,
        string customInitials = "",
        CancellationToken cancellationToken = default)
    {
        EnsureCanAddProject(document);
        var fullPath = Path.GetFullPath(folderPath);
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException("The selected project folder no longer exists.");
        }

        // ToList drains the lazy walker here, so the directory walk, its directory cap and its
        // cancellation checks all finish before any file is read.
        var paths = EnumerateBlendFiles(fullPath, cancellationToken).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
        // An empty scan throws InvalidDataException rather than creating a project with no files.
        if (paths.Count == 0)
        {
            throw new InvalidDataException("No .blend files were found in this folder or its subfolders.");
        }

        // The name and initials are validated only after the scan, so a blank name is reported
        // after the walk has already run.
        var project = new ProjectGroup { Name = RequireName(name), CustomInitials = NormalizeCustomInitials(customInitials), FolderPath = fullPath };
        foreach (var path in paths)
        {
            var file = new ProjectFileEntry { FilePath = path };
            project.Files.Add(file);
            // Files are read one at a time in sorted order. A file that vanished or cannot be read
            // keeps its entry with a FileMissing or UnreadableFile status instead of aborting the
            // import.
            await RefreshFileCoreAsync(file, installs, releases, cancellationToken).ConfigureAwait(false);
        }

        ReconcileIncrementalFamilies(project);
        document.Projects.Add(project);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
        return project;
    }

    /// <summary>
    /// A null initials argument leaves the current initials as they are. An empty string clears
    /// them, because NormalizeCustomInitials returns empty for blank input.
    /// </summary>
    public async Task RenameProjectAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        string name,
        string? customInitials = null,
        CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        project.Name = RequireName(name);
        if (customInitials is not null)
        {
            project.CustomInitials = NormalizeCustomInitials(customInitials);
        }
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passing null clears the project's preferred version.
    /// </summary>
    public async Task SetPreferredBlenderVersionAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        BlenderVersion? version,
        CancellationToken cancellationToken = default)
    {
        FindProject(document, projectId).PreferredBlenderVersion = version;
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a mapping when mappingId is null, and otherwise updates the mapping with that id.
    /// Logical names are unique per project, ignoring case. A blank local path is stored as empty
    /// instead of being resolved against the working directory.
    /// </summary>
    public async Task<ProjectLibraryMapping> SetSharedLibraryAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid? mappingId,
        string name,
        string localPath,
        CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        var normalizedName = RequireName(name);
        var normalizedPath = string.IsNullOrWhiteSpace(localPath) ? string.Empty : Path.GetFullPath(localPath);
        // The duplicate check skips the mapping being edited, so renaming "Props" to "props"
        // passes. When creating a mapping, mappingId is null, so every existing mapping takes part
        // in the check.
        if (project.SharedLibraries.Any(item => item.Id != mappingId && item.Name.Equals(normalizedName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("A shared library with this logical name already exists.");
        }
        // An unknown mapping id throws KeyNotFoundException before anything is changed. A new
        // mapping joins the list before its name and path are set.
        var mapping = mappingId is { } id
            ? project.SharedLibraries.FirstOrDefault(item => item.Id == id) ?? throw new KeyNotFoundException("Shared library mapping was not found.")
            : new ProjectLibraryMapping();
        if (mappingId is null) project.SharedLibraries.Add(mapping);
        mapping.Name = normalizedName;
        mapping.LocalPath = normalizedPath;
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
        return mapping;
    }

    /// <summary>
    /// An unknown mapping id throws KeyNotFoundException and leaves the project untouched.
    /// </summary>
    public async Task RemoveSharedLibraryAsync(ProjectRegistryDocument document, Guid projectId, Guid mappingId, CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        var mapping = project.SharedLibraries.FirstOrDefault(item => item.Id == mappingId)
            ?? throw new KeyNotFoundException("Shared library mapping was not found.");
        project.SharedLibraries.Remove(mapping);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Group names are unique per project, ignoring case. The optional file ids are handed to
    /// MoveFiles, which may also exclude incremental files from their family and reconcile groups.
    /// With no ids, the group is simply added empty.
    /// </summary>
    public async Task<ProjectFileGroup> CreateFileGroupAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        string name,
        IReadOnlyCollection<Guid>? fileIds = null,
        CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        var groupName = RequireName(name);
        if (project.FileGroups.Any(group => group.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("A file group with this name already exists.");
        }

        var group = new ProjectFileGroup { Name = groupName };
        project.FileGroups.Add(group);
        if (fileIds is { Count: > 0 })
        {
            MoveFiles(project, fileIds, group.Id);
        }
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
        return group;
    }

    /// <summary>
    /// The uniqueness check excludes the group itself, so changing only the case of its name is
    /// allowed. Automatic groups can be renamed as well, because reconciliation finds them by
    /// family key, not by name.
    /// </summary>
    public async Task RenameFileGroupAsync(ProjectRegistryDocument document, Guid projectId, Guid groupId, string name, CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        var group = FindFileGroup(project, groupId);
        var groupName = RequireName(name);
        if (project.FileGroups.Any(candidate => candidate.Id != groupId && candidate.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("A file group with this name already exists.");
        }
        group.Name = groupName;
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The remark is stored trimmed, so a remark of only spaces is saved as empty.
    /// </summary>
    public async Task UpdateFileGroupRemarkAsync(ProjectRegistryDocument document, Guid projectId, Guid groupId, string remark, CancellationToken cancellationToken = default)
    {
        FindFileGroup(FindProject(document, projectId), groupId).Remark = remark.Trim();
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Files in the removed group become ungrouped. If the group was automatic, its files are also
    /// excluded from incremental grouping. Without that exclusion, the reconcile below would find
    /// the same family again and recreate an automatic group for it.
    /// </summary>
    public async Task RemoveFileGroupAsync(ProjectRegistryDocument document, Guid projectId, Guid groupId, CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        var group = FindFileGroup(project, groupId);
        project.FileGroups.Remove(group);
        foreach (var file in project.Files.Where(file => file.ManualGroupId == groupId))
        {
            file.ManualGroupId = null;
            if (group.IsIncrementalGroup)
            {
                file.IsIncrementalGroupingExcluded = true;
            }
        }
        ReconcileIncrementalFamilies(project);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A null groupId ungroups the files. Ids that are not files of the project are ignored by
    /// MoveFiles.
    /// </summary>
    public async Task MoveFilesToGroupAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        IReadOnlyCollection<Guid> fileIds,
        Guid? groupId,
        CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        if (groupId is { } targetGroupId)
        {
            // Looked up only so that an unknown group id throws KeyNotFoundException before
            // MoveFiles runs.
            _ = FindFileGroup(project, targetGroupId);
        }

        MoveFiles(project, fileIds, groupId);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Changing the flag also clears the manual group, so the file leaves any automatic group. When
    /// the file is included again, reconciliation puts it back into its family's group, provided
    /// the family still qualifies.
    /// </summary>
    public async Task SetIncrementalGroupingExcludedAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid fileId,
        bool excluded,
        CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        var file = FindFile(document, projectId, fileId);
        file.IsIncrementalGroupingExcluded = excluded;
        file.ManualGroupId = null;
        ReconcileIncrementalFamilies(project);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The opened and activity times take the supplied timestamp, or now. LastSeenUtc always takes
    /// the current time, even when openedAt is given.
    /// </summary>
    public async Task MarkFileOpenedAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid fileId,
        DateTimeOffset? openedAt = null,
        CancellationToken cancellationToken = default)
    {
        var file = FindFile(document, projectId, fileId);
        var timestamp = openedAt ?? DateTimeOffset.UtcNow;
        file.LastOpenedUtc = timestamp;
        file.LastActivityUtc = timestamp;
        file.LastSeenUtc = DateTimeOffset.UtcNow;
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks one save as the current member of its history family, keyed by the family key that
    /// ProjectFileHistoryService reports. The file must belong to a recognized family, and its
    /// history entry must be available.
    /// </summary>
    public async Task SetFileHistoryCurrentAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid fileId,
        CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        _ = FindFile(document, projectId, fileId);
        var history = new ProjectFileHistoryService().Build(project, fileId);
        if (history is null)
        {
            throw new InvalidOperationException("This file does not belong to a recognized history family.");
        }
        // Single throws InvalidOperationException unless the built history holds exactly one entry
        // for this file.
        if (!history.Entries.Single(entry => entry.FileId == fileId).IsAvailable)
        {
            throw new InvalidOperationException("A missing or unreadable save cannot be made current.");
        }

        // A case-insensitive copy is taken before any change, so a failed save can put the
        // previous selections back.
        var previous = new Dictionary<string, Guid>(project.FileHistoryCurrentIds, StringComparer.OrdinalIgnoreCase);
        project.FileHistoryCurrentIds ??= new Dictionary<string, Guid>();
        // The map made on load uses the default comparer, which does not ignore case. Any key that
        // equals the family key ignoring case is therefore removed first, so the indexer below
        // cannot leave two keys that differ only in case.
        var existing = project.FileHistoryCurrentIds.Keys.FirstOrDefault(key => key.Equals(history.FamilyKey, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            project.FileHistoryCurrentIds.Remove(existing);
        }
        project.FileHistoryCurrentIds[history.FamilyKey] = fileId;
        // If the save throws, the whole map is replaced by the snapshot before the exception is
        // rethrown, so the project's selections return to their state before this call.
        try
        {
            await SaveAsync(document, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            project.FileHistoryCurrentIds = previous;
            throw;
        }
    }

    /// <summary>
    /// Manually links two registered files into one history family. The request is refused when
    /// both ids are the same, when either file already has a reliable automatic family, or when the
    /// two files are linked to different manual families.
    /// </summary>
    public async Task LinkFileHistoryAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid fileId,
        Guid relatedFileId,
        CancellationToken cancellationToken = default)
    {
        if (fileId == relatedFileId)
        {
            throw new InvalidOperationException("Choose a different registered file.");
        }
        var project = FindProject(document, projectId);
        var file = FindFile(document, projectId, fileId);
        var related = FindFile(document, projectId, relatedFileId);
        var historyService = new ProjectFileHistoryService();
        if (historyService.HasReliableAutomaticFamily(project, fileId) ||
            historyService.HasReliableAutomaticFamily(project, relatedFileId))
        {
            throw new InvalidOperationException("Automatic history already manages one of these files.");
        }
        if (file.ManualHistoryFamilyId is { } existingId &&
            related.ManualHistoryFamilyId is { } relatedId &&
            existingId != relatedId)
        {
            throw new InvalidOperationException("Unlink one of these files from its current history first.");
        }

        // Every file's manual family id is snapshotted, not just the two being linked.
        // Reconciliation can clear ids on other files and rewrite current ids, so restoring only
        // these two would not undo a failed save.
        var previousFamilies = project.Files.ToDictionary(candidate => candidate.Id, candidate => candidate.ManualHistoryFamilyId);
        var previousCurrentIds = new Dictionary<string, Guid>(project.FileHistoryCurrentIds, StringComparer.OrdinalIgnoreCase);
        try
        {
            // An existing family is reused. If A is already in family F and B is unlinked, both
            // end up in F. If neither file is linked, a new id is created.
            var familyId = file.ManualHistoryFamilyId ?? related.ManualHistoryFamilyId ?? Guid.NewGuid();
            file.ManualHistoryFamilyId = familyId;
            related.ManualHistoryFamilyId = familyId;
            // Reconciliation also drops manual families with fewer than two members and removes
            // current ids whose file is no longer in that family.
            ReconcileIncrementalFamilies(project);
            await SaveAsync(document, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            RestoreFileHistoryMetadata(project, previousFamilies, previousCurrentIds);
            throw;
        }
    }

    /// <summary>
    /// Clearing one file's link can leave its former partner as the only member of the family. The
    /// reconcile then clears the partner's id too, because single-member manual families are not
    /// kept. For example, if A and B share F, unlinking A leaves B alone, and B's id becomes null.
    /// </summary>
    public async Task UnlinkFileHistoryAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid fileId,
        CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        var file = FindFile(document, projectId, fileId);
        if (file.ManualHistoryFamilyId is null)
        {
            throw new InvalidOperationException("This file is not manually linked.");
        }

        var previousFamilies = project.Files.ToDictionary(candidate => candidate.Id, candidate => candidate.ManualHistoryFamilyId);
        var previousCurrentIds = new Dictionary<string, Guid>(project.FileHistoryCurrentIds, StringComparer.OrdinalIgnoreCase);
        try
        {
            file.ManualHistoryFamilyId = null;
            ReconcileIncrementalFamilies(project);
            await SaveAsync(document, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            RestoreFileHistoryMetadata(project, previousFamilies, previousCurrentIds);
            throw;
        }
    }

    /// <summary>
    /// Only the registry entry is removed; nothing on disk is touched here.
    /// </summary>
    public async Task RemoveProjectAsync(ProjectRegistryDocument document, Guid projectId, CancellationToken cancellationToken = default)
    {
        document.Projects.Remove(FindProject(document, projectId));
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Registers one .blend path after making it absolute. A path already registered in the
    /// project, compared ignoring case, returns the existing entry without saving. The first file
    /// added to a project that has no folder sets the folder to that file's directory.
    /// </summary>
    public async Task<ProjectFileEntry> AddFileAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        string filePath,
        IReadOnlyCollection<BlenderInstall> installs,
        IReadOnlyCollection<ReleaseArtifact>? releases = null,
        CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(filePath);
        if (!Path.GetExtension(fullPath).Equals(".blend", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Only .blend files can be added.");
        }

        var project = FindProject(document, projectId);
        var existing = project.Files.FirstOrDefault(file => string.Equals(
            file.FilePath,
            fullPath,
            StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        if (string.IsNullOrWhiteSpace(project.FolderPath))
        {
            project.FolderPath = Path.GetDirectoryName(fullPath) ?? string.Empty;
        }

        var entry = new ProjectFileEntry { FilePath = fullPath };
        project.Files.Add(entry);
        await RefreshFileCoreAsync(entry, installs, releases, cancellationToken).ConfigureAwait(false);
        ReconcileIncrementalFamilies(project);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
        return entry;
    }

    /// <summary>
    /// Registers a copy of a registered file with the chosen version override. The copy inherits
    /// the source's manual group and is excluded from incremental grouping, so reconciliation never
    /// identifies it and it is not pulled into an automatic family by its name.
    /// </summary>
    public async Task<ProjectFileEntry> RegisterCopyAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid sourceFileId,
        string copyPath,
        BlenderVersion selectedVersion,
        IReadOnlyCollection<BlenderInstall> installs,
        IReadOnlyCollection<ReleaseArtifact>? releases = null,
        CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(copyPath);
        if (!Path.GetExtension(fullPath).Equals(".blend", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Only .blend files can be added.");
        }
        var project = FindProject(document, projectId);
        // The source must be a file of this project; otherwise KeyNotFoundException is thrown
        // before anything changes.
        var source = project.Files.FirstOrDefault(file => file.Id == sourceFileId)
            ?? throw new KeyNotFoundException("Source project file was not found.");
        // If the copy's path is already registered, that entry is returned unchanged and
        // selectedVersion is ignored.
        var existing = project.Files.FirstOrDefault(file => string.Equals(file.FilePath, fullPath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var entry = new ProjectFileEntry
        {
            FilePath = fullPath,
            ManualGroupId = source.ManualGroupId,
            IsIncrementalGroupingExcluded = true,
            SelectedVersionOverride = selectedVersion
        };
        project.Files.Add(entry);
        try
        {
            await RefreshFileCoreAsync(entry, installs, releases, cancellationToken).ConfigureAwait(false);
            ReconcileIncrementalFamilies(project);
            await SaveAsync(document, cancellationToken).ConfigureAwait(false);
            return entry;
        }
        catch
        {
            // Removing the entry and reconciling again recomputes groups and history data for the
            // project without the copy, before the exception propagates.
            project.Files.Remove(entry);
            ReconcileIncrementalFamilies(project);
            throw;
        }
    }

    /// <summary>
    /// Follows the same flow as RegisterCopyAsync, but the version override is taken from the
    /// source entry rather than passed in. The restored save therefore carries the same override as
    /// the save it came from, or none if the source had none.
    /// </summary>
    public async Task<ProjectFileEntry> RegisterHistoryRestoreCopyAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid sourceFileId,
        string copyPath,
        IReadOnlyCollection<BlenderInstall> installs,
        IReadOnlyCollection<ReleaseArtifact>? releases = null,
        CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(copyPath);
        if (!Path.GetExtension(fullPath).Equals(".blend", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Only .blend files can be added.");
        }
        var project = FindProject(document, projectId);
        var source = FindFile(document, projectId, sourceFileId);
        var existing = project.Files.FirstOrDefault(file => string.Equals(
            file.FilePath,
            fullPath,
            StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var entry = new ProjectFileEntry
        {
            FilePath = fullPath,
            ManualGroupId = source.ManualGroupId,
            IsIncrementalGroupingExcluded = true,
            SelectedVersionOverride = source.SelectedVersionOverride
        };
        project.Files.Add(entry);
        try
        {
            await RefreshFileCoreAsync(entry, installs, releases, cancellationToken).ConfigureAwait(false);
            ReconcileIncrementalFamilies(project);
            await SaveAsync(document, cancellationToken).ConfigureAwait(false);
            return entry;
        }
        catch
        {
            project.Files.Remove(entry);
            ReconcileIncrementalFamilies(project);
            throw;
        }
    }

    public async Task<IReadOnlyList<ProjectFileEntry>> AddFilesAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        IReadOnlyCollection<string> filePaths,
        IReadOnlyCollection<BlenderInstall> installs,
        IReadOnlyCollection<ReleaseArtifact>? releases = null,
        CancellationToken cancellationToken = default)
    {
        // Paths are made absolute and de-duplicated ignoring case. The whole batch is rejected if
        // any path lacks the .blend extension, before anything is added.
        var normalizedPaths = filePaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (normalizedPaths.Any(path => !Path.GetExtension(path).Equals(".blend", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Only .blend files can be added.");
        }

        var project = FindProject(document, projectId);
        var registered = project.Files.Select(file => Path.GetFullPath(file.FilePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // HashSet.Add returns false for a path already present, so this filter keeps only paths
        // not yet in the project. With "a.blend" registered, the input ["a.blend", "b.blend"]
        // yields only b.
        var added = normalizedPaths
            .Where(registered.Add)
            .Select(path => new ProjectFileEntry { FilePath = path })
            .ToList();
        // When nothing is new, the empty list is returned without saving.
        if (added.Count == 0)
        {
            return added;
        }
        if (string.IsNullOrWhiteSpace(project.FolderPath))
        {
            project.FolderPath = Path.GetDirectoryName(added[0].FilePath) ?? string.Empty;
        }

        // All new entries join the project first and are then read one by one in input order,
        // before a single reconcile and save.
        project.Files.AddRange(added);
        foreach (var file in added)
        {
            await RefreshFileCoreAsync(file, installs, releases, cancellationToken).ConfigureAwait(false);
        }
        ReconcileIncrementalFamilies(project);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
        return added;
    }

    /// <summary>
    /// Moves file entries from one project to another. A call with the same source and target, or
    /// with an empty id set, returns an empty list without saving. Every requested id must be a
    /// file of the source, and no moving file may share a full path with a target file; either
    /// failure throws before anything moves.
    /// </summary>
    public async Task<IReadOnlyList<ProjectFileEntry>> MoveFilesToProjectAsync(
        ProjectRegistryDocument document,
        Guid sourceProjectId,
        Guid targetProjectId,
        IReadOnlyCollection<Guid> fileIds,
        CancellationToken cancellationToken = default)
    {
        if (sourceProjectId == targetProjectId)
        {
            return [];
        }
        var requested = fileIds.ToHashSet();
        if (requested.Count == 0)
        {
            return [];
        }

        var source = FindProject(document, sourceProjectId);
        var target = FindProject(document, targetProjectId);
        var moving = source.Files.Where(file => requested.Contains(file.Id)).ToList();
        // The set holds unique ids, so a shorter match list means some ids were not found. For
        // example, ids {A, X} where X is not in the source give 1 match against 2 requested, and
        // the call throws.
        if (moving.Count != requested.Count)
        {
            throw new KeyNotFoundException("One or more project files were not found.");
        }
        var registered = target.Files.Select(file => Path.GetFullPath(file.FilePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (moving.Any(file => registered.Contains(Path.GetFullPath(file.FilePath))))
        {
            throw new InvalidOperationException("One or more files are already registered in " + target.Name + ".");
        }

        foreach (var file in moving)
        {
            source.Files.Remove(file);
            // The manual group, history link and exclusion flag all refer to the source project's
            // groups and families, so they are reset before the entry joins the target.
            file.ManualGroupId = null;
            file.ManualHistoryFamilyId = null;
            file.IsIncrementalGroupingExcluded = false;
            target.Files.Add(file);
        }
        if (string.IsNullOrWhiteSpace(target.FolderPath) && moving.Count > 0)
        {
            target.FolderPath = Path.GetDirectoryName(moving[0].FilePath) ?? string.Empty;
        }
        // Both projects are reconciled: the source may lose an automatic family, and the target
        // may gain one.
        ReconcileIncrementalFamilies(source);
        ReconcileIncrementalFamilies(target);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
        return moving;
    }

    /// <summary>
    /// Moves a file group together with the files assigned to it. The target must not already hold
    /// a group with the same name, or, for an automatic group, the same family key. All state in
    /// either project that the move or the reconciliation can change is snapshotted first, so any
    /// failure restores both projects.
    /// </summary>
    public async Task<IReadOnlyList<ProjectFileEntry>> MoveFileGroupToProjectAsync(
        ProjectRegistryDocument document,
        Guid sourceProjectId,
        Guid targetProjectId,
        Guid groupId,
        CancellationToken cancellationToken = default)
    {
        if (sourceProjectId == targetProjectId)
        {
            return [];
        }

        var source = FindProject(document, sourceProjectId);
        var target = FindProject(document, targetProjectId);
        var group = FindFileGroup(source, groupId);
        if (target.FileGroups.Any(candidate => candidate.Name.Equals(group.Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"A file group named {group.Name} already exists in {target.Name}.");
        }
        if (group.IsIncrementalGroup &&
            target.FileGroups.Any(candidate => candidate.IsIncrementalGroup &&
                                               candidate.IncrementalFamilyKey.Equals(group.IncrementalFamilyKey, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("This incremental group already exists in " + target.Name + ".");
        }

        // Only files whose ManualGroupId is this group move. Unlike MoveFilesToProjectAsync, they
        // keep their group id, manual history link and exclusion flag.
        var moving = source.Files.Where(file => file.ManualGroupId == groupId).ToList();
        var registered = target.Files.Select(file => Path.GetFullPath(file.FilePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (moving.Any(file => registered.Contains(Path.GetFullPath(file.FilePath))))
        {
            throw new InvalidOperationException("One or more files are already registered in " + target.Name + ".");
        }

        // The lists are copied so that rollback can clear the live lists and refill them, keeping
        // the same list instances and their original order.
        var sourceFiles = source.Files.ToList();
        var targetFiles = target.Files.ToList();
        var sourceGroups = source.FileGroups.ToList();
        var targetGroups = target.FileGroups.ToList();
        var sourceHistory = new Dictionary<string, Guid>(source.FileHistoryCurrentIds, StringComparer.OrdinalIgnoreCase);
        var targetHistory = new Dictionary<string, Guid>(target.FileHistoryCurrentIds, StringComparer.OrdinalIgnoreCase);
        var targetFolder = target.FolderPath;
        // Distinct stops ToDictionary from failing if one entry object appears in both lists. The
        // per-file tuple captures the fields that reconciliation can rewrite on files in either
        // project.
        var fileStates = source.Files.Concat(target.Files).Distinct().ToDictionary(
            file => file,
            file => (file.ManualGroupId, file.ManualHistoryFamilyId, file.IsIncrementalGroupingExcluded));

        try
        {
            // The group object moves unchanged and keeps its id, so the moved files' ManualGroupId
            // still matches it in the target.
            source.FileGroups.Remove(group);
            target.FileGroups.Add(group);
            foreach (var file in moving)
            {
                source.Files.Remove(file);
                target.Files.Add(file);
            }
            if (string.IsNullOrWhiteSpace(target.FolderPath) && moving.Count > 0)
            {
                target.FolderPath = Path.GetDirectoryName(moving[0].FilePath) ?? string.Empty;
            }

            ReconcileIncrementalFamilies(source);
            ReconcileIncrementalFamilies(target);
            await SaveAsync(document, cancellationToken).ConfigureAwait(false);
            return moving;
        }
        catch
        {
            // Rollback refills the file and group lists, replaces both history maps, resets the
            // target folder and writes each file's captured fields back, then rethrows.
            source.Files.Clear(); source.Files.AddRange(sourceFiles);
            target.Files.Clear(); target.Files.AddRange(targetFiles);
            source.FileGroups.Clear(); source.FileGroups.AddRange(sourceGroups);
            target.FileGroups.Clear(); target.FileGroups.AddRange(targetGroups);
            source.FileHistoryCurrentIds = sourceHistory;
            target.FileHistoryCurrentIds = targetHistory;
            target.FolderPath = targetFolder;
            foreach (var state in fileStates)
            {
                state.Key.ManualGroupId = state.Value.ManualGroupId;
                state.Key.ManualHistoryFamilyId = state.Value.ManualHistoryFamilyId;
                state.Key.IsIncrementalGroupingExcluded = state.Value.IsIncrementalGroupingExcluded;
            }
            throw;
        }
    }

    /// <summary>
    /// Rescans every project. First, unregistered incremental saves found next to registered files
    /// are added; then every file is reread and the project regrouped. A single save runs at the
    /// end. Recovered files are read in the same pass because recovery runs before the read loop.
    /// </summary>
    public async Task RefreshAsync(
        ProjectRegistryDocument document,
        IReadOnlyCollection<BlenderInstall> installs,
        IReadOnlyCollection<ReleaseArtifact>? releases = null,
        CancellationToken cancellationToken = default)
    {
        foreach (var project in document.Projects)
        {
            RecoverIncrementalFiles(project);
            foreach (var file in project.Files)
            {
                await RefreshFileCoreAsync(file, installs, releases, cancellationToken).ConfigureAwait(false);
            }
            ReconcileIncrementalFamilies(project);
        }
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Does the same recovery, reread and regroup as RefreshAsync, limited to one project.
    /// </summary>
    public async Task RefreshProjectAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        IReadOnlyCollection<BlenderInstall> installs,
        IReadOnlyCollection<ReleaseArtifact>? releases = null,
        CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        RecoverIncrementalFiles(project);
        foreach (var file in project.Files)
        {
            await RefreshFileCoreAsync(file, installs, releases, cancellationToken).ConfigureAwait(false);
        }
        ReconcileIncrementalFamilies(project);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rereads one file and saves without reconciling. Grouping depends only on paths, flags and
    /// group ids, which a refresh does not change.
    /// </summary>
    public async Task RefreshFileAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid fileId,
        IReadOnlyCollection<BlenderInstall> installs,
        IReadOnlyCollection<ReleaseArtifact>? releases = null,
        CancellationToken cancellationToken = default)
    {
        var file = FindFile(document, projectId, fileId);
        await RefreshFileCoreAsync(file, installs, releases, cancellationToken).ConfigureAwait(false);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A version reported by Blender is accepted only when it matches the family in the file
    /// header. It is then stored as ExactVersion, and status is set by whether that exact version is
    /// installed.
    /// </summary>
    public async Task ApplyExactVersionEvidenceAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid fileId,
        BlenderVersion exactVersion,
        IReadOnlyCollection<BlenderInstall> installs,
        CancellationToken cancellationToken = default)
    {
        var entry = FindFile(document, projectId, fileId);
        // When the entry has no metadata, any reported version is accepted without a family check.
        if (entry.Metadata is { } metadata && exactVersion.Family != metadata.FormatVersion.Family)
        {
            throw new InvalidDataException($"Blender reported {exactVersion}, but the file header reports the {metadata.FormatVersion.Family} family.");
        }
        entry.ResolvedCreatedVersion = exactVersion;
        entry.VersionConfidence = VersionMatchConfidence.ExactVersion;
        // Only an install with exactly this version counts. A reported exact version that is not
        // installed gives ExactVersionMissing, even when another patch of the same family is
        // present.
        entry.Status = installs.Any(install => install.Version == exactVersion)
            ? ProjectFileStatus.Ready
            : ProjectFileStatus.ExactVersionMissing;
        entry.LastSeenUtc = DateTimeOffset.UtcNow;

        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Renames the file on disk within its own directory and updates the entry. Only the file name
    /// without its extension is kept, and ".blend" is always appended. "final.blend" and
    /// "dir\final" both become "final.blend", while "shot.v2" becomes "shot.blend".
    /// </summary>
    public async Task RenameFileAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid fileId,
        string newName,
        CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        var file = project.Files.FirstOrDefault(candidate => candidate.Id == fileId)
            ?? throw new KeyNotFoundException("Project file was not found.");
        if (!File.Exists(file.FilePath))
        {
            throw new FileNotFoundException("The project file is missing.", file.FilePath);
        }
        var sanitized = Path.GetFileNameWithoutExtension(RequireName(newName));
        var target = Path.Combine(Path.GetDirectoryName(file.FilePath)!, sanitized + ".blend");
        if (File.Exists(target))
        {
            throw new IOException("A file with that name already exists.");
        }
        // The disk move happens before the save is awaited, so if the save throws, the file stays
        // renamed on disk and the entry keeps the new path in memory.
        File.Move(file.FilePath, target);
        file.FilePath = target;
        file.DisplayName = string.Empty;
        file.LastSeenUtc = DateTimeOffset.UtcNow;
        // The new name may enter or leave an incremental family, so groups are rebuilt.
        ReconcileIncrementalFamilies(project);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Points an existing entry at a different .blend file. The file must exist and must not
    /// already be registered under another entry of the project. The entry keeps its id, manual
    /// history link and any user-made group.
    /// </summary>
    public async Task RelinkFileAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        Guid fileId,
        string filePath,
        IReadOnlyCollection<BlenderInstall> installs,
        IReadOnlyCollection<ReleaseArtifact>? releases = null,
        CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(filePath);
        if (!Path.GetExtension(fullPath).Equals(".blend", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Only .blend files can be linked.");
        }
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The selected Blender file is missing.", fullPath);
        }

        var project = FindProject(document, projectId);
        var entry = FindFile(document, projectId, fileId);
        if (project.Files.Any(file => file.Id != fileId &&
                                      string.Equals(Path.GetFullPath(file.FilePath), fullPath, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("This Blender file is already registered in the project.");
        }
        var group = project.FileGroups.FirstOrDefault(group => group.Id == entry.ManualGroupId);
        // Membership in an automatic group is dropped, because the new path may belong to a
        // different family or to none.
        if (group?.IsIncrementalGroup == true)
        {
            entry.ManualGroupId = null;
        }

        entry.FilePath = fullPath;
        entry.DisplayName = string.Empty;
        await RefreshFileCoreAsync(entry, installs, releases, cancellationToken).ConfigureAwait(false);
        // Passing the entry as the preferred file makes the reconcile use that entry's manual
        // group as its family's target when there is one, and expand the target group.
        ReconcileIncrementalFamilies(project, entry.Id);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the registry entry is removed. The reconcile may dissolve an automatic group that falls
    /// below two qualifying members.
    /// </summary>
    public async Task RemoveFileAsync(ProjectRegistryDocument document, Guid projectId, Guid fileId, CancellationToken cancellationToken = default)
    {
        var project = FindProject(document, projectId);
        var file = FindFile(document, projectId, fileId);
        project.Files.Remove(file);
        ReconcileIncrementalFamilies(project);
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Persists edits that callers made directly to entries in the document.
    /// </summary>
    public async Task UpdateFileAsync(ProjectRegistryDocument document, CancellationToken cancellationToken = default)
        => await SaveAsync(document, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Recomputes status after the set of installs changed, without reading files. Missing, damaged
    /// and already open files are left alone. An exact version only counts when it was
    /// ExactVersion or ExactBuildHash; otherwise only the header family is matched against installs.
    /// </summary>
    public static bool ReconcileInstallStatuses(
        IEnumerable<ProjectFileEntry> files,
        IReadOnlyCollection<BlenderInstall> installs)
    {
        // Reports whether any status changed, and never saves; the caller decides whether to
        // persist.
        var changed = false;
        foreach (var file in files)
        {
            if (file.Status is ProjectFileStatus.FileMissing or ProjectFileStatus.UnreadableFile or ProjectFileStatus.AlreadyOpen)
            {
                continue;
            }
            if (file.ResolvedCreatedVersion is { } exactVersion &&
                file.VersionConfidence is VersionMatchConfidence.ExactVersion or VersionMatchConfidence.ExactBuildHash)
            {
                var status = installs.Any(install => install.Version == exactVersion)
                    ? ProjectFileStatus.Ready
                    : ProjectFileStatus.ExactVersionMissing;
                if (file.Status != status)
                {
                    file.Status = status;
                    changed = true;
                }
                continue;
            }

            // An entry without metadata always ends up VersionFamilyMissing. An entry with
            // metadata gets ExactPatchUnknown as soon as any install shares its header family,
            // whatever the patch.
            var newStatus = file.Metadata is { } metadata &&
                            installs.Any(install => install.Version.Family == metadata.FormatVersion.Family)
                ? ProjectFileStatus.ExactPatchUnknown
                : ProjectFileStatus.VersionFamilyMissing;
            if (file.Status != newStatus)
            {
                file.Status = newStatus;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Rebuilds automatic groups from file paths. Files that are not excluded and whose path yields
    /// an incremental identity are grouped by family key, ignoring case. Each qualifying family
    /// gets one target: a user-made group already holding a member (the preferred file's group
    /// wins), else the first automatic group with that key, else a new automatic group named after
    /// the family. Members move into the target and other automatic groups for that key are
    /// deleted. Automatic groups left without a qualifying family are deleted. Returns true when
    /// anything changed, including history normalization.
    /// </summary>
    public static bool ReconcileIncrementalFamilies(
        ProjectGroup project,
        Guid? preferredFileId = null)
    {
        var changed = false;
        var identified = new List<(ProjectFileEntry File, IncrementalFileIdentity Identity)>();
        foreach (var file in project.Files)
        {
            if (!file.IsIncrementalGroupingExcluded &&
                IncrementalSaveWatcher.TryGetIdentity(file.FilePath, out var identity))
            {
                identified.Add((file, identity));
            }
        }

        var activeAutomaticGroups = new HashSet<Guid>();
        foreach (var family in identified.GroupBy(item => item.Identity.FamilyKey, StringComparer.OrdinalIgnoreCase))
        {
            var members = family.ToList();
            // A lone file, or a family in which no member has a sequence, is skipped. Such a
            // family does not keep an automatic group alive, so the sweep below deletes that
            // group.
            if (members.Count < 2 || members.All(member => !member.Identity.HasSequence))
            {
                continue;
            }
            // A qualifying family overrides manual history: any member's manual family id is
            // cleared.
            foreach (var member in members.Where(member => member.File.ManualHistoryFamilyId is not null))
            {
                member.File.ManualHistoryFamilyId = null;
                changed = true;
            }
            // If the preferred id is not a member, FirstOrDefault returns a default tuple whose
            // File is null, so preferred stays null.
            var preferred = preferredFileId is { } preferredId
                ? members.FirstOrDefault(member => member.File.Id == preferredId).File
                : null;
            // The first member, in project order, that sits in a user-made group supplies the
            // target. A family dragged as a whole into such a group therefore stays there.
            var manualGroup = members.Select(item => project.FileGroups.FirstOrDefault(group =>
                    group.Id == item.File.ManualGroupId && !group.IsIncrementalGroup)).FirstOrDefault(group => group is not null);
            if (preferred?.ManualGroupId is { } preferredGroupId)
            {
                manualGroup = project.FileGroups.FirstOrDefault(group => group.Id == preferredGroupId && !group.IsIncrementalGroup)
                              ?? manualGroup;
            }
            var familyGroups = project.FileGroups
                .Where(group => group.IsIncrementalGroup && group.IncrementalFamilyKey.Equals(family.Key, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var target = manualGroup ?? familyGroups.FirstOrDefault();
            if (target is null)
            {
                target = new ProjectFileGroup
                {
                    Name = members[0].Identity.FamilyName,
                    IsIncrementalGroup = true,
                    IncrementalFamilyKey = family.Key
                };
                project.FileGroups.Add(target);
                changed = true;
            }
            // Only automatic targets are recorded. When a family lives in a user-made group, its
            // old automatic groups are removed as duplicates below.
            if (target.IsIncrementalGroup) activeAutomaticGroups.Add(target.Id);
            // The target is expanded only when the preferred file is a member of this family.
            if (preferred is not null && !target.IsExpanded)
            {
                target.IsExpanded = true;
                changed = true;
            }
            foreach (var file in members.Select(item => item.File).Where(file => file.ManualGroupId != target.Id))
            {
                file.ManualGroupId = target.Id;
                changed = true;
            }
            foreach (var duplicate in familyGroups.Where(group => group.Id != target.Id))
            {
                project.FileGroups.Remove(duplicate);
                changed = true;
            }
        }

        // ToList takes a snapshot first, because FileGroups is modified inside the loop. Files
        // still pointing at an obsolete group become ungrouped.
        foreach (var obsolete in project.FileGroups.Where(group => group.IsIncrementalGroup && !activeAutomaticGroups.Contains(group.Id)).ToList())
        {
            foreach (var file in project.Files.Where(file => file.ManualGroupId == obsolete.Id))
            {
                file.ManualGroupId = null;
            }
            project.FileGroups.Remove(obsolete);
            changed = true;
        }

        changed |= NormalizeManualHistoryFamilies(project);
        // The non-short-circuit | makes NormalizeFileHistoryCurrentIds run even when changed is
        // already true.
        return NormalizeFileHistoryCurrentIds(project) | changed;
    }

    /// <summary>
    /// A manual family id is kept only while at least two files share it; a lone or empty id is
    /// cleared. Ids [F, F, G] keep F on both files and clear G.
    /// </summary>
    private static bool NormalizeManualHistoryFamilies(ProjectGroup project)
    {
        var valid = project.Files
            .Where(file => file.ManualHistoryFamilyId is { } id && id != Guid.Empty)
            .GroupBy(file => file.ManualHistoryFamilyId!.Value)
            .Where(group => group.Count() >= 2)
            .Select(group => group.Key)
            .ToHashSet();
        var changed = false;
        foreach (var file in project.Files.Where(file => file.ManualHistoryFamilyId is { } id && !valid.Contains(id)))
        {
            file.ManualHistoryFamilyId = null;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Writes back each file's snapshotted family id, leaving files not in the snapshot as they
    /// are. It then replaces the current-id map and reconciles again, so groups match the restored
    /// ids.
    /// </summary>
    private static void RestoreFileHistoryMetadata(
        ProjectGroup project,
        IReadOnlyDictionary<Guid, Guid?> manualFamilies,
        Dictionary<string, Guid> currentIds)
    {
        foreach (var file in project.Files)
        {
            if (manualFamilies.TryGetValue(file.Id, out var manualFamilyId))
            {
                file.ManualHistoryFamilyId = manualFamilyId;
            }
        }
        project.FileHistoryCurrentIds = currentIds;
        ReconcileIncrementalFamilies(project);
    }

    /// <summary>
    /// Rebuilds the current-id map so it holds only keys that name an existing family and point at
    /// a file of that family. The families are the qualifying automatic ones, built from unlinked,
    /// non-excluded members, plus manual ones keyed by GetManualFamilyKey. The result always
    /// ignores case; an entry whose file has left its family is dropped.
    /// </summary>
    private static bool NormalizeFileHistoryCurrentIds(ProjectGroup project)
    {
        var current = project.FileHistoryCurrentIds ?? new Dictionary<string, Guid>();
        var normalized = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var families = new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);

        foreach (var group in project.Files
                     .Where(file => file.ManualHistoryFamilyId is null &&
                                    !file.IsIncrementalGroupingExcluded &&
                                    IncrementalSaveWatcher.TryGetIdentity(file.FilePath, out _))
                     .Select(file => new { file, identity = GetIncrementalIdentity(file) })
                     .ToArray()
                     .GroupBy(item => item.identity.FamilyKey, StringComparer.OrdinalIgnoreCase))
        {
            var members = group.ToArray();
            // Uses the same rule as ReconcileIncrementalFamilies: at least two members, at least
            // one with a sequence.
            if (members.Length >= 2 && !members.All(item => !item.identity.HasSequence))
            {
                families[group.Key] = members.Select(item => item.file.Id).ToHashSet();
            }
        }

        foreach (var group in project.Files
                     .Where(file => file.ManualHistoryFamilyId is not null)
                     .GroupBy(file => file.ManualHistoryFamilyId!.Value)
                     .Where(group => group.Count() >= 2))
        {
            families[ProjectFileHistoryService.GetManualFamilyKey(group.Key)] = group.Select(file => file.Id).ToHashSet();
        }

        foreach (var family in families)
        {
            // When several stored keys differ only by case, the first one whose file is in the
            // family wins. With no match, FirstOrDefault yields a default pair, and its empty Guid
            // means no selection.
            var pair = current.FirstOrDefault(candidate => candidate.Key.Equals(family.Key, StringComparison.OrdinalIgnoreCase) &&
                                                           family.Value.Contains(candidate.Value));
            if (pair.Value != Guid.Empty)
            {
                normalized[family.Key] = pair.Value;
            }
        }

        // A key that changes only in case does not count as a change, because the lookup into the
        // new map ignores case.
        var changed = current.Count != normalized.Count ||
                      current.Any(pair => !normalized.TryGetValue(pair.Key, out var id) || id != pair.Value);
        project.FileHistoryCurrentIds = normalized;
        return changed;
    }

    /// <summary>
    /// Rereads header metadata and resolves version and status for one entry, and never saves. A
    /// missing file returns at once with FileMissing, keeping the earlier metadata and version
    /// fields. I/O, access and format errors become a status; any other exception, including
    /// cancellation, propagates.
    /// </summary>
    private async Task RefreshFileCoreAsync(
        ProjectFileEntry file,
        IReadOnlyCollection<BlenderInstall> installs,
        IReadOnlyCollection<ReleaseArtifact>? releases,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(file.FilePath))
        {
            file.Status = ProjectFileStatus.FileMissing;
            return;
        }

        try
        {
            file.Metadata = await metadataReader.ReadAsync(file.FilePath, cancellationToken).ConfigureAwait(false);
            file.LastSeenUtc = DateTimeOffset.UtcNow;
            // LastActivityUtc only moves forward. A modification time older than a recorded open
            // keeps the open time.
            if (file.LastActivityUtc is null || file.Metadata.LastModifiedUtc > file.LastActivityUtc)
            {
                file.LastActivityUtc = file.Metadata.LastModifiedUtc;
            }
            var resolution = versionResolver.Resolve(file.Metadata, installs, releases);
            file.ResolvedCreatedVersion = resolution.CreatedVersion;
            file.VersionConfidence = resolution.Confidence;
            // Status order: an exact install means Ready. A version inferred only from the header
            // becomes ExactPatchUnknown if an install of that family exists, else
            // VersionFamilyMissing. Any other confidence without an exact install becomes
            // ExactVersionMissing.
            file.Status = resolution.ExactInstallAvailable ? ProjectFileStatus.Ready
                : resolution.Confidence == VersionMatchConfidence.MajorMinorOnly && resolution.FamilyInstallAvailable
                    ? ProjectFileStatus.ExactPatchUnknown
                    : resolution.Confidence == VersionMatchConfidence.MajorMinorOnly
                        ? ProjectFileStatus.VersionFamilyMissing
                        : ProjectFileStatus.ExactVersionMissing;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Existence is checked again, so a file deleted during the read is reported as
            // FileMissing rather than UnreadableFile.
            file.Status = File.Exists(file.FilePath)
                ? ProjectFileStatus.UnreadableFile
                : ProjectFileStatus.FileMissing;
        }
    }

    /// <summary>
    /// Looks in each registered file's directory, top level only, for .blend files that
    /// IncrementalSaveWatcher.IsIncrementalSave accepts for some registered file. Matches are added
    /// as entries without metadata, for the caller's read loop to fill. Directories that cannot be
    /// listed are skipped.
    /// </summary>
    private static void RecoverIncrementalFiles(ProjectGroup project)
    {
        var registered = project.Files.Select(file => Path.GetFullPath(file.FilePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A snapshot is needed because project.Files grows inside the loop. Only files registered
        // at the start act as sources, so a recovered file does not pull in further files in the
        // same pass.
        var sources = project.Files.ToList();

        foreach (var folder in sources.Select(file => Path.GetDirectoryName(file.FilePath))
                     .Where(directory => !string.IsNullOrWhiteSpace(directory))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string[] files;
            try
            {
                files = Directory.GetFiles(folder!, "*.blend", SearchOption.TopDirectoryOnly);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var candidate in files.Select(Path.GetFullPath))
            {
                if (registered.Contains(candidate) ||
                    !sources.Any(source => IncrementalSaveWatcher.IsIncrementalSave(source.FilePath, candidate)))
                {
                    continue;
                }
                project.Files.Add(new ProjectFileEntry { FilePath = candidate });
                registered.Add(candidate);
            }
        }
    }

    private static ProjectGroup FindProject(ProjectRegistryDocument document, Guid projectId)
        => document.Projects.FirstOrDefault(project => project.Id == projectId)
           ?? throw new KeyNotFoundException("Project group was not found.");

    private static ProjectFileGroup FindFileGroup(ProjectGroup project, Guid groupId)
        => project.FileGroups.FirstOrDefault(group => group.Id == groupId)
           ?? throw new KeyNotFoundException("File group was not found.");

    /// <summary>
    /// The project is looked up again, so a file id that exists only in another project still
    /// throws KeyNotFoundException.
    /// </summary>
    private static ProjectFileEntry FindFile(ProjectRegistryDocument document, Guid projectId, Guid fileId)
        => FindProject(document, projectId).Files.FirstOrDefault(file => file.Id == fileId)
           ?? throw new KeyNotFoundException("Project file was not found.");

    /// <summary>
    /// Assigns the requested files to a group, or to none, while keeping automatic grouping
    /// consistent. Moving into an automatic group is allowed only for files of that family, and it
    /// includes them again. For other moves, a file leaving its family is excluded when it is
    /// ungrouped or when only part of the family moves, so the closing reconcile does not pull it
    /// back.
    /// </summary>
    private static void MoveFiles(ProjectGroup project, IReadOnlyCollection<Guid> fileIds, Guid? groupId)
    {
        var requested = fileIds.ToHashSet();
        var movingFiles = project.Files.Where(file => requested.Contains(file.Id)).ToHashSet();
        var target = groupId is { } targetGroupId ? FindFileGroup(project, targetGroupId) : null;
        if (target?.IsIncrementalGroup == true)
        {
            if (movingFiles.Any(file => !IncrementalSaveWatcher.TryGetIdentity(file.FilePath, out var identity) ||
                                         !identity.FamilyKey.Equals(target.IncrementalFamilyKey, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Only files from this incremental family can be moved into its automatic group.");
            }
            foreach (var file in movingFiles)
            {
                file.IsIncrementalGroupingExcluded = false;
            }
        }

        foreach (var family in project.Files
                     .Where(file => !file.IsIncrementalGroupingExcluded &&
                                    IncrementalSaveWatcher.TryGetIdentity(file.FilePath, out _))
                     .Select(file => (File: file, Identity: GetIncrementalIdentity(file)))
                     .GroupBy(item => item.Identity.FamilyKey, StringComparer.OrdinalIgnoreCase))
        {
            var members = family.Select(item => item.File).ToList();
            // Example: with a family of A, B and C, moving A alone into a user-made group M
            // excludes A and leaves B and C automatic. Moving all three into M keeps them
            // included, and the reconcile then uses M as the family's target.
            var affected = members.Where(movingFiles.Contains).ToList();
            // A family is untouched when none of its members move, or when every moving member
            // already sits in the target.
            if (affected.Count == 0 || affected.All(file => file.ManualGroupId == groupId))
            {
                continue;
            }
            if (target?.IsIncrementalGroup == true &&
                target.IncrementalFamilyKey.Equals(family.Key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (groupId is null || affected.Count != members.Count)
            {
                foreach (var file in affected)
                {
                    file.IsIncrementalGroupingExcluded = true;
                }
            }
        }

        foreach (var file in movingFiles)
        {
            file.ManualGroupId = groupId;
        }

        if (target is not null)
        {
            target.IsExpanded = true;
        }
        ReconcileIncrementalFamilies(project);
    }

    private static IncrementalFileIdentity GetIncrementalIdentity(ProjectFileEntry file)
    {
        // When the path yields no identity, the default value is returned; both callers filter
        // with TryGetIdentity first.
        IncrementalSaveWatcher.TryGetIdentity(file.FilePath, out var identity);
        return identity;
    }

    /// <summary>
    /// Trims the value, and throws ArgumentException when nothing is left.
    /// </summary>
    private static string RequireName(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Name is required.", nameof(value));
        }
        return trimmed;
    }

    /// <summary>
    /// Trims and uppercases the value, then allows 0 to 2 ASCII letters or digits, so initials are
    /// optional. "ab" becomes "AB"; "abc" and "a!" throw ArgumentException.
    /// </summary>
    public static string NormalizeCustomInitials(string? value)
    {
        var normalized = value?.Trim().ToUpperInvariant() ?? string.Empty;
        if (normalized.Length > 2 || normalized.Any(character => !char.IsAsciiLetterOrDigit(character)))
        {
            throw new ArgumentException(
                "Initials must contain 1 or 2 letters or numbers.",
                nameof(value));
        }
        return normalized;
    }

    /// <summary>
    /// A lenient variant for stored data: any invalid character clears the initials, and longer
    /// values are cut to two characters.
    /// </summary>
    private static string NormalizePersistedCustomInitials(string? value)
    {
        var normalized = value?.Trim().ToUpperInvariant() ?? string.Empty;
        return normalized.Any(character => !char.IsAsciiLetterOrDigit(character))
            ? string.Empty
            : normalized[..Math.Min(2, normalized.Length)];
    }

    /// <summary>
    /// Depth-first walk using an explicit stack. It yields the full paths of the .blend files
    /// directly inside each directory before descending. Being an iterator, it runs only as it is
    /// enumerated, and cancellation is checked once per directory.
    /// </summary>
    private static IEnumerable<string> EnumerateBlendFiles(string root, CancellationToken cancellationToken)
    {
        var directories = new Stack<string>();
        directories.Push(root);
        var visited = 0;

        // The && stops visited from growing once the stack is empty. The post-increment test
        // allows exactly 20000 pops: 0 through 19999 pass, and 20000 fails.
        while (directories.Count > 0 && visited++ < MaximumImportDirectories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = directories.Pop();
            string[] files;
            string[] children;
            try
            {
                // Both listings share one try, so a directory whose subfolders cannot be listed is
                // skipped with its subtree, and none of its own files are yielded.
                files = Directory.GetFiles(current, "*.blend", SearchOption.TopDirectoryOnly);
                children = Directory.GetDirectories(current);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var file in files)
            {
                yield return Path.GetFullPath(file);
            }

            foreach (var child in children)
            {
                directories.Push(child);
            }
        }
    }
}
