/*
 * Checks the edition rules: the Basic project cap, which edition unlocks each premium feature, how
 * a trial resolves to plan access, trial day counting and reminders, product-name mapping and
 * activation.
 */
using BlendDock.Core.Licensing;

namespace BlendDock.Tests.Core;

public class LicensingRulesTests
{
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(Edition.Basic, 2, true)]
    [InlineData(Edition.Basic, 3, false)]
    [InlineData(Edition.Pro, 500, true)]
    [InlineData(Edition.Studio, 500, true)]
    public void Only_basic_is_capped_at_three_projects(Edition edition, int existing, bool canAdd)
    {
        Assert.Equal(canAdd, EditionRules.CanAddProject(edition, existing));
        // PlanAccess takes the edition, a trial flag and the days left. Only Basic has a project
        // limit.
        Assert.Equal(edition == Edition.Basic ? 3 : (int?)null, new PlanAccess(edition, false, 0).ProjectLimit);
    }

    [Theory]
    [InlineData(PremiumFeature.ProjectHealth, Edition.Basic, true)]
    [InlineData(PremiumFeature.FileHistory, Edition.Basic, false)]
    [InlineData(PremiumFeature.GlobalSearch, Edition.Pro, true)]
    [InlineData(PremiumFeature.SharedLibraries, Edition.Pro, false)]
    [InlineData(PremiumFeature.GitPackage, Edition.Studio, true)]
    public void Features_open_from_their_required_edition_up(PremiumFeature feature, Edition edition, bool has) =>
        Assert.Equal(has, new PlanAccess(edition, false, 0).Has(feature));

    [Fact]
    public void Trial_grants_studio_without_a_project_cap_until_it_ends()
    {
        // One day into the trial, a Basic user gets Studio access marked as a trial with 13 days
        // left. After fourteen days, or with no trial start, Resolve returns the shared Basic
        // instance.
        var trial = PlanAccess.Resolve(Edition.Basic, Start, Start.AddDays(1));

        Assert.Equal(new PlanAccess(Edition.Studio, true, 13), trial);
        Assert.True(trial.Has(PremiumFeature.GitPackage));
        Assert.Null(trial.ProjectLimit);
        Assert.Same(PlanAccess.Basic, PlanAccess.Resolve(Edition.Basic, Start, Start.AddDays(14)));
        Assert.Same(PlanAccess.Basic, PlanAccess.Resolve(Edition.Basic, null, Start));
    }

    [Fact]
    public void Paid_edition_wins_over_a_running_trial() =>
        Assert.Equal(new PlanAccess(Edition.Pro, false, 0), PlanAccess.Resolve(Edition.Pro, Start, Start.AddDays(1)));

    /// <summary>
    /// Fourteen days are 336 hours, and days left is the remaining time rounded up. For example,
    /// 336 - 286.8 = 49.2 hours is 2.05 days, which gives 3. Past the end the count is zero, not
    /// negative.
    /// </summary>
    [Theory]
    [InlineData(0, 14, true)]
    [InlineData(286.8, 3, true)]
    [InlineData(335.99, 1, true)]
    [InlineData(336, 0, false)]
    [InlineData(400, 0, false)]
    public void Trial_days_left_round_up_and_end_after_fourteen_days(double hoursElapsed, int daysLeft, bool active)
    {
        var now = Start.AddHours(hoursElapsed);

        Assert.Equal((daysLeft, active), (TrialRules.DaysLeft(Start, now), TrialRules.IsActive(Start, now)));
    }

    /// <summary>
    /// The reminder is due once when three or fewer days remain, again at one day left if it was
    /// last shown earlier, and never at zero.
    /// </summary>
    [Theory]
    [InlineData(4, null, false)]
    [InlineData(3, null, true)]
    [InlineData(2, 3, false)]
    [InlineData(1, 3, true)]
    [InlineData(1, 1, false)]
    [InlineData(0, null, false)]
    public void Ending_reminder_shows_once_in_the_last_three_days_and_again_on_the_last(int daysLeft, int? lastShown, bool due) =>
        Assert.Equal(due, TrialRules.EndingReminderDue(daysLeft, lastShown));

    /// <summary>
    /// Edition words must match as whole words, ignoring case. When both Studio and Pro appear,
    /// Studio wins, and Professional or Basic map to nothing.
    /// </summary>
    [Theory]
    [InlineData("BlendDock Pro", Edition.Pro)]
    [InlineData("blenddock STUDIO", Edition.Studio)]
    [InlineData("Studio Pro Bundle", Edition.Studio)]
    [InlineData("BlendDock Professional", null)]
    [InlineData("BlendDock Basic", null)]
    [InlineData(" ", null)]
    public void Product_names_map_to_editions_by_whole_word(string name, Edition? expected) =>
        Assert.Equal(expected, EditionRules.FromProduct(null, name));

    [Fact]
    public void Activation_needs_a_paid_edition_key_and_instance()
    {
        // Basic never counts as activated, and a paid edition also needs both a key and an
        // instance id.
        Assert.True(new LicenseDocument { Edition = Edition.Pro, LicenseKey = "K", InstanceId = "I" }.IsActivated());
        Assert.False(new LicenseDocument { Edition = Edition.Basic, LicenseKey = "K", InstanceId = "I" }.IsActivated());
        Assert.False(new LicenseDocument { Edition = Edition.Studio, LicenseKey = "K" }.IsActivated());
    }
}
