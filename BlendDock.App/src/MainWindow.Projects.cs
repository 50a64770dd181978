/*
 * Drives the project tools overlay: choosing a preferred Blender version, mapping shared-library
 * folders on this PC, importing and exporting project setups, and building Markdown summaries and
 * ZIP packages. ShowProjectToolsAsync stores the project id in activeProjectToolsProjectId, and
 * every handler then looks the project up again through GetProjectToolsProject, so that call must
 * come first. Long-running exports and imports go through RunProjectToolsOperationAsync, which
 * sets projectToolsBusy and projectToolsCancellation; the Done/Cancel button and Escape read these
 * to cancel instead of close. Premium actions call EnsurePlanIncludes before they open any dialog
 * or change anything.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using BlendDock.Core.Licensing;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.Licensing;
using BlendDock.Core.Studio;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Runtime;
using Microsoft.Win32;

namespace BlendDock.App;

public partial class MainWindow
{
    /// <summary>
    /// Finds the project by id in projectDocument.Projects; an unknown id does nothing and the
    /// overlay stays hidden.
    /// </summary>
    private async Task ShowProjectToolsAsync(Guid projectId)
    {
        var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
        if (project is not null) await ShowProjectToolsAsync(project);
    }

    /// <summary>
    /// The project id is stored before anything reads it, and the inputs and status are cleared so
    /// the last project's draft does not carry over. The overlay only becomes visible after the
    /// version list has been awaited, so the choice box is filled before it is shown and focused.
    /// </summary>
    private async Task ShowProjectToolsAsync(ProjectGroup project)
    {
        CaptureModalFocus();
        activeProjectToolsProjectId = project.Id;
        ProjectToolsProjectName.Text = project.Name;
        ProjectLibraryNameInput.Text = string.Empty;
        ProjectLibraryPathInput.Text = string.Empty;
        SetProjectToolsStatus(string.Empty);
        RefreshProjectLibraryMappings(project);
        await PopulateProjectPreferredVersionsAsync(project);
        ProjectToolsOverlay.Visibility = Visibility.Visible;
        ProjectToolsBody.ScrollToTop();
        ProjectPreferredVersionChoice.Focus();
    }

    /// <summary>
    /// Gathers candidate versions from the project preference, each file's override and resolved
    /// created version, and the installed builds. The HashSet keeps one entry per value that is
    /// equal under BlenderVersion's equality, so a version found both in a file and in an install
    /// is listed once.
    /// </summary>
    private async Task PopulateProjectPreferredVersionsAsync(ProjectGroup project)
    {
        var versions = new HashSet<BlenderVersion>();
        if (project.PreferredBlenderVersion is { } preferred) versions.Add(preferred);
        foreach (var file in project.Files)
        {
            if (file.SelectedVersionOverride is { } chosen) versions.Add(chosen);
            if (file.ResolvedCreatedVersion is { } created) versions.Add(created);
        }
        // A failed install scan of these three exception types is ignored, so the list still
        // offers the versions known from the project itself; other exception types propagate.
        try
        {
            foreach (var install in await GetInstalledBlenderBuildsAsync()) versions.Add(install.Version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }

        // "No preference" is always the first item and carries a null version.
        // ClearPreferredVersion_Click depends on this position.
        var choices = new List<PreferredVersionChoice>
        {
            new("No preference", null)
        };
        // Versions are listed highest first, in the order defined by BlenderVersion's comparison.
        choices.AddRange(versions.OrderDescending().Select(version => new PreferredVersionChoice(
            version.ToString(), version)));
        ProjectPreferredVersionChoice.ItemsSource = choices;
        // With no preference set, the null version matches "No preference". If a stored preference
        // is not in the list, the first item is used.
        ProjectPreferredVersionChoice.SelectedItem = choices.FirstOrDefault(choice =>
            choice.Version == project.PreferredBlenderVersion) ?? choices[0];
    }

    /// <summary>
    /// Returns null when no project has been opened in the tools, or when that project is no longer
    /// in the document; every handler treats null as a no-op.
    /// </summary>
    private ProjectGroup? GetProjectToolsProject()
    {
        if (activeProjectToolsProjectId is not { } projectId) return null;
        return projectDocument.Projects.FirstOrDefault(project => project.Id == projectId);
    }

    private async void SavePreferredVersion_Click(object sender, RoutedEventArgs e)
    {
        if (projectToolsBusy || GetProjectToolsProject() is not { } project
            || ProjectPreferredVersionChoice.SelectedItem is not PreferredVersionChoice choice) return;
        // Only setting a version needs PreferredBlenderVersion. Clearing the preference (null)
        // stays allowed on every plan.
        if (choice.Version is not null && !EnsurePlanIncludes(PremiumFeature.PreferredBlenderVersion)) return;
        try
        {
            await runtime.Projects.SetPreferredBlenderVersionAsync(
                projectDocument,
                project.Id,
                choice.Version);
            // The change is persisted and the project list is reloaded with this project selected,
            // and then the inspector is refreshed.
            ReloadProjects(project.Id, persist: true);
            RefreshProjectToolsHealth(project);
            SetProjectToolsStatus(choice.Version is null
                ? "Project preference cleared."
                : $"Project now prefers Blender {choice.Version}; mismatches remain openable.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are shown in the status line; any other exception escapes
            // this async void handler.
            SetProjectToolsStatus(ex.Message, error: true);
        }
    }

    /// <summary>
    /// Selects the first choice ("No preference") and reuses the save handler, so its busy and
    /// selection guards still apply; no plan check runs because the chosen version is null.
    /// </summary>
    private async void ClearPreferredVersion_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectPreferredVersionChoice.ItemsSource is not IEnumerable<PreferredVersionChoice> choices) return;
        ProjectPreferredVersionChoice.SelectedItem = choices.First();
        // The save handler is async void, so this call returns at the save's first await and the
        // save finishes on its own.
        SavePreferredVersion_Click(sender, e);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Drops any inspector group selection before refreshing the inspector target, so the inspector
    /// is rebuilt without a group selected.
    /// </summary>
    private void RefreshProjectToolsHealth(ProjectGroup project)
    {
        if (activeInspectorGroupId is not null)
        {
            activeInspectorGroupId = null;
        }
        RefreshInspectorTarget();
    }

    /// <summary>
    /// Mappings are sorted by name, ignoring case, and wrapped in ProjectLibraryView for binding.
    /// The empty placeholder appears only when the project has no mappings.
    /// </summary>
    private void RefreshProjectLibraryMappings(ProjectGroup project)
    {
        var mappings = project.SharedLibraries
            .OrderBy(mapping => mapping.Name, StringComparer.OrdinalIgnoreCase)
            .Select(ProjectLibraryView.From)
            .ToArray();
        ProjectLibraryMappings.ItemsSource = mappings;
        ProjectLibrariesEmpty.Visibility = mappings.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// The dialog starts at the typed path only when that path is an existing directory. The chosen
    /// folder is stored as a full path.
    /// </summary>
    private void BrowseProjectLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (projectToolsBusy) return;
        var dialog = new OpenFolderDialog
        {
            Title = "Choose the local shared-library folder",
            Multiselect = false
        };
        if (Directory.Exists(ProjectLibraryPathInput.Text))
            dialog.InitialDirectory = ProjectLibraryPathInput.Text;
        if (dialog.ShowDialog(this) == true)
            ProjectLibraryPathInput.Text = System.IO.Path.GetFullPath(dialog.FolderName);
    }

    /// <summary>
    /// The trimmed name is matched against existing mappings, ignoring case; a match passes its id
    /// so the save updates that mapping instead of adding one. For example, typing " Assets " while
    /// "assets" exists updates "assets". The runtime receives the untrimmed input text.
    /// </summary>
    private async void SaveProjectLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (projectToolsBusy || GetProjectToolsProject() is not { } project) return;
        if (!EnsurePlanIncludes(PremiumFeature.SharedLibraries)) return;
        try
        {
            var existing = project.SharedLibraries.FirstOrDefault(mapping =>
                mapping.Name.Equals(
                    ProjectLibraryNameInput.Text.Trim(),
                    StringComparison.OrdinalIgnoreCase));
            await runtime.Projects.SetSharedLibraryAsync(
                projectDocument,
                project.Id,
                existing?.Id,
                ProjectLibraryNameInput.Text,
                ProjectLibraryPathInput.Text);
            // The inputs are cleared only after a successful save, so a rejected save keeps the
            // text for correction.
            ProjectLibraryNameInput.Text = string.Empty;
            ProjectLibraryPathInput.Text = string.Empty;
            RefreshProjectLibraryMappings(project);
            SetProjectToolsStatus("Shared-library mapping saved for this PC.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            SetProjectToolsStatus(ex.Message, error: true);
        }
    }

    /// <summary>
    /// The clicked row's DataContext supplies the mapping. A folder that does not exist returns
    /// silently without a status message.
    /// </summary>
    private void RevealProjectLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (projectToolsBusy
            || sender is not FrameworkElement { DataContext: ProjectLibraryView mapping }
            || !Directory.Exists(mapping.LocalPath)) return;
        try
        {
            // With UseShellExecute the shell opens the folder path with its default handler
            // instead of starting it as a program.
            Process.Start(new ProcessStartInfo(mapping.LocalPath) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            SetProjectToolsStatus(ex.Message, error: true);
        }
    }

    /// <summary>
    /// Copies the row into the inputs. Saving afterwards matches by name and so updates this
    /// mapping rather than adding a new one.
    /// </summary>
    private void EditProjectLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (projectToolsBusy
            || sender is not FrameworkElement { DataContext: ProjectLibraryView mapping }) return;
        ProjectLibraryNameInput.Text = mapping.Name;
        ProjectLibraryPathInput.Text = mapping.LocalPath;
        ProjectLibraryPathInput.Focus();
        ProjectLibraryPathInput.SelectAll();
        SetProjectToolsStatus($"Choose the local folder for {mapping.Name}, then save the mapping.");
    }

    private void ValidateProjectLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (projectToolsBusy || GetProjectToolsProject() is not { } project
            || sender is not FrameworkElement { DataContext: ProjectLibraryView mapping }) return;
        // A blank or whitespace-only path fails before the directory check runs. The check uses
        // the row's path as it was when the list was last built.
        var isValid = !string.IsNullOrWhiteSpace(mapping.LocalPath)
            && Directory.Exists(mapping.LocalPath);
        RefreshProjectLibraryMappings(project);
        SetProjectToolsStatus(
            isValid ? $"{mapping.Name} is available on this PC." : $"{mapping.Name} needs a valid local folder.",
            error: !isValid);
    }

    /// <summary>
    /// Removes the mapping by its id. Only the stored mapping goes away; the folder on disk is left
    /// alone.
    /// </summary>
    private async void RemoveProjectLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (projectToolsBusy || GetProjectToolsProject() is not { } project
            || sender is not FrameworkElement { DataContext: ProjectLibraryView mapping }) return;
        try
        {
            await runtime.Projects.RemoveSharedLibraryAsync(
                projectDocument,
                project.Id,
                mapping.Id);
            RefreshProjectLibraryMappings(project);
            SetProjectToolsStatus($"Removed {mapping.Name}; no external files were changed.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or KeyNotFoundException)
        {
            SetProjectToolsStatus(ex.Message, error: true);
        }
    }

    /// <summary>
    /// The plan check and the save dialog both come before RunProjectToolsOperationAsync, so
    /// cancelling the dialog never changes the busy state.
    /// </summary>
    private async void ExportProjectEnvironment_Click(object sender, RoutedEventArgs e)
    {
        if (projectToolsBusy || GetProjectToolsProject() is not { } project) return;
        if (!EnsurePlanIncludes(PremiumFeature.ProjectSetupTransfer)) return;
        var dialog = new SaveFileDialog
        {
            Title = "Export BlenDock Project Setup",
            Filter = "BlenDock Project Setup (*.blendock-project)|*.blendock-project",
            FileName = SafeExportName(project.Name) + ".blendock-project",
            AddExtension = true,
            DefaultExt = ".blendock-project"
        };
        if (dialog.ShowDialog(this) != true) return;

        // Builds a package from the current project state and writes it to the chosen path.
        // Cancellation is possible through the token.
        await RunProjectToolsOperationAsync("Exporting project setup...", async token =>
        {
            var package = await runtime.ProjectEnvironments.CreateAsync(project, token);
            await runtime.ProjectEnvironments.SaveAsync(package, dialog.FileName, token);
            return $"Project setup exported to {dialog.FileName}";
        });
    }

    private async void ImportProjectEnvironment_Click(object sender, RoutedEventArgs e)
    {
        if (projectToolsBusy || GetProjectToolsProject() is not { } project) return;
        if (!EnsurePlanIncludes(PremiumFeature.ProjectSetupTransfer)) return;
        // Accepts the current setup extension and both legacy extensions.
        var dialog = new OpenFileDialog
        {
            Title = "Import BlenDock Project Setup",
            Filter = "BlenDock Project Setup (*.blendock-project;*.blendock;*.blendockenv)|*.blendock-project;*.blendock;*.blendockenv|Legacy BlenDock setup (*.blendock;*.blendockenv)|*.blendock;*.blendockenv",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;

        // The reload and the overlay refresh run inside the operation, so an error in them shows
        // in the status line like an import error.
        await RunProjectToolsOperationAsync("Importing project setup...", async token =>
        {
            var package = await runtime.ProjectEnvironments.LoadAsync(dialog.FileName, token);
            var result = await runtime.ProjectEnvironments.ImportAsync(projectDocument, project.Id, package, token);
            ReloadProjects(project.Id, persist: true);
            RefreshProjectLibraryMappings(project);
            await PopulateProjectPreferredVersionsAsync(project);
            // For example, 3 files, 1 group, 0 libraries and 2 missing references give "Imported 3
            // files, 1 groups, and 0 libraries · 2 file paths need locating."
            return $"Imported {result.FilesAdded} files, {result.GroupsAdded} groups, and {result.LibrariesAdded} libraries" +
                (result.MissingFileReferences > 0 ? $" · {result.MissingFileReferences} file paths need locating." : ".");
        });
    }


    /// <summary>
    /// Creates a new project instead of importing into the open one. It needs both a free project
    /// slot and ProjectSetupTransfer. It uses its own busy flag and the main toolbar status, because
    /// the project tools overlay is not involved, and it takes no cancellation token.
    /// </summary>
    private async void ImportProjectSetup_Click(object sender, RoutedEventArgs e)
    {
        // The add menu is hidden first, even when a guard below then returns.
        ProjectAddMenu.Visibility = Visibility.Collapsed;
        if (projectSetupImportBusy
            || !EnsurePlanAllowsNewProject()
            || !EnsurePlanIncludes(PremiumFeature.ProjectSetupTransfer)) return;

        var dialog = new OpenFileDialog
        {
            Title = "Import BlenDock Project Setup",
            Filter = "BlenDock Project Setup (*.blendock-project;*.blendock;*.blendockenv)|*.blendock-project;*.blendock;*.blendockenv|Legacy BlenDock setup (*.blendock;*.blendockenv)|*.blendock;*.blendockenv",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;

        // The busy flag is set only after the file has been chosen, and the finally block always
        // clears it.
        projectSetupImportBusy = true;
        SetMainToolbarStatus("Importing project setup...");
        try
        {
            var package = await runtime.ProjectEnvironments.LoadAsync(dialog.FileName);
            var (project, result) = await runtime.ProjectEnvironments.ImportAsProjectAsync(projectDocument, package);
            // The search text is cleared before the reload, so an earlier search does not narrow
            // the rebuilt list.
            ProjectSearch.Text = string.Empty;
            ReloadProjects(project.Id, persist: true);
            SetMainToolbarStatus(
                $"Created {project.Name} with {result.FilesAdded} files and {result.GroupsAdded} groups" +
                (result.MissingFileReferences > 0 ? $" - {result.MissingFileReferences} file paths need locating." : ".")
            );
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or NotSupportedException
            or InvalidOperationException or KeyNotFoundException)
        {
            SetMainToolbarStatus($"Could not import project setup: {ex.Message}", isError: true);
        }
        finally
        {
            projectSetupImportBusy = false;
        }
    }

    /// <summary>
    /// Uses the same package creation as setup export, but writes it as a Markdown report. It
    /// shares the HandoffPackage entitlement.
    /// </summary>
    private async void ExportProjectReport_Click(object sender, RoutedEventArgs e)
    {
        if (projectToolsBusy || GetProjectToolsProject() is not { } project) return;
        if (!EnsurePlanIncludes(PremiumFeature.HandoffPackage)) return;
        var dialog = new SaveFileDialog
        {
            Title = "Export project summary",
            Filter = "Markdown project summary (*.md)|*.md",
            FileName = SafeExportName(project.Name) + "-project-summary.md",
            AddExtension = true,
            DefaultExt = ".md"
        };
        if (dialog.ShowDialog(this) != true) return;

        await RunProjectToolsOperationAsync("Creating project summary...", async token =>
        {
            var package = await runtime.ProjectEnvironments.CreateAsync(project, token);
            await runtime.ProjectEnvironments.SaveReportAsync(package, dialog.FileName, token);
            return $"Shareable project summary exported to {dialog.FileName}";
        });
    }

    private async void ExportProjectHandoff_Click(object sender, RoutedEventArgs e)
        => await ExportProjectPackageAsync(ProjectPackageKind.Handoff);

    private async void ExportProjectGitReady_Click(object sender, RoutedEventArgs e)
        => await ExportProjectPackageAsync(ProjectPackageKind.GitReady);

    /// <summary>
    /// Serves both ZIP kinds. The kind chooses the entitlement, the dialog title and the file-name
    /// suffix.
    /// </summary>
    private async Task ExportProjectPackageAsync(ProjectPackageKind kind)
    {
        if (projectToolsBusy || GetProjectToolsProject() is not { } project) return;
        // Git-ready packages need GitPackage. Handoff packages share the HandoffPackage
        // entitlement with the Markdown summary.
        if (!EnsurePlanIncludes(kind == ProjectPackageKind.GitReady
            ? PremiumFeature.GitPackage
            : PremiumFeature.HandoffPackage)) return;
        // For a project whose SafeExportName is "ShotA", the default names are
        // "ShotA-git-ready.zip" and "ShotA-handoff.zip".
        var suffix = kind == ProjectPackageKind.GitReady ? "git-ready" : "handoff";
        var dialog = new SaveFileDialog
        {
            Title = kind == ProjectPackageKind.GitReady ? "Export Git-ready package" : "Export project handoff",
            Filter = "ZIP package (*.zip)|*.zip",
            FileName = SafeExportName(project.Name) + "-" + suffix + ".zip",
            AddExtension = true,
            DefaultExt = ".zip"
        };
        if (dialog.ShowDialog(this) != true) return;

        // Both checkboxes are read on the UI thread before the operation starts. For Git-ready
        // packages both flags are always false, whatever the boxes show.
        var includeProjectFiles = kind == ProjectPackageKind.Handoff &&
                                  ProjectHandoffIncludeBlendFiles.IsChecked == true;
        var includeExternalFiles = kind == ProjectPackageKind.Handoff &&
                                   ProjectHandoffIncludeExternalFiles.IsChecked == true;
        await RunProjectToolsOperationAsync("Creating package...", async token =>
        {
            var package = await runtime.ProjectEnvironments.CreateAsync(project, token);
            var result = await runtime.ProjectEnvironments.CreatePackageAsync(
                package,
                dialog.FileName,
                kind,
                includeProjectFiles,
                includeExternalFiles,
                token);
            // Any warnings are reported only as a count; the message points to the warnings file
            // inside the package.
            return result.Warnings.Count == 0
                ? $"Package exported to {result.OutputPath}"
                : $"Package exported with {result.Warnings.Count} warning(s). See BlenDock/WARNINGS.txt inside.";
        });
    }

    /// <summary>
    /// Runs one overlay operation at a time. A call made while busy returns at once. A new token
    /// source is stored so the Cancel button can reach it, and the text the operation returns
    /// becomes the final status. Cancellation and the listed exception types become status
    /// messages; any other exception type propagates.
    /// </summary>
    private async Task RunProjectToolsOperationAsync(
        string busyText,
        Func<CancellationToken, Task<string>> operation)
    {
        if (projectToolsBusy) return;
        var cancellation = new CancellationTokenSource();
        projectToolsCancellation = cancellation;
        SetProjectToolsBusy(true);
        SetProjectToolsStatus(busyText);
        try { SetProjectToolsStatus(await operation(cancellation.Token)); }
        catch (OperationCanceledException) { SetProjectToolsStatus("Operation cancelled. No partial export was kept."); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or NotSupportedException
            or InvalidOperationException or KeyNotFoundException)
        { SetProjectToolsStatus(ex.Message, error: true); }
        finally
        {
            // The field is cleared only if it still holds this run's source; the source is then
            // disposed and the busy state reset in every outcome.
            if (ReferenceEquals(projectToolsCancellation, cancellation)) projectToolsCancellation = null;
            cancellation.Dispose(); SetProjectToolsBusy(false);
        }
    }

    /// <summary>
    /// While busy, the whole tools body is disabled and the close button is relabelled "Cancel".
    /// </summary>
    private void SetProjectToolsBusy(bool busy)
    {
        projectToolsBusy = busy;
        ProjectToolsBody.IsEnabled = !busy;
        CloseProjectToolsButton.Content = busy ? "Cancel" : "Done";
        CloseProjectToolsButton.ToolTip = busy ? "Cancel the current operation" : "Close project tools";
    }

    /// <summary>
    /// Errors are shown in a muted red and normal messages in grey. The text is set through
    /// SetLiveRegionText.
    /// </summary>
    private void SetProjectToolsStatus(string text, bool error = false)
    {
        ProjectToolsStatus.Foreground = new SolidColorBrush(error
            ? Color.FromRgb(182, 106, 100)
            : Color.FromRgb(168, 168, 168));
        SetLiveRegionText(ProjectToolsStatus, text);
    }

    /// <summary>
    /// While an operation runs, the button only requests cancellation and leaves the overlay open.
    /// The busy state is reset when the operation's finally block runs.
    /// </summary>
    private void CloseProjectTools_Click(object sender, RoutedEventArgs e)
    {
        if (projectToolsBusy) projectToolsCancellation?.Cancel();
        else CloseProjectTools();
    }

    /// <summary>
    /// Escape uses the same logic as the button: it cancels while busy and closes otherwise.
    /// Marking the event handled stops it from travelling further.
    /// </summary>
    private void ProjectToolsOverlay_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape) return;
        CloseProjectTools_Click(CloseProjectToolsButton, new System.Windows.RoutedEventArgs());
        e.Handled = true;
    }
}
