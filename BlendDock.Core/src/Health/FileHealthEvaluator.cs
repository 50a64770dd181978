/*
 * Builds a health report for one project entry from three caller-supplied availability flags and
 * the entry's own status, version confidence and override. Evaluate always assembles the same four
 * display checks, then picks one headline severity by testing conditions in a fixed priority
 * order, so the first matching condition decides the result. VersionEvidence supplies the text for
 * the fourth check.
 */
using BlendDock.Core.Models;

namespace BlendDock.Core.Health;

public static class FileHealthEvaluator
{
    public static FileHealthResult Evaluate(ProjectFileEntry file, bool exists, bool readable, bool selectedVersionAvailable)
    {
        // The list is built before any early return, so every result carries all four checks,
        // whatever verdict is chosen below.
        var checks = new List<FileHealthCheck>
        {
            new("File", exists ? "Available" : "Missing", exists ? FileHealthCheckTone.Healthy : FileHealthCheckTone.Problem),
            new("Read access", readable ? "Readable" : "Unavailable", readable ? FileHealthCheckTone.Healthy : FileHealthCheckTone.Problem),
            new("Blender version", selectedVersionAvailable ? "Installed" : "Not installed", selectedVersionAvailable ? FileHealthCheckTone.Healthy : FileHealthCheckTone.Warning),
            new("Version evidence", VersionEvidence(file), file.VersionConfidence == VersionMatchConfidence.MajorMinorOnly || file.Status == ProjectFileStatus.ExactPatchUnknown
                ? FileHealthCheckTone.Warning
                : file.VersionConfidence == VersionMatchConfidence.Unknown ? FileHealthCheckTone.Neutral : FileHealthCheckTone.Healthy)
        };

        // Order matters. A file that is both missing and overridden reports "File missing",
        // because availability problems are tested before version concerns.
        if (!exists || file.Status == ProjectFileStatus.FileMissing)
            return new FileHealthResult(FileHealthSeverity.Problem, "File missing", "Relink this entry to its current .blend file location.", checks);
        if (!readable || file.Status == ProjectFileStatus.UnreadableFile)
            return new FileHealthResult(FileHealthSeverity.Problem, "File unreadable", "Windows could not read this .blend file.", checks);
        if (!selectedVersionAvailable || file.Status is ProjectFileStatus.ExactVersionMissing or ProjectFileStatus.VersionFamilyMissing)
            return new FileHealthResult(FileHealthSeverity.Warning, "Blender version missing", "The selected Blender version is not installed.", checks);
        // An override is reported only once the file exists, is readable and its selected version
        // is installed.
        if (file.SelectedVersionOverride.HasValue)
            return new FileHealthResult(FileHealthSeverity.Warning, "Version override active", "This file will open with a version different from its detected original.", checks);
        if (file.Status == ProjectFileStatus.ExactPatchUnknown)
            return new FileHealthResult(FileHealthSeverity.Warning, "Exact patch unknown", "The file identifies a Blender family, but not a verified exact patch.", checks);
        return new FileHealthResult(FileHealthSeverity.Healthy, "Basic checks passed", "No issue was found by these four checks.", checks);
    }

    private static string VersionEvidence(ProjectFileEntry file) => file.VersionConfidence switch
    {
        VersionMatchConfidence.ExactBuildHash => "Build hash",
        VersionMatchConfidence.ExactVersion => "Exact patch",
        VersionMatchConfidence.MajorMinorOnly => "Family only",
        _ => file.Status == ProjectFileStatus.ExactPatchUnknown ? "Family only" : "Unknown"
    };
}
