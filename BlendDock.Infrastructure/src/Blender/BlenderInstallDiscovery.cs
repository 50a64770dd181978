/*
 * Finds Blender executables on the machine and returns the ones the probe accepts, newest version
 * first. Candidate paths come from Windows uninstall registry entries, from PATH directories, and
 * from bounded breadth-first scans of a set of root folders. All candidates go into one dictionary
 * keyed by full path, ignoring case, which merges a managed flag and an uninstall command for each
 * path. The candidate search runs synchronously on a pool thread; each candidate is then probed in
 * turn, and the results are deduplicated and sorted. Registry entries are added first, so their
 * uninstall commands win when a later source finds the same file.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Runtime;
using Microsoft.Win32;

namespace BlendDock.Infrastructure.Blender;

public sealed class BlenderInstallDiscovery(BlenderExecutableProbe probe, AppPaths paths)
{
    /// <summary>
    /// Caps how many directories a single ScanRoot call dequeues, whatever their depth; each root
    /// gets its own budget.
    /// </summary>
    private const int MaximumDirectories = 20_000;
    /// <summary>
    /// The root is depth 0. A folder at depth 5 is still checked for blender.exe, but its
    /// subfolders are not queued, so depths 0 through 5 are examined.
    /// </summary>
    private const int MaximumDepth = 5;

    public async Task<IReadOnlyList<BlenderInstall>> DiscoverAsync(
        BlendDockSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Directory walking and registry reads are blocking calls, so the whole candidate search
        // runs on a thread-pool thread.
        var candidates = await Task.Run(() => FindCandidates(settings, cancellationToken), cancellationToken).ConfigureAwait(false);
        var installs = new List<BlenderInstall>();

        // Candidates are probed one at a time in case-insensitive path order. This makes the
        // result list, and which duplicate the grouping below keeps, independent of dictionary
        // order.
        foreach (var candidate in candidates.OrderBy(static item => item.Key, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Candidates for which the probe returns null are left out.
            var install = await probe.ProbeAsync(candidate.Key, candidate.Value.Managed, candidate.Value.Uninstall, cancellationToken).ConfigureAwait(false);
            if (install is not null)
            {
                installs.Add(install);
            }
        }

        // Two candidates can report the same executable path. Grouping by its full path keeps the
        // first one probed, and installs with equal versions are ordered by path.
        return installs
            .GroupBy(static install => Path.GetFullPath(install.ExecutablePath), StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .OrderByDescending(static install => install.Version)
            .ThenBy(static install => install.ExecutablePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private Dictionary<string, (bool Managed, string? Uninstall)> FindCandidates(
        BlendDockSettings settings,
        CancellationToken cancellationToken)
    {
        // Keys are full paths compared without case, so the same blender.exe found by the registry
        // and by a folder scan lands in one entry.
        var candidates = new Dictionary<string, (bool Managed, string? Uninstall)>(StringComparer.OrdinalIgnoreCase);
        // Order matters: registry candidates go in before PATH and folder scans, so their
        // uninstall commands are the ones AddCandidate keeps.
        AddRegistryCandidates(candidates);
        AddPathCandidates(candidates);

        // Roots that resolve to the same full path, with or without a trailing separator, are
        // scanned only once. The merged root counts as managed if any of its entries was managed.
        var roots = GetRoots(settings)
            .GroupBy(static root => Path.GetFullPath(root.Path).TrimEnd(Path.DirectorySeparatorChar), StringComparer.OrdinalIgnoreCase)
            .Select(static group => (Path: group.Key, Managed: group.Any(static root => root.Managed)));

        foreach (var root in roots)
        {
            ScanRoot(root.Path, root.Managed, candidates, cancellationToken);
        }

        return candidates;
    }

    private IEnumerable<(string Path, bool Managed)> GetRoots(BlendDockSettings settings)
    {
        // The configured install root, or the default one when none is set, is the only root that
        // is always marked managed.
        yield return (settings.InstallRoot ?? paths.InstallRoot, true);
        yield return (paths.ApplicationRoot, false);
        foreach (var root in settings.BlenderScanRoots.Where(static value => !string.IsNullOrWhiteSpace(value)))
        {
            // A user scan root is treated as managed only when it lies inside the install root.
            yield return (root, IsInside(root, settings.InstallRoot ?? paths.InstallRoot));
        }
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrWhiteSpace(programFiles))
        {
            yield return (Path.Combine(programFiles, "Blender Foundation"), false);
        }
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            yield return (Path.Combine(localAppData, "Programs", "Blender Foundation"), false);
        }
        foreach (var root in FindPortableBlenderRoots())
        {
            yield return (root, false);
        }
    }

    private static void AddPathCandidates(IDictionary<string, (bool Managed, string? Uninstall)> candidates)
    {
        // A missing PATH becomes an empty string, which yields no entries.
        var variable = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var part in variable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Surrounding quotes on a PATH entry, as in "C:\Program Files\Blender", are removed
            // before blender.exe is appended.
            var path = Path.Combine(part.Trim('"'), "blender.exe");
            if (File.Exists(path))
            {
                AddCandidate(candidates, path, false, null);
            }
        }
    }

    /// <summary>
    /// Looks only one level deep: D:\Blender-4.1 is returned, but D:\Apps\Blender is not. If the
    /// drives cannot be listed, the set comes back empty, and a drive whose root cannot be read is
    /// skipped.
    /// </summary>
    private static IReadOnlyCollection<string> FindPortableBlenderRoots()
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch (IOException)
        {
            return roots;
        }
        catch (UnauthorizedAccessException)
        {
            return roots;
        }

        // Only drives that are ready and of fixed type are searched.
        foreach (var drive in drives.Where(static drive => drive.IsReady && drive.DriveType == DriveType.Fixed))
        {
            string[] directories;
            try
            {
                directories = Directory.GetDirectories(drive.RootDirectory.FullName);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var directory in directories)
            {
                if (IsBlenderDirectory(directory))
                {
                    roots.Add(directory);
                }
            }
        }

        return roots;
    }

    private static bool IsBlenderDirectory(string path) =>
        Path.GetFileName(path).Contains("blender", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Applied to child folders only, never to the scan root itself. Names starting with a dot and
    /// the exact names listed here are not descended into.
    /// </summary>
    private static bool ShouldSkipDirectory(string path)
    {
        var name = Path.GetFileName(path);
        return name.StartsWith('.') ||
            name.StartsWith("_source", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("source", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("src", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("tests", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("docs", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("backups", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("artifacts", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("bin", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("obj", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("ui-preview", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Breadth-first walk from the root that records each blender.exe found in a visited folder,
    /// tagged with the root's managed flag. A root that does not exist is ignored.
    /// </summary>
    private static void ScanRoot(
        string root,
        bool managed,
        IDictionary<string, (bool Managed, string? Uninstall)> candidates,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        var pending = new Queue<(string Path, int Depth)>();
        pending.Enqueue((Path.GetFullPath(root), 0));
        var visited = 0;
        // visited counts dequeues, so at most MaximumDirectories folders are examined. Anything
        // still queued past that point is dropped.
        while (pending.Count > 0 && visited++ < MaximumDirectories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = pending.Dequeue();
            var executable = Path.Combine(current.Path, "blender.exe");
            if (File.Exists(executable))
            {
                AddCandidate(candidates, executable, managed, null);
            }

            if (current.Depth >= MaximumDepth)
            {
                continue;
            }

            // A folder whose children cannot be listed is skipped without stopping the walk; its
            // own blender.exe check has already happened.
            try
            {
                foreach (var directory in Directory.EnumerateDirectories(current.Path))
                {
                    if (!ShouldSkipDirectory(directory))
                    {
                        pending.Enqueue((directory, current.Depth + 1));
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static void AddRegistryCandidates(IDictionary<string, (bool Managed, string? Uninstall)> candidates)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        AddWindowsRegistryCandidates(candidates);
    }

    [SupportedOSPlatform("windows")]
    private static void AddWindowsRegistryCandidates(IDictionary<string, (bool Managed, string? Uninstall)> candidates)
    {
        // On a 64-bit system both registry views are read, so entries written under either view
        // are found.
        var views = Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : [RegistryView.Registry32];
        // Both machine-wide and per-user uninstall entries are read, each in every view.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in views)
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (uninstall is null)
                    {
                        continue;
                    }

                    foreach (var child in uninstall.GetSubKeyNames())
                    {
                        // A subkey that cannot be opened or read is skipped, and the rest are still read.
                        try
                        {
                            using var key = uninstall.OpenSubKey(child);
                            var displayName = key?.GetValue("DisplayName") as string;
                            // Only entries whose DisplayName starts with "Blender", ignoring case,
                            // are considered; a missing or non-string name is skipped.
                            if (displayName?.StartsWith("Blender", StringComparison.OrdinalIgnoreCase) != true)
                            {
                                continue;
                            }
                            var installLocation = key?.GetValue("InstallLocation") as string;
                            var displayIcon = key?.GetValue("DisplayIcon") as string;
                            // The quiet uninstall command is preferred, and the plain one is used
                            // only when the quiet one is absent.
                            var uninstallCommand = key?.GetValue("QuietUninstallString") as string ?? key?.GetValue("UninstallString") as string;
                            var executable = ResolveRegisteredExecutable(installLocation, displayIcon);
                            if (executable is not null)
                            {
                                AddCandidate(candidates, executable, false, uninstallCommand);
                            }
                        }
                        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or SecurityException)
                        {
                        }
                    }
                }
                catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or SecurityException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Turns an uninstall entry's InstallLocation and DisplayIcon into an existing blender.exe
    /// path, or returns null. InstallLocation wins when it leads to an existing file, and it may
    /// name either the .exe itself or its folder.
    /// </summary>
    private static string? ResolveRegisteredExecutable(string? installLocation, string? displayIcon)
    {
        if (!string.IsNullOrWhiteSpace(installLocation))
        {
            var location = Environment.ExpandEnvironmentVariables(installLocation.Trim().Trim('"'));
            var candidate = Path.GetExtension(location).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                ? location
                : Path.Combine(location, "blender.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        if (string.IsNullOrWhiteSpace(displayIcon))
        {
            return null;
        }

        // A quoted DisplayIcon keeps only the text inside the quotes. An unquoted one such as
        // C:\Blender\blender.exe,0 loses its ",0" icon index. Only a numeric suffix after the last
        // comma is removed, so a comma in a folder name stays.
        var value = Environment.ExpandEnvironmentVariables(displayIcon.Trim());
        if (value.StartsWith('"'))
        {
            var quoteIndex = value.IndexOf('"', 1);
            // Requiring quoteIndex > 1 means a value with no closing quote, or an empty quoted
            // pair, is not sliced and is left to the Trim below.
            if (quoteIndex > 1)
            {
                value = value[1..quoteIndex];
            }
        }
        else
        {
            var iconIndex = value.LastIndexOf(',');
            if (iconIndex > 0 && int.TryParse(value[(iconIndex + 1)..].Trim(), out _))
            {
                value = value[..iconIndex].Trim();
            }
        }

        value = value.Trim('"');
        if (Path.GetFileName(value).Equals("blender.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(value))
        {
            return value;
        }

        // When the icon points at another file, such as C:\Blender\blender-launcher.exe, the
        // blender.exe beside it is tried instead.
        var sibling = Path.Combine(Path.GetDirectoryName(value) ?? string.Empty, "blender.exe");
        return File.Exists(sibling) ? sibling : null;
    }

    /// <summary>
    /// Merges a finding into the dictionary: managed is ORed across sources, and the first
    /// non-blank uninstall command is kept. For example, a registry entry adds (false, U), then a
    /// managed-root scan finds the same file, and the entry becomes (true, U).
    /// </summary>
    private static void AddCandidate(
        IDictionary<string, (bool Managed, string? Uninstall)> candidates,
        string executable,
        bool managed,
        string? uninstall)
    {
        var path = Path.GetFullPath(executable);
        if (!candidates.TryGetValue(path, out var existing))
        {
            candidates[path] = (managed, uninstall);
            return;
        }

        candidates[path] = (existing.Managed || managed, string.IsNullOrWhiteSpace(existing.Uninstall) ? uninstall : existing.Uninstall);
    }

    /// <summary>
    /// Appending a separator to both paths means D:\Blender2 does not count as inside D:\Blender,
    /// while D:\Blender\4.2 does. Paths that cannot be resolved yield false.
    /// </summary>
    private static bool IsInside(string candidate, string root)
    {
        try
        {
            var candidatePath = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return candidatePath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
