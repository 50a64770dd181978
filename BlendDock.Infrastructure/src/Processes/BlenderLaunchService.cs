/*
 * Starts Blender processes, either with no file or with a project file, and registers each started
 * process with the shared tracker. Every query and update method hands straight off to that same
 * tracker. When a bridge is supplied, it adds its handshake settings to the start info before the
 * process starts. Its session id and token are then stored in the launch record, or empty strings
 * are stored when no bridge is available. The file-opening path checks that both files exist and
 * asks the tracker whether the file is already open before anything is started.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.Processes;

public sealed class BlenderLaunchService
{
    /// <summary>
    /// Shared record of open launches: the query methods delegate to it, and both open methods
    /// register each new process here.
    /// </summary>
    private RunningProjectTracker tracker;
    /// <summary>
    /// When null, no handshake is prepared and launch records carry empty bridge id and token.
    /// </summary>
    private BlenderSessionBridge? bridge;

    public BlenderLaunchService(RunningProjectTracker tracker, BlenderSessionBridge? bridge = null)
    {
        this.tracker = tracker;
        this.bridge = bridge;
    }

    public Task<IReadOnlyList<string>> GetOpenFilePathsAsync(CancellationToken cancellationToken = default)
        => tracker.GetOpenFilePathsAsync(cancellationToken);

    /// <summary>
    /// True when the tracker returns any record for the path, null meaning not open.
    /// </summary>
    public async Task<bool> IsOpenAsync(string filePath, CancellationToken cancellationToken = default)
        => await tracker.FindAsync(filePath, cancellationToken).ConfigureAwait(false) is not null;

    public Task<BlenderSessionRefresh> RefreshOpenSessionsAsync(CancellationToken cancellationToken = default)
        => tracker.RefreshSessionsAsync(cancellationToken);

    public Task UpdateOpenFilePathAsync(LaunchRecord launch, string filePath, CancellationToken cancellationToken = default)
        => tracker.UpdateFilePathAsync(launch, filePath, cancellationToken);

    public async Task<LaunchRecord> OpenBlankAsync(
        BlenderInstall install, Guid? originProjectId = null, CancellationToken cancellationToken = default)
    {
        // Validated before building start info, so a missing executable fails before any process
        // is attempted.
        if (!File.Exists(install.ExecutablePath))
        {
            throw new FileNotFoundException("The selected Blender executable is missing.", install.ExecutablePath);
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = install.ExecutablePath,
            UseShellExecute = false,
            WorkingDirectory = install.InstallDirectory,
        };
        // Must run before Process.Start because it writes environment variables and arguments into
        // startInfo, which only take effect at start; null means no bridge or preparation
        // declined.
        BlenderBridgeLaunch? bridgeLaunch = bridge?.PrepareLaunch(startInfo);
        // A null result becomes an exception, so no record is tracked for a process that was not
        // started.
        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Blender did not start.");
        // FilePath is left unset for a blank session; the start time is stored in UTC so it does
        // not depend on the local time zone.
        var record = new LaunchRecord
        {
            ExecutablePath = Path.GetFullPath(install.ExecutablePath),
            ProcessId = process.Id,
            ProcessStartUtc = process.StartTime.ToUniversalTime(),
            OriginProjectId = originProjectId,
            BridgeSessionId = bridgeLaunch?.SessionId ?? string.Empty,
            BridgeToken = bridgeLaunch?.Token ?? string.Empty,
        };
        await tracker.TrackAsync(record, cancellationToken).ConfigureAwait(false);

        return record;
    }

    /// <summary>
    /// Convenience overload that forwards with no origin project.
    /// </summary>
    public Task<LaunchRecord> OpenAsync(
        ProjectFileEntry file, BlenderInstall install, CancellationToken cancellationToken = default)
        => OpenAsync(file, install, originProjectId: null, cancellationToken);

    public async Task<LaunchRecord> OpenAsync(
        ProjectFileEntry file, BlenderInstall install, Guid? originProjectId,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(file.FilePath))
        {
            throw new FileNotFoundException("The project file is missing.", file.FilePath);
        }

        if (!File.Exists(install.ExecutablePath))
        {
            throw new FileNotFoundException("The selected Blender executable is missing.", install.ExecutablePath);
        }

        // The duplicate check happens before starting, so a file the tracker already knows about
        // never gets a second Blender process.
        if (await tracker.FindAsync(file.FilePath, cancellationToken).ConfigureAwait(false) is not null)
        {
            throw new ProjectAlreadyOpenException(file.FilePath);
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = install.ExecutablePath,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(file.FilePath) ?? string.Empty,
        };
        // The file argument is added before the bridge appends its own, so the list becomes: file,
        // --python, script.
        startInfo.ArgumentList.Add(file.FilePath);
        BlenderBridgeLaunch? bridgeLaunch = bridge?.PrepareLaunch(startInfo);

        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Blender did not start.");
        var record = new LaunchRecord
        {
            FilePath = Path.GetFullPath(file.FilePath),
            ExecutablePath = Path.GetFullPath(install.ExecutablePath),
            ProcessId = process.Id,
            ProcessStartUtc = process.StartTime.ToUniversalTime(),
            OriginProjectId = originProjectId,
            BridgeSessionId = bridgeLaunch?.SessionId ?? string.Empty,
            BridgeToken = bridgeLaunch?.Token ?? string.Empty,
        };
        await tracker.TrackAsync(record, cancellationToken).ConfigureAwait(false);

        return record;
    }
}

public sealed class ProjectAlreadyOpenException : InvalidOperationException
{
    /// <summary>
    /// Only the file name appears in the message, for example "/projects/scene.blend" gives
    /// "'scene.blend' is already open in Blender.".
    /// </summary>
    public ProjectAlreadyOpenException(string filePath)
        : base($"'{Path.GetFileName(filePath)}' is already open in Blender.")
    {
    }
}
