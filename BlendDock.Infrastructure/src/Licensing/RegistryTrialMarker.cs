using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BlendDock.Infrastructure.Licensing;

/// <summary>
/// Keeps the trial start under HKCU\Software\BlenDock, outside the data folder, so deleting
/// trial.json doesn't restart the trial. Off Windows it reads nothing and writes nothing.
/// </summary>
public sealed class RegistryTrialMarker : ITrialMarker
{
    private const string KeyPath = @"Software\BlenDock";
    private const string ValueName = "TrialStartedAt";

    public DateTimeOffset? Read() => OperatingSystem.IsWindows() ? ReadWindows() : null;

    public void Write(DateTimeOffset startedAt)
    {
        if (OperatingSystem.IsWindows())
        {
            WriteWindows(startedAt);
        }
    }

    /// <summary>
    /// An unreadable key or a value that isn't a round-trip timestamp reads as no marker.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static DateTimeOffset? ReadWindows()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            return DateTimeOffset.TryParse(key?.GetValue(ValueName) as string, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var startedAt) ? startedAt : null;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static void WriteWindows(DateTimeOffset startedAt)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(ValueName, startedAt.ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
        }
    }
}
