/*
 * Extracts a Blender version from free text and orders versions by major, minor, patch, then
 * qualifier. TryParse takes the first regex match anywhere in the string, so "blender-4.2.1-linux"
 * yields 4.2.1, and Parse turns a failed match into a FormatException.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BlendDock.Core.Versioning;

public readonly record struct BlenderVersion(
    int Major,
    int Minor,
    int Patch = 0,
    string Qualifier = "") : IComparable<BlenderVersion>
{
    /// <summary>
    /// The lookarounds keep a match from starting or ending inside a longer digit run, and letters
    /// right after the numbers become the qualifier, e.g. "2.79b" gives qualifier "b".
    /// </summary>
    private static readonly Regex Pattern = new(
        @"(?<!\d)(?<major>\d+)\.(?<minor>\d+)(?:\.(?<patch>\d+))?(?<qualifier>[a-z]+)?(?!\d)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public string Family => $"{Major}.{Minor}";

    public static BlenderVersion Parse(string value)
    {
        if (!TryParse(value, out var version))
        {
            throw new FormatException($"'{value}' is not a Blender version.");
        }

        return version;
    }

    public static bool TryParse(string? value, out BlenderVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var match = Pattern.Match(value);
        if (!match.Success
            || !int.TryParse(match.Groups["major"].Value, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(match.Groups["minor"].Value, CultureInfo.InvariantCulture, out var minor))
        {
            return false;
        }

        // A missing patch group means 0, so "3.6" and "3.6.0" parse to equal values.
        var patch = match.Groups["patch"].Success
            ? int.Parse(match.Groups["patch"].Value, CultureInfo.InvariantCulture)
            : 0;
        // The qualifier is lowercased, so "2.79B" equals a parse of "2.79b" and prints as
        // "2.79.0b".
        version = new BlenderVersion(major, minor, patch, match.Groups["qualifier"].Value.ToLowerInvariant());
        return true;
    }

    public int CompareTo(BlenderVersion other)
    {
        var result = Major.CompareTo(other.Major);
        if (result != 0)
        {
            return result;
        }

        result = Minor.CompareTo(other.Minor);
        if (result != 0)
        {
            return result;
        }

        result = Patch.CompareTo(other.Patch);
        if (result != 0)
        {
            return result;
        }

        return string.Compare(Qualifier, other.Qualifier, StringComparison.OrdinalIgnoreCase);
    }

    public override string ToString() => $"{Major}.{Minor}.{Patch}{Qualifier}";
}
