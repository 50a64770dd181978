/*
 * Describes one installed Blender build, locating its directory from the executable path.
 */
namespace BlendDock.Core.Models;

public sealed record BlenderInstall(
    string Id,
    Versioning.BlenderVersion Version,
    string ExecutablePath,
    string BuildHash,
    BuildChannel Channel,
    CpuArchitecture Architecture,
    bool IsManaged,
    string? UninstallCommand = null)
{
    /// <summary>
    /// Empty when the path has no directory part.
    /// </summary>
    public string InstallDirectory => Path.GetDirectoryName(ExecutablePath) ?? string.Empty;
}
