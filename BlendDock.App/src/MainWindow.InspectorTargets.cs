/*
 * Chooses what the Inspector panel shows for the current navigation section and selection, then
 * fills it through InspectorView.ApplyState. RefreshInspectorTarget is the entry point: it stops
 * the file watch and cancels any pending metadata load, resolves the selection in the active
 * section to a project, file, group, install or release artifact, and hands off to a Show method.
 * Each Show method registers an InspectorTarget with inspectorCoordinator before applying its view
 * state. The project path also starts an async load, passing it the generation returned by
 * SetTarget and a new cancellation source kept in a shared field. Selections that no longer
 * resolve fall back to empty states with an explanatory title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using BlendDock.App.Inspector;
using BlendDock.Core.Health;
using BlendDock.Core.Models;
using BlendDock.Core.Search;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Installs;
using BlendDock.Infrastructure.Persistence;

namespace BlendDock.App;

public partial class MainWindow : Window
{
    private void RefreshInspectorTarget()
    {
        // When the Inspector is closed, this returns before anything is cancelled or stopped, so
        // the current watch and metadata load stay as they are.
        if (!isInspectorOpen)
        {
            return;
        }

        // Cancelling and disposing before any branch runs means a load started for the previous
        // target cannot finish under the new one. Setting the field to null leaves it empty until
        // ShowProjectInspector creates a fresh source.
        StopInspectorFileWatch();
        inspectorMetadataCancellation?.Cancel();
        inspectorMetadataCancellation?.Dispose();
        inspectorMetadataCancellation = null;
        if (currentSection == NavigationSection.Assets)
        {
            var asset = selectedAssetResult?.Asset;
            // An asset resolves only when its project and its file both still exist. The
            // null-conditional inside the file lambda is there because the compiler cannot see
            // that asset is non-null there.
            var assetProject = asset is null
                ? null
                : projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == asset.ProjectId);
            var assetFile = assetProject?.Files.FirstOrDefault(candidate => candidate.Id == asset?.FileId);
            if (assetProject is not null && assetFile is not null)
            {
                ShowFileInspector(assetProject, assetFile, sourceResolved: true);
            }
            else
            {
                // The title tells apart "no asset selected" from "selected asset whose project or
                // file was removed".
                ShowSecondaryInspectorEmpty(
                    asset is null ? "Nothing selected" : "Source unavailable",
                    asset is null
                        ? "Select an asset to inspect its registered source file."
                        : "This asset index no longer resolves to a registered file.");
            }
            return;
        }

        if (currentSection == NavigationSection.Installs)
        {
            // The install is found by the selection key of the selected row, if any.
            var install = allInstallItems
                .FirstOrDefault(item => item.SelectionKey == selectedInstallKey)?.Install;
            if (install is not null)
            {
                ShowInstalledBlenderInspector(install);
            }
            else
            {
                ShowSecondaryInspectorEmpty(
                    "Nothing selected",
                    "Select an installed Blender build for technical details.");
            }
            return;
        }

        if (currentSection == NavigationSection.Downloads)
        {
            var selectedArtifact = allDownloadItems
                .FirstOrDefault(item => item.SelectionKey == selectedDownloadKey)?.Artifact;
            if (selectedArtifact is null)
            {
                ShowSecondaryInspectorEmpty("Nothing selected", "Select an official package for source context.");
                return;
            }

            // A downloadable package that is already installed shows the installed build's details
            // instead of the catalog package.
            var installed = FindInstalledBuild(selectedArtifact.Version, selectedArtifact.Architecture);
            if (installed is not null)
            {
                ShowInstalledBlenderInspector(installed);
            }
            else
            {
                ShowDownloadInspector(selectedArtifact);
            }
            return;
        }

        if (currentSection == NavigationSection.Favorites)
        {
            // The favorite list is rebuilt on each refresh, and the entry is matched by its
            // selection key.
            var selectedFavorite = BuildFavoriteItems()
                .FirstOrDefault(item => item.SelectionKey == selectedFavoriteKey);
            if (selectedFavorite is null)
            {
                ShowSecondaryInspectorEmpty(
                    "Nothing selected",
                    "Select a favorite to inspect its source item.");
                return;
            }

            // The kinds are checked in turn. A project or file favorite whose ids no longer match
            // falls through the later kind checks to the "Source unavailable" state. A version
            // favorite always shows something, because ShowFavoriteVersionInspector falls back to
            // a label-only download view.
            if (selectedFavorite.Kind == FavoriteKind.Project
                && selectedFavorite.ProjectId is { } favoriteProjectId)
            {
                var favoriteProject = projectDocument.Projects
                    .FirstOrDefault(candidate => candidate.Id == favoriteProjectId);
                if (favoriteProject is not null)
                {
                    ShowProjectInspector(favoriteProject, sourceResolved: true);
                    return;
                }
            }

            if (selectedFavorite.Kind == FavoriteKind.File
                && selectedFavorite.ProjectId is { } fileProjectId
                && selectedFavorite.FileId is { } favoriteFileId)
            {
                var fileProject = projectDocument.Projects
                    .FirstOrDefault(candidate => candidate.Id == fileProjectId);
                var favoriteFile = fileProject?.Files.FirstOrDefault(candidate => candidate.Id == favoriteFileId);
                if (fileProject is not null && favoriteFile is not null)
                {
                    ShowFileInspector(fileProject, favoriteFile, sourceResolved: true);
                    return;
                }
            }

            if (selectedFavorite.Kind == FavoriteKind.Version
                && selectedFavorite.Version is { } favoriteVersion)
            {
                ShowFavoriteVersionInspector(favoriteVersion);
                return;
            }

            ShowSecondaryInspectorEmpty(
                "Source unavailable",
                "This favorite no longer resolves to a registered item.");
            return;
        }

        // Any section other than Projects that reaches here gets a placeholder: Settings is titled
        // "Settings" and every other section is titled "Help".
        if (currentSection != NavigationSection.Projects)
        {
            ShowSecondaryInspectorEmpty(
                currentSection == NavigationSection.Settings ? "Settings" : "Help",
                "Select a project, file, group, Blender build, download, or favorite for Inspector details.");
            return;
        }

        // When RefreshGlobalSearchInspector reports true, the global search view wins over the
        // project selection.
        if (RefreshGlobalSearchInspector())
        {
            return;
        }

        var project = FindSelectedProjectGroup();
        if (project is null)
        {
            // Uses an Empty target rather than a Secondary target, so this state differs from the
            // other sections' empty states.
            var target = new InspectorTarget(InspectorTargetKind.Empty, SelectionKey: string.Empty);
            inspectorCoordinator.SetTarget(target);
            InspectorView.ApplyState(new InspectorViewState
            {
                Target = target,
                Title = "Nothing selected",
                Description = "Choose a project, then select a Blender file to inspect it."
            });
            return;
        }

        // An active group takes precedence over the file selection. A group id that no longer
        // exists in the project is cleared so later refreshes skip the lookup.
        if (activeInspectorGroupId is { } activeGroupId)
        {
            var activeGroup = project.FileGroups.FirstOrDefault(candidate => candidate.Id == activeGroupId);
            if (activeGroup is not null)
            {
                ShowGroupInspector(project, activeGroup);
                return;
            }

            activeInspectorGroupId = null;
        }

        // Ids from other projects are dropped, and sorting makes the multi-file selection key
        // independent of click order. For example, selecting b then a gives the key "a,b".
        var selectedIds = selectedFileIds
            .Where(id => project.Files.Any(file => file.Id == id))
            .OrderBy(id => id)
            .ToArray();

        if (selectedIds.Length > 1)
        {
            var target = new InspectorTarget(
                InspectorTargetKind.MultipleFiles,
                project.Id,
                null,
                string.Join(',', selectedIds));
            inspectorCoordinator.SetTarget(target);
            // Counts the selected files that have a manual group. With 3 selected and 1 grouped,
            // the description reads "1 selected files belong to a group". With 0 grouped it says
            // the files are outside groups, and with 3 grouped it says all of them belong to a
            // group.
            var groupCount = project.Files.Count(file => selectedIds.Contains(file.Id) && file.ManualGroupId is not null);
            InspectorView.ApplyState(new InspectorViewState
            {
                Target = target,
                Title = $"{selectedIds.Length} files selected",
                Description = groupCount == 0
                    ? "These files are outside groups."
                    : groupCount == selectedIds.Length
                        ? "All selected files belong to a group."
                        : $"{groupCount} selected files belong to a group."
            });
            return;
        }

        // FirstOrDefault on an empty array yields Guid.Empty, which the check treats as no file
        // selected. That case, like an id with no matching file, shows the project overview
        // instead.
        var fileId = selectedIds.FirstOrDefault();
        if (fileId != Guid.Empty
            && project.Files.FirstOrDefault(file => file.Id == fileId) is { } file)
        {
            ShowFileInspector(project, file, sourceResolved: false);
            return;
        }

        ShowProjectInspector(project, false);
    }

    private void ShowSecondaryInspectorEmpty(string title, string description)
    {
        // The section name is the target's selection key, so each secondary section has a distinct
        // empty target.
        var target = new InspectorTarget(InspectorTargetKind.Secondary, SelectionKey: currentSection.ToString());
        inspectorCoordinator.SetTarget(target);
        InspectorView.ApplyState(new InspectorViewState
        {
            Target = target,
            Title = title,
            Description = description
        });
    }

    /// <summary>
    /// First looks for an install with the same version and architecture, then accepts any install
    /// of that version. For example, a request for Arm64 when only an x64 build of that version is
    /// installed returns the x64 build. When installedBlenderBuilds is null, the result is null.
    /// </summary>
    private BlenderInstall? FindInstalledBuild(BlenderVersion version, CpuArchitecture architecture)
    {
        return installedBlenderBuilds?.FirstOrDefault(install => install.Version == version
            && install.Architecture == architecture)
            ?? installedBlenderBuilds?.FirstOrDefault(install => install.Version == version);
    }

    private void ShowFavoriteVersionInspector(BlenderVersion version)
    {
        // Passing Unknown makes the exact match succeed only for installs whose architecture is
        // also Unknown, so in practice this usually takes the version-only fallback.
        var installed = FindInstalledBuild(version, CpuArchitecture.Unknown);
        if (installed is not null)
        {
            ShowInstalledBlenderInspector(installed);
            return;
        }

        // Candidates come from the download list first and then the cached releases. Ordering by
        // booleans descending puts x64 packages first and, among those, zip packages. The stable
        // sort keeps source order for ties, so a download-list item beats an equal cached one.
        var artifact = allDownloadItems.Select(item => item.Artifact)
            .Concat(cachedReleases ?? [])
            .Where(candidate => candidate.Version == version)
            .OrderByDescending(candidate => candidate.Architecture == CpuArchitecture.X64)
            .ThenByDescending(candidate => candidate.PackageKind == PackageKind.Zip)
            .FirstOrDefault();
        if (artifact is not null)
        {
            ShowDownloadInspector(artifact);
            return;
        }

        // With no artifact, the version string still supplies the title and a "version:" selection
        // key.
        ShowDownloadInspector(null, version.ToString());
    }

    private void ShowProjectInspector(ProjectGroup project, bool sourceResolved)
    {
        // The key "favorite" or "projects" gives the same project a distinct target depending on
        // where it was opened from.
        var target = new InspectorTarget(
            InspectorTargetKind.Project,
            project.Id,
            null,
            sourceResolved ? "favorite" : "projects");
        // The generation returned by SetTarget is handed to the async load together with the
        // token, so that load is tied to this particular target.
        var generation = inspectorCoordinator.SetTarget(target);
        InspectorView.ApplyState(BuildProjectInspectorState(target, project, sourceResolved));
        // This source is kept in the shared field so that the next RefreshInspectorTarget call
        // cancels it.
        inspectorMetadataCancellation = new CancellationTokenSource();
        _ = ShowProjectInspectorAsync(
            project.Id,
            target,
            generation,
            sourceResolved,
            inspectorMetadataCancellation.Token);
    }

    private static InspectorViewState BuildProjectInspectorState(
        InspectorTarget target,
        ProjectGroup project,
        bool sourceResolved,
        ProjectHealthSummary? health = null)
    {
        // When no summary is passed in, health is evaluated immediately from the registered files
        // and preferred version, so the first render already has figures.
        health ??= ProjectHealthEvaluator.Evaluate(
            project.Files,
            project.PreferredBlenderVersion);
        // Projects with no files get Neutral "No files" or "Not applicable" rows. For example, 5
        // files with 1 missing reads "4/5 available" and is marked Problem. A preferred-version
        // mismatch is only a Warning, and the analyses row turns Healthy only when every file is
        // analyzed and none is stale.
        var healthChecks = new List<InspectorHealthCheckView>
        {
            new(
                "Registered files",
                health.TotalFiles == 0
                    ? "No files"
                    : $"{health.AvailableFiles}/{health.TotalFiles} available",
                health.TotalFiles == 0
                    ? InspectorHealthTone.Neutral
                    : health.MissingFiles == 0
                        ? InspectorHealthTone.Healthy
                        : InspectorHealthTone.Problem),
            new(
                "Blender versions",
                health.TotalFiles == 0
                    ? "Not applicable"
                    : health.MissingBlenderVersions == 0
                        ? "Available"
                        : $"{health.MissingBlenderVersions} missing",
                health.TotalFiles == 0
                    ? InspectorHealthTone.Neutral
                    : health.MissingBlenderVersions == 0
                        ? InspectorHealthTone.Healthy
                        : InspectorHealthTone.Problem),
            new(
                "Preferred Blender",
                project.PreferredBlenderVersion is { } preferredVersion
                    ? health.PreferredVersionMismatches == 0
                        ? preferredVersion.ToString()
                        : $"{preferredVersion} · {health.PreferredVersionMismatches} mismatch"
                    : "Not set",
                project.PreferredBlenderVersion is null
                    ? InspectorHealthTone.Neutral
                    : health.PreferredVersionMismatches == 0
                        ? InspectorHealthTone.Healthy
                        : InspectorHealthTone.Warning),
            new(
                "Saved analyses",
                health.TotalFiles == 0
                    ? "Not applicable"
                    : $"{health.AnalyzedFiles}/{health.TotalFiles}",
                health.TotalFiles > 0
                    && health.AnalyzedFiles == health.TotalFiles
                    && health.StaleAnalyses == 0
                    ? InspectorHealthTone.Healthy
                    : InspectorHealthTone.Neutral)
        };
        // The external-files row appears only after at least one file has a saved analysis.
        // Missing dependencies outrank unverified ones: 2 missing and 3 unverified shows "2
        // missing" as Problem.
        if (health.AnalyzedFiles > 0)
        {
            healthChecks.Add(new InspectorHealthCheckView(
                "External files",
                health.MissingDependencies > 0
                    ? $"{health.MissingDependencies} missing"
                    : health.UnverifiedDependencies > 0
                        ? $"{health.UnverifiedDependencies} unverified"
                        : "No known issue",
                health.MissingDependencies > 0
                    ? InspectorHealthTone.Problem
                    : health.UnverifiedDependencies > 0
                        ? InspectorHealthTone.Warning
                        : InspectorHealthTone.Healthy));
        }
        // Empty action strings leave those actions out. A project opened from a favorite offers
        // only "View project", while the projects view adds rename and folder actions. "Show
        // issues" appears only when the summary lists issue files.
        return new InspectorViewState
        {
            Target = target,
            Title = project.Name,
            Subtitle = sourceResolved ? "Favorite project" : "Project overview",
            ContextSectionTitle = "Project health",
            HealthTitle = FormatProjectHealthTitle(health, "project"),
            HealthDescription = "Ready, Needs Attention, Blocked, or Unknown from registered and saved analysis facts. Blender is not started.",
            HealthTone = ToInspectorTone(health.State),
            HealthChecks = healthChecks,
            HealthAction = health.IssueFileIds.Count > 0 ? "Show issues" : string.Empty,
            PrimaryAction = sourceResolved ? "View project" : "Refresh files",
            SecondaryAction = sourceResolved ? string.Empty : "Rename",
            TertiaryAction = sourceResolved ? string.Empty : "Show folder"
        };
    }

    private void ShowInstalledBlenderInspector(BlenderInstall install)
    {
        var target = new InspectorTarget(InspectorTargetKind.BlenderInstall, SelectionKey: install.Id);
        inspectorCoordinator.SetTarget(target);
        // A file's effective version is its override if set, otherwise its resolved created
        // version. Files with neither are excluded, and only exact version equality counts. For
        // example, 3 matching files in 2 projects give the counts "3" and "2".
        var registeredFiles = projectDocument.Projects
            .SelectMany(project => project.Files.Select(file => (project.Id, File: file)))
            .Where(item => (item.File.SelectedVersionOverride
                ?? item.File.ResolvedCreatedVersion) is { } version
                && version == install.Version)
            .ToArray();
        var registeredProjectCount = registeredFiles
            .Select(item => item.Id)
            .Distinct()
            .Count();
        // The uninstall kind picks the removal fact, the description for unmanaged builds, and the
        // secondary action. NotAvailable offers "Show folder" instead of "Uninstall".
        var uninstallKind = BlenderUninstallService.GetKind(install);
        var ownership = install.IsManaged
            ? "Stored in BlenDock's managed install root"
            : "External installation; BlenDock never moves or deletes it";
        var removal = uninstallKind switch
        {
            UninstallKind.ManagedReversible => "Recoverable BlenDock removal",
            UninstallKind.RegisteredExternal => "Windows registered uninstaller",
            _ => "No registered uninstaller"
        };
        InspectorView.ApplyState(new InspectorViewState
        {
            Target = target,
            Title = $"Blender {install.Version}",
            Subtitle = "Installed build details",
            Description = install.IsManaged
                ? "BlenDock owns this installation payload and removes it through its recovery workflow."
                : uninstallKind == UninstallKind.RegisteredExternal
                    ? "Uninstall is handed to Windows; BlenDock does not modify the installation directly."
                    : "This discovered build remains fully outside BlenDock's ownership.",
            ContextSectionTitle = "Registered use",
            HealthTitle = registeredFiles.Length == 0
                ? "Not assigned to registered files"
                : $"Used by {registeredFiles.Length} registered {(registeredFiles.Length == 1 ? "file" : "files")}",
            HealthDescription = "Counts the Blender version currently selected for launch in registered project files.",
            HealthTone = InspectorHealthTone.Neutral,
            HealthChecks = new[]
            {
                new InspectorHealthCheckView(
                    "Registered files",
                    registeredFiles.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    InspectorHealthTone.Neutral),
                new InspectorHealthCheckView(
                    "Projects",
                    registeredProjectCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    InspectorHealthTone.Neutral)
            },
            ContextFacts = new[]
            {
                new InspectorFactView("Build hash", string.IsNullOrWhiteSpace(install.BuildHash)
                    ? "Not reported"
                    : install.BuildHash),
                new InspectorFactView("Architecture", FormatArchitecture(install.Architecture)),
                new InspectorFactView("Ownership", ownership),
                new InspectorFactView("Removal", removal)
            },
            ContextPathTitle = "Executable",
            FullPath = install.ExecutablePath,
            ContextCopyAction = "Copy path",
            ContextRevealAction = "Show in folder",
            PrimaryAction = "Launch Blender",
            SecondaryAction = uninstallKind == UninstallKind.NotAvailable ? "Show folder" : "Uninstall"
        });
    }

    private void ShowDownloadInspector(ReleaseArtifact? artifact, string? versionLabel = null)
    {
        // An explicit label takes precedence over the artifact's version, and "Unknown" is used
        // when neither exists.
        var versionText = versionLabel ?? artifact?.Version.ToString() ?? "Unknown";
        // The download URL identifies a catalog package. Without an artifact, the key becomes
        // "version:" followed by the label, so a saved version with no package still gets its own
        // target.
        var target = new InspectorTarget(
            InspectorTargetKind.Download,
            SelectionKey: artifact?.DownloadUri.AbsoluteUri ?? "version:" + versionText);
        inspectorCoordinator.SetTarget(target);
        // Facts are added only when the artifact reports them, so the list can be empty, which it
        // always is for a label-only view.
        var facts = new List<InspectorFactView>();
        if (!string.IsNullOrWhiteSpace(artifact?.BuildHash))
        {
            facts.Add(new InspectorFactView("Build hash", artifact.BuildHash));
        }
        if (artifact?.ChecksumUri is not null)
        {
            facts.Add(new InspectorFactView("Checksum", "Provided by Blender"));
        }
        if (artifact?.PublishedUtc is { } published)
        {
            // The UTC publish time is converted to local time and formatted with the user's
            // current culture.
            facts.Add(new InspectorFactView(
                "Published",
                published.LocalDateTime.ToString("dd MMM yyyy, HH:mm", System.Globalization.CultureInfo.CurrentCulture)));
        }
        InspectorView.ApplyState(new InspectorViewState
        {
            Target = target,
            Title = "Blender " + versionText,
            Subtitle = artifact is null ? "Saved Blender version" : "Official catalog package",
            Description = artifact is null
                ? "No local installation or cached official package currently resolves to this saved version."
                : "No matching local installation is registered. Local build and ownership details appear after installation.",
            ContextFacts = facts,
            ContextPathTitle = artifact is null ? string.Empty : "Official download URL",
            FullPath = artifact?.DownloadUri.AbsoluteUri ?? string.Empty,
            ContextCopyAction = artifact is null ? string.Empty : "Copy URL"
        });
    }

    /// <summary>
    /// Maps X64 and Arm64 to display labels. Unknown and any other value both display as "Unknown".
    /// </summary>
    private static string FormatArchitecture(CpuArchitecture architecture)
        => architecture switch
        {
            CpuArchitecture.X64 => "x64 (64-bit Intel/AMD)",
            CpuArchitecture.Arm64 => "ARM64",
            _ => "Unknown"
        };
}
