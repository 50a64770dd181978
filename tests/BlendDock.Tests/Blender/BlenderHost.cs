using System.Text.Json;
using BlendDock.Infrastructure.Installs;
using BlendDock.Infrastructure.Runtime;

namespace BlendDock.Tests.Blender;

/// <summary>
/// The repository's Blender wrapper and bridge script, and installs laid out as the app lays out
/// its own.
/// </summary>
internal static class BlenderHost
{
    internal static readonly string RepoRoot = FindRepoRoot(AppContext.BaseDirectory);

    public static string Wrapper { get; } = Path.Combine(RepoRoot, "stubs", "blender", "blender.exe");

    /// <summary>Puts the bridge script where the app build copies it, next to the program.</summary>
    public static void CopyBridgeScript(AppPaths paths)
    {
        var script = Path.Combine(paths.ApplicationRoot, "Assets", "Blender", "blendock_bridge.py");
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        File.Copy(Path.Combine(RepoRoot, "BlendDock.App", "Assets", "Blender", "blendock_bridge.py"), script);
    }

    /// <summary>Writes a shell script and makes it executable.</summary>
    public static void WriteScript(string path, string text)
    {
        File.WriteAllText(path, text);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// A managed install as ManagedBlenderInstaller leaves it: a folder in the install root with
    /// the manifest beside the executable's folder.
    /// </summary>
    public static string CreateManagedInstall(AppPaths paths)
    {
        var root = Path.Combine(paths.InstallRoot, "blender-4.2.1-396f546c9d82");
        var executable = Path.Combine(root, "blender-4.2.1-windows-x64", "blender.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
        File.Copy(Wrapper, executable);
        File.WriteAllText(Path.Combine(root, ManagedInstallManifest.FileName), JsonSerializer.Serialize(new ManagedInstallManifest
        {
            Version = "4.2.1",
            BuildHash = "396f546c9d82",
            SourceUri = "https://cdn.builder.blender.org/download/daily/blender-4.2.1-lts+v42.396f546c9d82-windows.amd64-release.zip",
            ExecutableRelativePath = Path.Combine("blender-4.2.1-windows-x64", "blender.exe"),
        }));
        return executable;
    }

    private static string FindRepoRoot(string start) =>
        File.Exists(Path.Combine(start, "BlendDock.sln")) ? start : FindRepoRoot(Path.GetDirectoryName(start.TrimEnd(Path.DirectorySeparatorChar))!);
}
