using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace BlendDock.Infrastructure.Updates;

/// <summary>
/// The apply launch AppUpdateInstaller.StartApply starts, run before anything else exists: it
/// waits for the old BlenDock to exit, moves each file the update replaces into a backup, copies
/// the staged file in, and puts the backup back when any step fails. Then it starts BlenDock again
/// with --updated-from &lt;old version&gt; or --update-failed.
/// </summary>
public static class AppUpdateApplier
{
    /// <summary>
    /// Kept in the application folder, because Windows can move a running executable only within
    /// its own volume. CleanUp removes it after the restart.
    /// </summary>
    internal const string BackupFolderName = ".update-backup";
    private const string ApplyArgument = "--apply-update";
    private const string FromArgument = "--from";
    private const string WaitArgument = "--wait";

    public static bool IsApplyRequest(string[] args) =>
        args.Contains(ApplyArgument, StringComparer.OrdinalIgnoreCase);

    internal static string[] ApplyArguments(string planPath, string currentVersion, int processId) =>
        [ApplyArgument, planPath, FromArgument, currentVersion, WaitArgument, processId.ToString(CultureInfo.InvariantCulture)];

    /// <summary>
    /// Returns 0 when the files were replaced and 1 when the old files were kept.
    /// </summary>
    public static int Run(string appDirectory, string[] args)
    {
        var backup = Path.Combine(appDirectory, BackupFolderName);
        var replaced = new List<string>();
        bool updated;
        try
        {
            WaitForExit(ValueAfter(args, WaitArgument));
            var plan = AppUpdatePlan.TryRead(ValueAfter(args, ApplyArgument) ?? string.Empty)
                ?? throw new InvalidDataException("The update plan is missing or unreadable.");
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            foreach (var source in Directory.GetFiles(plan.Folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var relative = Path.GetRelativePath(plan.Folder, source);
                var target = Path.Combine(appDirectory, relative);
                // Moving the old file, rather than copying it, also works for the running executable.
                if (File.Exists(target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(backup, relative))!);
                    File.Move(target, Path.Combine(backup, relative));
                }

                replaced.Add(relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target);
            }

            updated = true;
        }
        catch (Exception)
        {
            // Whatever went wrong, the old files go back and BlenDock is started again.
            Restore(appDirectory, backup, replaced);
            updated = false;
        }

        Relaunch(appDirectory, updated ? ["--updated-from", ValueAfter(args, FromArgument) ?? string.Empty] : ["--update-failed"]);
        return updated ? 0 : 1;
    }

    private static void Restore(string appDirectory, string backup, List<string> replaced)
    {
        foreach (var relative in replaced)
        {
            var target = Path.Combine(appDirectory, relative);
            var saved = Path.Combine(backup, relative);
            if (File.Exists(saved))
                File.Move(saved, target, true);
            else if (File.Exists(target))
                File.Delete(target);
        }
    }

    private static void WaitForExit(string? processId)
    {
        if (!int.TryParse(processId, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            return;
        try
        {
            using var process = Process.GetProcessById(id);
            if (!process.WaitForExit(TimeSpan.FromMinutes(1)))
                throw new TimeoutException("The previous BlenDock did not close.");
        }
        catch (ArgumentException)
        {
            // It has already exited.
        }
    }

    /// <summary>
    /// The apply launch runs BlenDock's executable from the application folder, so the same file
    /// name there is BlenDock again; when the folder has no such file, nothing is started.
    /// </summary>
    private static void Relaunch(string appDirectory, string[] arguments)
    {
        var executable = Path.Combine(appDirectory, Path.GetFileName(Environment.ProcessPath ?? string.Empty));
        if (!File.Exists(executable))
            return;
        var start = new ProcessStartInfo(executable) { WorkingDirectory = appDirectory };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        try
        {
            Process.Start(start)?.Dispose();
        }
        catch (Win32Exception)
        {
            // The exit code still reports the outcome.
        }
    }

    private static string? ValueAfter(string[] args, string name)
    {
        var index = Array.FindIndex(args, arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}

/// <summary>
/// What AppUpdateInstaller.PrepareAsync writes last and the apply launch reads: the version and the
/// folder its verified package was unpacked into.
/// </summary>
internal sealed record AppUpdatePlan(string Version, string Folder)
{
    public const string FileName = "apply.json";

    /// <summary>
    /// Null when the file is missing or is not a plan.
    /// </summary>
    public static AppUpdatePlan? TryRead(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<AppUpdatePlan>(File.ReadAllText(path)) is { Version: not null, Folder: not null } plan ? plan : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            return null;
        }
    }
}
