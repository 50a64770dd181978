namespace BlendDock.Infrastructure.Updates;

/// <summary>
/// The outcome of an update check, with the update that was found when the outcome is Available.
/// </summary>
public sealed record AppUpdateCheck(AppUpdateCheckOutcome Outcome, AppUpdateInfo? Update);
