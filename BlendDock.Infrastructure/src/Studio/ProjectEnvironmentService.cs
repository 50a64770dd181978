using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BlendDock.Core.Inspection;
using BlendDock.Core.Models;
using BlendDock.Core.Studio;
using BlendDock.Infrastructure.BlendFiles;
using BlendDock.Infrastructure.Health;
using BlendDock.Infrastructure.Projects;

namespace BlendDock.Infrastructure.Studio;

/// <summary>
/// Exports a project's setup as a portable package and imports one back, and writes the Markdown
/// summary and the Handoff and Git-ready ZIPs from a package. Paths inside the project folder are
/// stored relative to it, so a package still resolves after the folder moved to another place.
/// </summary>
public sealed class ProjectEnvironmentService(
    IBlendFileInspectionCache inspectionCache,
    ProjectHealthService health,
    ProjectRegistryService projects,
    IEnumerable<IProjectEnvironmentProvider> providers)
{
    private const string SetupEntryName = "BlenDock/project.blendock-project";

    /// <summary>
    /// Nulls where the records allow none, and missing required members, fail the read, so a
    /// damaged file is refused instead of imported in part.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly string[] LargeFileExtensions =
        ["blend", "png", "jpg", "jpeg", "exr", "hdr", "tif", "tiff", "abc", "vdb", "fbx", "wav", "mp4"];

    private readonly IReadOnlyList<IProjectEnvironmentProvider> providerList = providers.ToArray();

    /// <summary>
    /// Only plain groups are exported. Automatic series groups are left out, and their files
    /// ungrouped, because an import rebuilds them from the file names.
    /// </summary>
    public async Task<ProjectEnvironmentPackage> CreateAsync(ProjectGroup project, CancellationToken cancellationToken = default)
    {
        var provider = FindProvider(project.ProviderId);
        var summary = await health.EvaluateProjectAsync(project, cancellationToken).ConfigureAwait(false);
        var root = string.IsNullOrWhiteSpace(project.FolderPath) ? null : Path.GetFullPath(project.FolderPath);
        var groups = project.FileGroups.Where(group => !group.IsIncrementalGroup).ToArray();
        var files = new List<ProjectEnvironmentFile>(project.Files.Count);
        foreach (var file in project.Files)
        {
            var snapshot = (await inspectionCache.LoadAsync(file.FilePath, cancellationToken: cancellationToken)
                .ConfigureAwait(false)).Snapshot;
            var groupId = groups.Any(group => group.Id == file.ManualGroupId) ? file.ManualGroupId : null;
            files.Add(new ProjectEnvironmentFile(
                file.Id,
                file.Name,
                RelativeTo(root, file.FilePath),
                Path.GetFullPath(file.FilePath),
                groupId,
                file.ResolvedCreatedVersion ?? file.Metadata?.FormatVersion,
                file.Remark,
                (snapshot?.Dependencies ?? []).Select(dependency => new ProjectEnvironmentDependency(
                    dependency.Kind.ToString(),
                    dependency.Name,
                    dependency.StoredPath,
                    RelativeTo(root, dependency.ResolvedPath) is { Length: > 0 } relative ? relative : dependency.ResolvedPath,
                    dependency.Availability.ToString())).ToArray()));
        }

        return new ProjectEnvironmentPackage
        {
            ProviderId = provider.Id,
            Project = new ProjectEnvironmentProject(
                project.Id,
                project.Name,
                root is null ? string.Empty : Path.GetFileName(root),
                project.PreferredBlenderVersion),
            Health = new ProjectEnvironmentHealth(
                summary.State,
                summary.TotalFiles,
                summary.IssueCount,
                summary.MissingFiles,
                summary.MissingBlenderVersions,
                summary.PreferredVersionMismatches,
                summary.StaleAnalyses,
                summary.MissingDependencies,
                summary.UnverifiedDependencies),
            Groups = groups.Select(group => new ProjectEnvironmentGroup(group.Id, group.Name, group.Remark)).ToArray(),
            Files = files,
            Libraries = project.SharedLibraries.Select(library => new ProjectEnvironmentLibrary(library.Name)).ToArray()
        };
    }

    public Task SaveAsync(ProjectEnvironmentPackage package, string filePath, CancellationToken cancellationToken = default)
        => WriteFileAsync(
            filePath,
            stream => JsonSerializer.SerializeAsync(stream, package, JsonOptions, cancellationToken),
            cancellationToken);

    /// <summary>
    /// A file that does not parse as a complete package, or that comes from a newer schema or an
    /// unknown project type, is refused with a message and nothing of it is returned.
    /// </summary>
    public async Task<ProjectEnvironmentPackage> LoadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ProjectEnvironmentPackage? package;
        try
        {
            await using var stream = File.OpenRead(filePath);
            package = await JsonSerializer.DeserializeAsync<ProjectEnvironmentPackage>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                $"{Path.GetFileName(filePath)} is damaged or is not a BlenDock project setup ({exception.Message}).",
                exception);
        }

        // Element nulls inside the lists are not covered by the serializer options.
        if (package is null || package.Groups.Contains(null!) || package.Libraries.Contains(null!)
            || package.Files.Any(file => file is null || file.Dependencies.Contains(null!)))
        {
            throw new InvalidDataException($"{Path.GetFileName(filePath)} is damaged or is not a BlenDock project setup.");
        }
        if (package.SchemaVersion > ProjectEnvironmentPackage.CurrentSchemaVersion)
        {
            throw new InvalidDataException(
                $"Project setup schema {package.SchemaVersion} is newer than this BlenDock version supports.");
        }
        FindProvider(package.ProviderId);
        return package;
    }

    /// <summary>
    /// Groups and libraries are matched by name, ignoring case, and only new ones are added. Each
    /// file resolves against this project's folder first, then its original path. A file found at
    /// neither is still registered, as missing, and counted as a path that needs locating. Library
    /// names come without a local folder, since a folder is set per PC.
    /// </summary>
    public async Task<ProjectEnvironmentImportResult> ImportAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        ProjectEnvironmentPackage package,
        CancellationToken cancellationToken = default)
    {
        FindProvider(package.ProviderId);
        var project = document.Projects.FirstOrDefault(candidate => candidate.Id == projectId)
            ?? throw new KeyNotFoundException("Project group was not found.");
        var root = string.IsNullOrWhiteSpace(project.FolderPath) ? null : Path.GetFullPath(project.FolderPath);

        var groupIds = new Dictionary<Guid, Guid>();
        var groupsAdded = 0;
        foreach (var source in package.Groups)
        {
            var group = project.FileGroups.FirstOrDefault(candidate =>
                candidate.Name.Equals(source.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (group is null)
            {
                group = new ProjectFileGroup { Name = source.Name.Trim(), Remark = source.Remark };
                project.FileGroups.Add(group);
                groupsAdded++;
            }
            groupIds[source.Id] = group.Id;
        }

        var registered = project.Files.Select(file => Path.GetFullPath(file.FilePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sources = new Dictionary<string, ProjectEnvironmentFile>(StringComparer.OrdinalIgnoreCase);
        int alreadyRegistered = 0, missing = 0;
        foreach (var file in package.Files)
        {
            string[] candidates = root is not null && file.RelativePath.Length > 0
                ? [Path.GetFullPath(Path.Combine(root, file.RelativePath)), Path.GetFullPath(file.OriginalPath)]
                : [Path.GetFullPath(file.OriginalPath)];
            var path = candidates.FirstOrDefault(File.Exists);
            if (path is null) missing++;
            path ??= candidates[0];
            if (!registered.Add(path)) alreadyRegistered++;
            else sources[path] = file;
        }

        // This service knows no installs, so the new files' version status waits for the next install
        // reconcile.
        var added = await projects.AddFilesAsync(document, projectId, sources.Keys, [], cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        foreach (var entry in added)
        {
            var source = sources[entry.FilePath];
            entry.DisplayName = source.Name == Path.GetFileName(entry.FilePath) ? string.Empty : source.Name;
            entry.Remark = source.Remark;
            entry.ManualGroupId = source.GroupId is { } id && groupIds.TryGetValue(id, out var groupId) ? groupId : null;
        }

        var librariesAdded = 0;
        foreach (var library in package.Libraries)
        {
            if (project.SharedLibraries.Any(mapping => mapping.Name.Equals(library.Name.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
            project.SharedLibraries.Add(new ProjectLibraryMapping { Name = library.Name.Trim() });
            librariesAdded++;
        }

        if (package.Project.PreferredBlenderVersion is { } preferred) project.PreferredBlenderVersion = preferred;
        // Imported group ids are set after the files were added, so series are reconciled again.
        ProjectRegistryService.ReconcileIncrementalFamilies(project);
        await projects.SaveAsync(document, cancellationToken).ConfigureAwait(false);
        return new ProjectEnvironmentImportResult(groupsAdded, added.Count, alreadyRegistered, missing, librariesAdded);
    }

    /// <summary>
    /// The new project takes the package's name and, when it still exists, the exporting PC's
    /// folder; otherwise files resolve only by their original paths.
    /// </summary>
    public async Task<(ProjectGroup Project, ProjectEnvironmentImportResult Result)> ImportAsProjectAsync(
        ProjectRegistryDocument document,
        ProjectEnvironmentPackage package,
        CancellationToken cancellationToken = default)
    {
        var provider = FindProvider(package.ProviderId);
        var project = await projects.AddProjectAsync(document, package.Project.Name, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        project.ProviderId = provider.Id;
        if (OriginalRoot(package) is { } root && Directory.Exists(root)) project.FolderPath = root;
        var result = await ImportAsync(document, project.Id, package, cancellationToken).ConfigureAwait(false);
        return (project, result);
    }

    public Task SaveReportAsync(ProjectEnvironmentPackage package, string filePath, CancellationToken cancellationToken = default)
    {
        var report = Encoding.UTF8.GetBytes(BuildReport(package));
        return WriteFileAsync(filePath, stream => stream.WriteAsync(report, cancellationToken).AsTask(), cancellationToken);
    }

    /// <summary>
    /// Both kinds carry the setup under BlenDock/. A Handoff adds the summary and, when asked, the
    /// .blend files and the files they use: those inside the project folder under Project/ at their
    /// relative place, the rest under External/. A Git-ready package adds .gitignore,
    /// .gitattributes (large files through Git LFS) and the summary as README.md, and warns about
    /// every path outside the project folder, since a repository cannot hold it. Files that cannot
    /// be found are listed in BlenDock/WARNINGS.txt.
    /// </summary>
    public async Task<ProjectPackageResult> CreatePackageAsync(
        ProjectEnvironmentPackage package,
        string outputPath,
        ProjectPackageKind kind,
        bool includeProjectFiles,
        bool includeExternalFiles,
        CancellationToken cancellationToken = default)
    {
        var root = OriginalRoot(package);
        var items = new List<(string Label, string RelativePath, string SourcePath, bool Include)>();
        foreach (var file in package.Files)
        {
            items.Add(($"Project file {file.Name}", file.RelativePath, file.OriginalPath, includeProjectFiles));
            foreach (var dependency in file.Dependencies.Where(dependency => dependency.ResolvedPath.Length > 0
                         && dependency.Availability != nameof(BlendFileDependencyAvailability.Packed)))
            {
                var relative = Path.IsPathFullyQualified(dependency.ResolvedPath) ? string.Empty : dependency.ResolvedPath;
                items.Add((
                    $"{dependency.Kind} {dependency.Name} used by {file.Name}",
                    relative,
                    relative.Length > 0 ? Path.Combine(root ?? string.Empty, relative) : dependency.ResolvedPath,
                    includeExternalFiles));
            }
        }

        var warnings = new List<string>();
        var target = await WriteFileAsync(outputPath, async stream =>
        {
            using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
            var entryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                if (kind == ProjectPackageKind.GitReady && item.RelativePath.Length == 0)
                    warnings.Add($"{item.Label} is outside the project folder: {item.SourcePath}");
                if (!item.Include || !included.Add(Path.GetFullPath(item.SourcePath))) continue;
                if (!File.Exists(item.SourcePath))
                {
                    warnings.Add($"{item.Label} was not found: {item.SourcePath}");
                    continue;
                }
                var entryName = item.RelativePath.Length > 0 ? "Project/" + item.RelativePath : "External/" + Path.GetFileName(item.SourcePath);
                for (var copy = 2; !entryNames.Add(entryName); copy++)
                    entryName = $"External/{copy}-{Path.GetFileName(item.SourcePath)}";
                await using var entry = archive.CreateEntry(entryName).Open();
                await using var source = File.OpenRead(item.SourcePath);
                await source.CopyToAsync(entry, cancellationToken).ConfigureAwait(false);
            }

            AddText(archive, SetupEntryName, JsonSerializer.Serialize(package, JsonOptions));
            if (kind == ProjectPackageKind.GitReady)
            {
                AddText(archive, ".gitignore", "# Blender backup and recovery files\n*.blend[0-9]\n*.blend[0-9][0-9]\n*.blend@\n__pycache__/\n");
                AddText(archive, ".gitattributes", string.Concat(LargeFileExtensions.Select(extension =>
                    $"*.{extension} filter=lfs diff=lfs merge=lfs -text\n")));
                AddText(archive, "README.md", BuildReport(package));
            }
            else
            {
                AddText(archive, "BlenDock/PROJECT-SUMMARY.md", BuildReport(package));
            }
            if (warnings.Count > 0) AddText(archive, "BlenDock/WARNINGS.txt", string.Join(Environment.NewLine, warnings) + Environment.NewLine);
        }, cancellationToken).ConfigureAwait(false);
        return new ProjectPackageResult(target, warnings);
    }

    private IProjectEnvironmentProvider FindProvider(string providerId)
        => providerList.FirstOrDefault(provider => provider.Supports(providerId))
           ?? throw new NotSupportedException($"This BlenDock version has no '{providerId}' project type.");

    /// <summary>
    /// Lists every file with its group, version and remark, and under it each missing or unverified
    /// dependency. A file absent on this PC is marked missing.
    /// </summary>
    private string BuildReport(ProjectEnvironmentPackage package)
    {
        var health = package.Health;
        var report = new StringBuilder()
            .AppendLine($"# {package.Project.Name}: project summary")
            .AppendLine()
            .AppendLine($"- Exported: {package.ExportedUtc.UtcDateTime:yyyy-MM-dd HH:mm} UTC")
            .AppendLine($"- Project type: {FindProvider(package.ProviderId).DisplayName}")
            .AppendLine($"- Preferred Blender: {package.Project.PreferredBlenderVersion?.ToString() ?? "none"}")
            .AppendLine($"- Health: {health.State}, {health.TotalFiles} files, {health.IssueCount} issues")
            .AppendLine($"- Missing files: {health.MissingFiles}; missing Blender versions: {health.MissingBlenderVersions}; " +
                        $"preferred-version mismatches: {health.PreferredVersionMismatches}; stale analyses: {health.StaleAnalyses}")
            .AppendLine($"- Missing dependencies: {health.MissingDependencies}; unverified dependencies: {health.UnverifiedDependencies}")
            .AppendLine()
            .AppendLine("## Files")
            .AppendLine();
        foreach (var file in package.Files)
        {
            var group = package.Groups.FirstOrDefault(candidate => candidate.Id == file.GroupId)?.Name;
            report.Append($"- {(file.RelativePath.Length > 0 ? file.RelativePath : file.OriginalPath)}")
                .Append(File.Exists(file.OriginalPath) ? string.Empty : " (missing)")
                .Append(group is null ? string.Empty : $", group {group}")
                .Append(file.SavedBlenderVersion is { } version ? $", Blender {version}" : string.Empty)
                .AppendLine(string.IsNullOrWhiteSpace(file.Remark) ? string.Empty : $": {file.Remark}");
            foreach (var dependency in file.Dependencies.Where(dependency =>
                         dependency.Availability is nameof(BlendFileDependencyAvailability.Missing) or nameof(BlendFileDependencyAvailability.Unverified)))
            {
                report.AppendLine($"  - {dependency.Availability} {dependency.Kind} {dependency.Name}: {dependency.StoredPath}");
            }
        }
        if (package.Libraries.Count > 0)
        {
            report.AppendLine().AppendLine("## Shared libraries").AppendLine();
            foreach (var library in package.Libraries) report.AppendLine($"- {library.Name}");
        }
        return report.ToString();
    }

    /// <summary>
    /// Forward slashes keep the path the same on every PC. A path outside the folder, or with no
    /// folder to compare, gives an empty string.
    /// </summary>
    private static string RelativeTo(string? root, string path)
    {
        if (root is null || string.IsNullOrWhiteSpace(path)) return string.Empty;
        var full = Path.GetFullPath(path);
        var prefix = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full[prefix.Length..].Replace('\\', '/') : string.Empty;
    }

    /// <summary>
    /// The package keeps only the folder's name, so the exporting PC's folder is recovered from the
    /// first file stored relative to it: "sub/a.blend" at C:\p\sub\a.blend gives C:\p. Null when no
    /// file lies inside the folder.
    /// </summary>
    private static string? OriginalRoot(ProjectEnvironmentPackage package)
        => package.Files.FirstOrDefault(file => file.RelativePath.Length > 0 && Path.IsPathFullyQualified(file.OriginalPath)) is { } file
            ? Path.GetFullPath(Path.Combine([Path.GetDirectoryName(file.OriginalPath)!, .. file.RelativePath.Split('/').Skip(1).Select(_ => "..")]))
            : null;

    private static void AddText(ZipArchive archive, string entryName, string text)
    {
        using var writer = new StreamWriter(archive.CreateEntry(entryName).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    /// <summary>
    /// Writes beside the target and moves over it only when complete, so a failed or cancelled
    /// export keeps no partial file and leaves an earlier one in place.
    /// </summary>
    private static async Task<string> WriteFileAsync(string filePath, Func<Stream, Task> write, CancellationToken cancellationToken)
    {
        var target = Path.GetFullPath(filePath);
        var staging = $"{target}.writing-{Guid.NewGuid():N}";
        try
        {
            await using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                await write(stream).ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(staging, target, overwrite: true);
            return target;
        }
        finally
        {
            File.Delete(staging);
        }
    }
}
