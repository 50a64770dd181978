/*
 * Parses and orders application version strings by semantic-versioning rules so update checks can
 * tell whether an offered version is newer. TryParse turns text such as "v1.2.3-beta.1+build" into
 * three numbers and an optional pre-release label. CompareTo orders by the numeric core, then by
 * pre-release identifiers, and IsNewer applies both to two raw strings.
 */
using System;
using System.Globalization;

namespace BlendDock.Core.Updates;

public sealed record AppVersion(int Major, int Minor, int Patch, string? PreRelease) : IComparable<AppVersion>
{
    public static bool TryParse(string? text, out AppVersion version)
    {
        version = new AppVersion(0, 0, 0, null);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Leading 'v' or 'V' characters are stripped, and everything from the first '+' is build
        // metadata that plays no part in ordering.
        var value = text.Trim().TrimStart('v', 'V');
        var buildMetadataIndex = value.IndexOf('+');
        if (buildMetadataIndex >= 0)
        {
            value = value[..buildMetadataIndex];
        }

        var preReleaseIndex = value.IndexOf('-');
        var core = preReleaseIndex < 0 ? value : value[..preReleaseIndex];
        var preReleasePart = preReleaseIndex < 0 ? null : value[(preReleaseIndex + 1)..];
        var parts = core.Split('.');
        // One to three numeric parts are accepted, so "2" and "2.1" parse with missing parts left
        // at 0; a trailing '-' with an empty label is rejected.
        if (parts.Length is < 1 or > 3 || preReleasePart == string.Empty)
        {
            return false;
        }

        Span<int> numbers = stackalloc int[3];
        for (var index = 0; index < parts.Length; index++)
        {
            // NumberStyles.None rejects signs and inner spaces, so "1.-2" and "1. 2" fail, as does
            // an empty part in "1..2".
            if (!int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[index]))
            {
                return false;
            }
        }

        version = new AppVersion(numbers[0], numbers[1], numbers[2], preReleasePart);
        return true;
    }

    public int CompareTo(AppVersion? other)
    {
        if (other is null)
        {
            return 1;
        }

        var core = (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
        if (core != 0)
        {
            return core;
        }

        // SemVer: no pre-release > pre-release.
        if (PreRelease is null)
        {
            return other.PreRelease is null ? 0 : 1;
        }

        if (other.PreRelease is null)
        {
            return -1;
        }

        // Identifiers compare pairwise: numbers by value, numbers below text, text by ordinal,
        // e.g. "alpha.2" < "alpha.10" < "beta".
        var thisParts = PreRelease.Split('.');
        var otherParts = other.PreRelease.Split('.');
        for (var index = 0; index < Math.Min(thisParts.Length, otherParts.Length); index++)
        {
            var thisIsNumber = int.TryParse(thisParts[index], NumberStyles.None, CultureInfo.InvariantCulture, out var thisNumber);
            var otherIsNumber = int.TryParse(otherParts[index], NumberStyles.None, CultureInfo.InvariantCulture, out var otherNumber);
            var comparison = thisIsNumber && otherIsNumber
                ? thisNumber.CompareTo(otherNumber)
                : thisIsNumber
                    ? -1
                    : otherIsNumber
                        ? 1
                        : string.CompareOrdinal(thisParts[index], otherParts[index]);
            if (comparison != 0)
            {
                return Math.Sign(comparison);
            }
        }

        // When all shared identifiers match, the shorter label sorts first, so "1.0.0-alpha" <
        // "1.0.0-alpha.1".
        return thisParts.Length.CompareTo(otherParts.Length);
    }

    /// <summary>
    /// An unparsable available version is never newer, while an unparsable current version makes
    /// any parsable candidate count as newer.
    /// </summary>
    public static bool IsNewer(string? available, string? current)
    {
        return TryParse(available, out var candidate)
               && (!TryParse(current, out var installed) || candidate.CompareTo(installed) > 0);
    }

    public override string ToString()
    {
        return PreRelease is null ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{PreRelease}";
    }
}
