/*
 * Keeps resizable column widths for several tables and animates grid lengths. ColumnLayoutState
 * stores pixel widths in a dictionary keyed by property name and exposes each one as a read-only
 * GridLength property. Apply and Resize change those widths and raise PropertyChanged under the
 * same key, so bound columns re-read their property. Snapshot and Apply let the widths be saved
 * and restored. GridLengthAnimation tweens a GridLength in pixels, and BindingProxy carries a
 * bound value as a Freezable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace BlendDock.App;

/// <summary>
/// Because it is a Freezable, it can be placed in resources and still hold a bound value in Data
/// for elements that reach it as a static resource.
/// </summary>
public sealed class BindingProxy : Freezable
{
    public object Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }
    /// <summary>
    /// Freezable requires this factory for cloning and freezing, so each subclass must return its
    /// own type.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new BindingProxy();
    public static readonly DependencyProperty DataProperty = DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy));
}

public sealed class ColumnLayoutState : INotifyPropertyChanged
{
    /// <summary>
    /// Each property passes its own name to Get through CallerMemberName, so every property name
    /// must also be a key in both dictionaries below.
    /// </summary>
    public GridLength ProjectFavorite => Get();
    public GridLength ProjectModified => Get();
    public GridLength ProjectVersion => Get();
    public GridLength ProjectStatus => Get();
    public GridLength ProjectRemark => Get();
    public GridLength ProjectAction => Get();
    public GridLength ProjectMenu => Get();
    public GridLength InstallFavorite => Get();
    public GridLength InstallVersion => Get();
    public GridLength InstallReleaseStatus => Get();
    public GridLength InstallSource => Get();
    public GridLength InstallAction => Get();
    public GridLength DownloadFavorite => Get();
    public GridLength DownloadVersion => Get();
    public GridLength DownloadReleaseStatus => Get();
    public GridLength DownloadArchitecture => Get();
    public GridLength DownloadPackage => Get();
    public GridLength DownloadAction => Get();
    public GridLength FavoriteToggle => Get();
    public GridLength FavoriteType => Get();
    public GridLength FavoriteDetails => Get();
    public GridLength FavoriteAction => Get();

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The smallest width a resize must leave to the flexible column when one side of the splitter
    /// has no named column.
    /// </summary>
    private const double FlexibleColumnMinimum = 120;

    /// <summary>
    /// Starting pixel widths, keyed by property name. This table is the one Snapshot copies and
    /// Apply and Resize overwrite.
    /// </summary>
    private readonly Dictionary<string, double> widths = new(StringComparer.Ordinal)
    {
        [nameof(ProjectFavorite)] = 34, [nameof(ProjectModified)] = 112, [nameof(ProjectVersion)] = 104,
        [nameof(ProjectStatus)] = 104, [nameof(ProjectRemark)] = 112, [nameof(ProjectAction)] = 88,
        [nameof(ProjectMenu)] = 32, [nameof(InstallFavorite)] = 34, [nameof(InstallVersion)] = 110,
        [nameof(InstallReleaseStatus)] = 116, [nameof(InstallSource)] = 92, [nameof(InstallAction)] = 188,
        [nameof(DownloadFavorite)] = 34, [nameof(DownloadVersion)] = 104, [nameof(DownloadReleaseStatus)] = 130,
        [nameof(DownloadArchitecture)] = 100, [nameof(DownloadPackage)] = 90, [nameof(DownloadAction)] = 100,
        [nameof(FavoriteToggle)] = 34, [nameof(FavoriteType)] = 110, [nameof(FavoriteDetails)] = 220,
        [nameof(FavoriteAction)] = 100
    };

    /// <summary>
    /// Lower bounds per column. Apply and Resize clamp so a width never drops below these.
    /// </summary>
    private readonly Dictionary<string, double> minimums = new(StringComparer.Ordinal)
    {
        [nameof(ProjectFavorite)] = 28, [nameof(ProjectModified)] = 92, [nameof(ProjectVersion)] = 104,
        [nameof(ProjectStatus)] = 96, [nameof(ProjectRemark)] = 96, [nameof(ProjectAction)] = 84,
        [nameof(ProjectMenu)] = 28, [nameof(InstallFavorite)] = 28, [nameof(InstallVersion)] = 78,
        [nameof(InstallReleaseStatus)] = 96, [nameof(InstallSource)] = 82, [nameof(InstallAction)] = 188,
        [nameof(DownloadFavorite)] = 28, [nameof(DownloadVersion)] = 78, [nameof(DownloadReleaseStatus)] = 100,
        [nameof(DownloadArchitecture)] = 82, [nameof(DownloadPackage)] = 70, [nameof(DownloadAction)] = 92,
        [nameof(FavoriteToggle)] = 28, [nameof(FavoriteType)] = 84, [nameof(FavoriteDetails)] = 150,
        [nameof(FavoriteAction)] = 92
    };

    /// <summary>
    /// Returns a new dictionary, so later resizes don't change a snapshot that has already been
    /// taken.
    /// </summary>
    public Dictionary<string, double> Snapshot() => widths.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    public void Apply(IReadOnlyDictionary<string, double> savedWidths)
    {
        foreach (var (key, value) in savedWidths)
        {
            // Unknown keys are skipped, as are NaN and infinite values, so stale or damaged saved
            // data can't throw here or break the layout.
            if (!widths.ContainsKey(key) || !double.IsFinite(value))
                continue;

            // A saved 50 for ProjectVersion becomes 104 (its minimum), and 5000 becomes 1200.
            widths[key] = Math.Clamp(value, minimums[key], 1200);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(key));
        }
    }

    /// <summary>
    /// The specification is "Left|Right". An empty side means that edge borders the flexible
    /// column. Non-empty names must be keys, or the dictionary lookup throws.
    /// </summary>
    public void Resize(string specification, double requestedDelta, double flexibleWidth)
    {
        var parts = specification.Split('|');
        if (parts.Length != 2 || Math.Abs(requestedDelta) < .01)
            return;
        var left = parts[0];
        var right = parts[1];
        var delta = requestedDelta;
        if (left.Length > 0 && right.Length > 0)
        {
            // For ProjectVersion|ProjectStatus at 104/104 with minimums 104/96, a delta of +20 is
            // clamped to 8, which gives 112/96. The total width is kept.
            delta = Math.Clamp(delta, minimums[left] - widths[left], widths[right] - minimums[right]);
            widths[left] += delta;
            widths[right] -= delta;
        }
        else if (left.Length > 0)
        {
            // With only a left column, growth is taken from the flexible column. If flexibleWidth
            // is 200, at most 80 can be added.
            delta = Math.Clamp(delta, minimums[left] - widths[left], Math.Max(0, flexibleWidth - FlexibleColumnMinimum));
            widths[left] += delta;
        }
        else if (right.Length > 0)
        {
            // Here a negative delta widens the right column at the flexible column's expense, and
            // a positive one shrinks it down to its minimum.
            delta = Math.Clamp(delta, -Math.Max(0, flexibleWidth - FlexibleColumnMinimum), widths[right] - minimums[right]);
            widths[right] -= delta;
        }

        // Skips notification when clamping has left no real movement.
        if (Math.Abs(delta) < .01)
            return;
        if (left.Length > 0)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(left));
        if (right.Length > 0)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(right));
    }

    private GridLength Get([System.Runtime.CompilerServices.CallerMemberName] string key = "") => new(widths[key]);
}

public sealed class GridLengthAnimation : AnimationTimeline
{
    public GridLength From { get => (GridLength)GetValue(FromProperty); set => SetValue(FromProperty, value); }
    public GridLength To { get => (GridLength)GetValue(ToProperty); set => SetValue(ToProperty, value); }
    public IEasingFunction? EasingFunction { get => (IEasingFunction?)GetValue(EasingFunctionProperty); set => SetValue(EasingFunctionProperty, value); }
    public static readonly DependencyProperty FromProperty = DependencyProperty.Register(nameof(From), typeof(GridLength), typeof(GridLengthAnimation));
    public static readonly DependencyProperty ToProperty = DependencyProperty.Register(nameof(To), typeof(GridLength), typeof(GridLengthAnimation));
    public static readonly DependencyProperty EasingFunctionProperty = DependencyProperty.Register(nameof(EasingFunction), typeof(IEasingFunction), typeof(GridLengthAnimation));
    public override Type TargetPropertyType => typeof(GridLength);
    protected override Freezable CreateInstanceCore() => new GridLengthAnimation();

    /// <summary>
    /// Only From.Value, To.Value and the clock's progress are used. The default origin and
    /// destination values are ignored, and a null progress counts as 0.
    /// </summary>
    public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue, AnimationClock animationClock)
    {
        var progress = animationClock.CurrentProgress ?? 0.0;
        progress = EasingFunction?.Ease(progress) ?? progress;
        // With From 100, To 200 and an eased progress of .25, the result is 125 pixels, whatever
        // unit From and To had.
        return new GridLength(From.Value + (To.Value - From.Value) * progress, GridUnitType.Pixel);
    }
}
