/*
 * Maps each premium feature to the edition it needs and to its display text, and turns a licensed
 * edition plus an optional trial start into a PlanAccess. Resolve picks the access, then Has and
 * ProjectLimit read it, with an active trial overriding the per-feature edition check.
 */
namespace BlendDock.Core.Licensing;

public static class FeatureRules
{
    /// <summary>
    /// Features not listed here fall through to Basic, so they are available on every plan.
    /// </summary>
    public static Edition RequiredEdition(PremiumFeature feature) => feature switch
    {
        PremiumFeature.FileInspection => Edition.Pro,
        PremiumFeature.LinkedFilesCheck => Edition.Pro,
        PremiumFeature.ProjectHealth => Edition.Basic,
        PremiumFeature.FileHistory => Edition.Pro,
        PremiumFeature.AssetSearch => Edition.Pro,
        PremiumFeature.GlobalSearch => Edition.Pro,
        PremiumFeature.ViewportThumbnails => Edition.Pro,
        PremiumFeature.PreferredBlenderVersion => Edition.Pro,
        PremiumFeature.ProjectSetupTransfer => Edition.Pro,
        PremiumFeature.HandoffPackage => Edition.Pro,
        PremiumFeature.SharedLibraries => Edition.Studio,
        PremiumFeature.GitPackage => Edition.Studio,
        _ => Edition.Basic
    };

    /// <summary>
    /// Unlisted features show their enum member name.
    /// </summary>
    public static string DisplayName(PremiumFeature feature) => feature switch
    {
        PremiumFeature.FileInspection => "File inspection",
        PremiumFeature.LinkedFilesCheck => "Linked files check",
        PremiumFeature.ProjectHealth => "Project health",
        PremiumFeature.FileHistory => "File history",
        PremiumFeature.AssetSearch => "Asset search",
        PremiumFeature.GlobalSearch => "Search across all projects",
        PremiumFeature.ViewportThumbnails => "Live viewport thumbnails",
        PremiumFeature.PreferredBlenderVersion => "Preferred Blender version per project",
        PremiumFeature.SharedLibraries => "Shared libraries",
        PremiumFeature.ProjectSetupTransfer => "Project setup export and import",
        PremiumFeature.HandoffPackage => "Project summary and handoff ZIP",
        PremiumFeature.GitPackage => "Git-ready ZIP",
        _ => feature.ToString()
    };
}

/// <summary>
/// What the user is entitled to right now. The trial is the best edition for a
/// fixed 14 days; after that everything paid reverts to the free feature set.
/// </summary>
public sealed record PlanAccess(Edition Edition, bool IsTrial, int TrialDaysLeft)
{
    /// <summary>
    /// Shared fallback for users with no paid edition and no active trial.
    /// </summary>
    public static PlanAccess Basic { get; } = new(Edition.Basic, false, 0);

    /// <summary>
    /// A trial grants every feature. Otherwise access depends on the Edition enum's numeric order,
    /// e.g. Studio passes a Pro requirement only if Studio sorts above Pro.
    /// </summary>
    public bool Has(PremiumFeature feature) =>
        IsTrial || Edition >= FeatureRules.RequiredEdition(feature);

    /// <summary>
    /// Null during a trial, otherwise the edition's limit from EditionRules.
    /// </summary>
    public int? ProjectLimit => IsTrial ? null : EditionRules.ProjectLimit(Edition);

    public static PlanAccess Resolve(
        Edition licensedEdition,
        DateTimeOffset? trialStartedAt,
        DateTimeOffset now)
    {
        // Any edition other than Basic counts as licensed, so the trial start is ignored. Example:
        // a trial started 10 days before now is active with ceil(4.0) = 4 days left, giving
        // (Studio, true, 4). A null start or an expired trial gives Basic.
        if (licensedEdition != Edition.Basic)
        {
            return new PlanAccess(licensedEdition, false, 0);
        }

        // A valid key always wins: the trial only fills in for users without one.
        return trialStartedAt is DateTimeOffset startedAt && TrialRules.IsActive(startedAt, now)
            ? new PlanAccess(Edition.Studio, true, TrialRules.DaysLeft(startedAt, now))
            : Basic;
    }
}
