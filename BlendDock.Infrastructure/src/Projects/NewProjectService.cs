/*
 * Creates a new .blend project file by running the install's executable headless with factory
 * settings and a Python expression that saves the main file to the target. It then registers the
 * file with the project and opens it through the launcher. It refuses to overwrite an existing
 * file, and on cancellation it kills the creating process before rethrowing.
 */
using System.Diagnostics;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Processes;

namespace BlendDock.Infrastructure.Projects;

public sealed class NewProjectService(
    ProjectRegistryService projects,
    BlenderLaunchService launcher
)
{
    public async Task<ProjectFileEntry> CreateAsync(
        ProjectRegistryDocument document,
        Guid projectId,
        string filePath,
        BlenderInstall install,
        IReadOnlyCollection<BlenderInstall> installs,
        CancellationToken cancellationToken = default
    )
    {
        // Forces the extension, so shot.txt becomes shot.blend and a bare shot gains .blend; the
        // existence check then applies to the real output path.
        var target = Path.GetFullPath(Path.ChangeExtension(filePath, ".blend"));
        if (File.Exists(target))
        {
            throw new IOException("A file already exists at the selected path.");
        }

        // The folder is created first so the save has somewhere to write.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = install.ExecutablePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(target)!,
            },
        };
        process.StartInfo.ArgumentList.Add("--background");
        process.StartInfo.ArgumentList.Add("--factory-startup");
        process.StartInfo.ArgumentList.Add("--python-expr");
        // ArgumentList passes the whole expression as a single argument, however many spaces or
        // quotes the path adds.
        process.StartInfo.ArgumentList.Add(
            "import bpy; bpy.ops.wm.save_as_mainfile(filepath="
                + ToPythonString(target)
                + ")"
        );
        if (!process.Start())
        {
            throw new InvalidOperationException(
                "Blender did not start project creation."
            );
        }

        try
        {
            await process
                .WaitForExitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole tree only if it is still running, so a cancelled create does not
            // keep writing; the original cancellation is rethrown.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }

            throw;
        }
        // Both a nonzero exit and a missing output count as failure, because a clean exit does not
        // prove the save happened.
        if (process.ExitCode != 0 || !File.Exists(target))
        {
            throw new InvalidOperationException(
                "Blender could not create the project file."
            );
        }

        var entry = await projects
            .AddFileAsync(
                document,
                projectId,
                target,
                installs,
                cancellationToken: cancellationToken
            )
            .ConfigureAwait(false);
        await launcher
            .OpenAsync(entry, install, projectId, cancellationToken)
            .ConfigureAwait(false);
        return entry;
    }

    /// <summary>
    /// Builds a single-quoted Python literal, escaping backslashes before quotes; C:\a\it's becomes
    /// 'C:\\a\\it\'s'. Reversing the order would double the backslash just added for the quote.
    /// </summary>
    private static string ToPythonString(string value) =>
        "'"
        + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace(
            "'",
            "\\'",
            StringComparison.Ordinal
        )
        + "'";
}
