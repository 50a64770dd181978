/*
 * Turns an exception into a plain-text report of process, runtime, culture and exception details,
 * writes it to the crash log folder and prunes old reports. The public TryWrite serializes calls
 * under a lock, suppresses repeats of the same exception and returns the written path or null. It
 * catches every exception, so it does not throw to its caller.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace BlendDock.Infrastructure.Runtime;

/// <summary>
/// Writes plain-text diagnostics for unhandled exceptions.
/// Reports stay on the local machine.
/// </summary>
public sealed class CrashLogService
{
    private readonly AppPaths paths;
    private const int RetainedLogCount = 20;
    private readonly Lock gate = new();
    /// <summary>
    /// These three fields remember the last report for duplicate suppression, and sequence keeps
    /// file names distinct within a process.
    /// </summary>
    private Exception? lastException;
    private DateTimeOffset lastWriteUtc;
    private string? lastPath;
    private int sequence;

    public CrashLogService(AppPaths paths)
    {
        this.paths = paths;
    }

    public string DirectoryPath => paths.CrashLogRoot;

    public string? TryWrite(Exception exception, string source, bool isTerminating)
    {
        try
        {
            using var _ = gate.EnterScope();
            var timestamp = DateTimeOffset.UtcNow;
            // If the same exception object is reported again within 5 seconds, for example from
            // two handlers, the earlier path is returned and nothing is written. An equal but
            // distinct exception object still gets its own report.
            if (ReferenceEquals(lastException, exception) && timestamp - lastWriteUtc < TimeSpan.FromSeconds(5))
                return lastPath;

            lastException = exception;
            lastWriteUtc = timestamp;
            var report = BuildReport(exception, source, isTerminating, timestamp);
            lastPath = TryWrite(paths.CrashLogRoot, report, timestamp);
            return lastPath;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the new file's path, or null when the folder or the file cannot be written.
    /// </summary>
    private string? TryWrite(string directory, string contents, DateTimeOffset timestamp)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // The millisecond timestamp, process id and incremented sequence keep names unique
            // even when two reports land in the same millisecond.
            var name = $"crash-{timestamp:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}-{++sequence}.log";
            var path = Path.Combine(directory, name);
            File.WriteAllText(path, contents, new UTF8Encoding(false));
            // Keeps the 20 newest reports by last write time and deletes the rest. A delete that
            // fails with an I/O or access error is skipped.
            foreach (var stale in Directory.EnumerateFiles(directory, "crash-*.log")
                         .OrderByDescending(File.GetLastWriteTimeUtc)
                         .Skip(RetainedLogCount))
            {
                try { File.Delete(stale); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }

            return path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                              ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Header lines fall back to Unknown when the entry assembly or process path is unavailable. A
    /// blank line separates them from exception.ToString(), which carries the stack trace and inner
    /// exceptions.
    /// </summary>
    private static string BuildReport(Exception exception, string source, bool isTerminating, DateTimeOffset timestamp)
    {
        var assembly = Assembly.GetEntryAssembly()?.GetName();
        var lines = new[]
        {
            "BlenDock crash report",
            $"Timestamp UTC: {timestamp:O}",
            $"Timestamp local: {timestamp.ToLocalTime():O}",
            $"Source: {source}",
            $"Terminating: {isTerminating}",
            $"Application: {assembly?.Name ?? "Unknown"}",
            $"Application version: {assembly?.Version?.ToString() ?? "Unknown"}",
            $"Process: {Environment.ProcessPath ?? "Unknown"}",
            $"Process ID: {Environment.ProcessId}",
            $"Command line: {Environment.CommandLine}",
            $"Framework: {RuntimeInformation.FrameworkDescription}",
            $"OS: {RuntimeInformation.OSDescription}",
            $"Architecture: {RuntimeInformation.ProcessArchitecture}",
            $"Culture: {CultureInfo.CurrentCulture.Name}",
            $"UI culture: {CultureInfo.CurrentUICulture.Name}",
            $"Thread ID: {Environment.CurrentManagedThreadId}",
            $"Exception type: {exception.GetType().FullName}",
            $"HResult: 0x{exception.HResult:X8}",
            string.Empty,
            exception.ToString()
        };
        return string.Join(Environment.NewLine, lines);
    }
}
