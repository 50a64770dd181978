using System.Diagnostics;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Processes;

namespace BlendDock.Infrastructure.Installs;

/// <summary>
/// Removes a Blender install the way its kind allows: a managed install is moved to the install
/// root's trash folder, an external one is handed to the uninstaller it registered.
/// </summary>
public sealed class BlenderUninstallService(ManagedBlenderInstaller installer)
{
    /// <summary>
    /// Managed wins over a registered command; an external install without one can't be removed.
    /// </summary>
    public static UninstallKind GetKind(BlenderInstall install) =>
        install.IsManaged ? UninstallKind.ManagedReversible
        : string.IsNullOrWhiteSpace(install.UninstallCommand) ? UninstallKind.NotAvailable
        : UninstallKind.RegisteredExternal;

    /// <summary>
    /// A managed removal has finished on return and reports its trash path. A registered
    /// uninstaller is only started, through the shell so it can ask for elevation, and reports its
    /// process id.
    /// </summary>
    public UninstallStartResult Start(BlenderInstall install, string installRoot)
    {
        var kind = GetKind(install);
        switch (kind)
        {
            case UninstallKind.ManagedReversible:
                return new UninstallStartResult(kind, installer.Uninstall(install, installRoot), null);
            case UninstallKind.RegisteredExternal:
                var arguments = WindowsCommandLineReader.Split(install.UninstallCommand!);
                var startInfo = new ProcessStartInfo(arguments[0]) { UseShellExecute = true };
                foreach (var argument in arguments.Skip(1))
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using (var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The registered uninstaller did not start."))
                {
                    return new UninstallStartResult(kind, string.Empty, process.Id);
                }
            default:
                throw new InvalidOperationException("This Blender installation has no uninstaller BlenDock can run.");
        }
    }
}
