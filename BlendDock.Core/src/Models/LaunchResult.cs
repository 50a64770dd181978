/*
 * Reports one launch attempt; each factory sets only the fields for its outcome and leaves the
 * rest false or null.
 */
namespace BlendDock.Core.Models;

public sealed record LaunchResult(bool Started, bool AlreadyOpen, int? ProcessId, string? Error)
{
    public static LaunchResult Success(int processId) => new(true, false, processId, null);
    public static LaunchResult Duplicate() => new(false, true, null, null);
    public static LaunchResult Failure(string error) => new(false, false, null, error);
}
