/*
 * Installs a verified ZIP package into a folder under the install root, and uninstalls by moving
 * that folder into a trash folder that can be purged later. Installation extracts into a uniquely
 * named staging folder and writes a JSON manifest there. It then renames the staging folder to its
 * final name, so a partly extracted build never sits under that name. Uninstall walks up from the
 * executable to find the folder holding the manifest, and moves it only if it lies directly under
 * the install root.
 */
using BlendDock.Core.Models;
using System.Text.Json;

namespace BlendDock.Infrastructure.Installs;

public sealed record UninstallStartResult(UninstallKind Kind, string TrashPath, int? ProcessId);

public sealed class ManagedBlenderInstaller
{
    /// <summary>
    /// Limits on the entry count and on the total declared uncompressed size (12 GiB), both checked
    /// during extraction.
    /// </summary>
    private const int MaximumEntries = 200_000;
    private const long MaximumExpandedBytes = 12L * 1024 * 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public async Task<string> InstallAsync(ReleaseArtifact artifact, string packagePath, string installRoot, CancellationToken cancellationToken = default)
    {
        if (artifact.PackageKind != PackageKind.Zip) throw new NotSupportedException("Managed installation currently requires the official ZIP package.");
        Directory.CreateDirectory(installRoot);
        // Uses up to twelve characters of the build hash, so a hash "abcdef1234567890" with a
        // version that formats as 4.2 gives the folder "blender-4.2-abcdef123456".
        var hashPart = string.IsNullOrWhiteSpace(artifact.BuildHash) ? string.Empty : "-" + artifact.BuildHash[..Math.Min(12, artifact.BuildHash.Length)];
        var target = Path.Combine(Path.GetFullPath(installRoot), $"blender-{artifact.Version}{hashPart}");
        if (Directory.Exists(target)) throw new IOException("That Blender build is already installed.");
        // The staging folder is a sibling of the target, so the final Directory.Move is a rename
        // on the same volume.
        var staging = target + ".installing-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        // Any failure, including cancellation, deletes the staging folder and rethrows.
        try
        {
            await ExtractZipAsync(packagePath, staging, cancellationToken).ConfigureAwait(false);
            // Takes the first blender.exe found at any depth; its path relative to staging stays
            // valid after the rename.
            var executable = Directory.EnumerateFiles(staging, "blender.exe", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidDataException("The package does not contain blender.exe.");
            var relativeExecutable = Path.GetRelativePath(staging, executable);
            var manifest = new ManagedInstallManifest
            {
                Version = artifact.Version.ToString(),
                BuildHash = artifact.BuildHash,
                SourceUri = artifact.DownloadUri.AbsoluteUri,
                ExecutableRelativePath = relativeExecutable,
                InstalledUtc = DateTimeOffset.UtcNow
            };
            await File.WriteAllTextAsync(Path.Combine(staging, ManagedInstallManifest.FileName), JsonSerializer.Serialize(manifest, JsonOptions), cancellationToken).ConfigureAwait(false);
            Directory.Move(staging, target);
            return Path.Combine(target, relativeExecutable);
        }
        catch { if (Directory.Exists(staging)) Directory.Delete(staging, true); throw; }
    }

    public string Uninstall(BlenderInstall install, string installRoot)
    {
        if (!install.IsManaged) throw new InvalidOperationException("BlenDock cannot remove an external Blender installation.");
        var root = FindManagedRoot(install.ExecutablePath, installRoot) ?? throw new InvalidOperationException("The managed-install manifest is missing.");
        // The folder holding the manifest must be a direct child of the install root, compared
        // case-insensitively with trailing separators ignored.
        if (!string.Equals(Directory.GetParent(root)?.FullName.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The managed installation is not a direct child of the install root.");
        var trash = Path.Combine(Path.GetFullPath(installRoot), ".trash");
        Directory.CreateDirectory(trash);
        // A timestamp plus a GUID keeps repeated uninstalls of the same build from colliding in
        // the trash.
        var target = Path.Combine(trash, $"{Path.GetFileName(root)}-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}");
        Directory.Move(root, target);
        return target;
    }

    public void PurgeTrash(string installRoot)
    {
        var installFull = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var trashRoot = Path.GetFullPath(Path.Combine(installFull, ".trash"));
        // Checks that the resolved trash path stays inside the install root before the recursive
        // delete.
        if (!trashRoot.StartsWith(installFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid trash path.");
        if (Directory.Exists(trashRoot)) Directory.Delete(trashRoot, true);
    }

    private static async Task ExtractZipAsync(string packagePath, string destination, CancellationToken cancellationToken)
    {
        using var archive = System.IO.Compression.ZipFile.OpenRead(packagePath);
        if (archive.Entries.Count > MaximumEntries) throw new InvalidDataException("The package contains too many entries.");
        var destinationRoot = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        long expandedBytes = 0;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Adds each entry's declared uncompressed length, before that entry is written.
            expandedBytes += entry.Length;
            if (expandedBytes > MaximumExpandedBytes) throw new InvalidDataException("The expanded package is larger than the safety limit.");
            var target = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
            // Rejects entries such as "../x" that resolve outside the staging folder; the trailing
            // separator on the root stops a sibling such as "staging2" from passing the prefix
            // test.
            if (!target.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The package contains an unsafe path.");
            // An entry with an empty Name is a directory entry.
            if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(target); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var source = entry.Open();
            // With CreateNew, a second entry with the same path throws instead of overwriting the
            // first.
            await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, useAsync: true);
            await source.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }
    }

    private static string? FindManagedRoot(string executablePath, string installRoot)
    {
        var rootFull = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var current = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(executablePath))!);
        // Walks up from the executable's folder while still under the install root and returns the
        // nearest folder holding a manifest, or null once it leaves the root.
        while (current != null && current.FullName.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(Path.Combine(current.FullName, ManagedInstallManifest.FileName))) return current.FullName;
            current = current.Parent;
        }
        return null;
    }
}

/// <summary>
/// InstallAsync writes this as indented JSON into the install folder, and FindManagedRoot looks for
/// a file with this name.
/// </summary>
public sealed class ManagedInstallManifest
{
    public const string FileName = "blenddock-install.json";
    public int SchemaVersion { get; set; } = 1;
    public string Version { get; set; } = string.Empty;
    public string? BuildHash { get; set; }
    public string SourceUri { get; set; } = string.Empty;
    public string ExecutableRelativePath { get; set; } = string.Empty;
    public DateTimeOffset InstalledUtc { get; set; }
}
