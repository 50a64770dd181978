/*
 * Restores an earlier save of a project file as a new copy, drains a queue of inspector analysis
 * requests, animates the expanding and collapsing of file groups, and toggles file favorites. Most
 * changes edit the shared projectDocument, save it through runtime.Projects.UpdateFileAsync, and
 * then call ReloadProjects. Two fields stop overlapping work: historyRestoreCancellation allows
 * one restore at a time, and activeGroupTransitions allows one transition per group. The nested
 * enums and structs hold UI states and native window data.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using BlendDock.App.Onboarding;
using BlendDock.Core;
using BlendDock.Core.Models;
using BlendDock.Core.History;
using BlendDock.Infrastructure.Assets;
using BlendDock.Infrastructure.Processes;
using BlendDock.Infrastructure.Projects;
using Microsoft.Win32;
using SD = System.Drawing;
using SW = System.Windows;

namespace BlendDock.App;

/// <summary>
/// Main application window containing all sections and event handling.
/// </summary>
public partial class MainWindow : Window
{
	private enum ProjectLaunchState { None, Opening, Open }
	private enum NavigationSection { Projects, Assets, Installs, Downloads, Favorites, Settings, Help }
	private enum GlobalSearchDisplayState { Prompt, Loading, Empty, Results, Error }
	private enum PendingProjectAction { None, OpenPlanSettings, CreateBlank, ImportFolder, RenameProject, RenameFile, CreateFileGroup, GroupSelectedFiles, RenameFileGroup }
	private enum NotificationAction { None, Downloads, IncrementalFile, UnregisteredFile, AppUpdate, AppUpdateRestart, AppUpdatePage }
	private enum PendingConfirmation { None, RemoveProject, RemoveFile, RemoveFileGroup, Uninstall, OpenWithChangedVersion, RestoreUserData, ResetUserData, Notice }
	private struct NativeRect { public int Left; public int Top; public int Right; public int Bottom; }
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	private struct MonitorInfo { public int Size; public NativeRect MonitorArea; public NativeRect WorkArea; public uint Flags; }
	private struct NativePoint { public int X; public int Y; }
	private struct MinMaxInfo { public NativePoint Reserved; public NativePoint MaxSize; public NativePoint MaxPosition; public NativePoint MinTrackSize; public NativePoint MaxTrackSize; }
	private struct FlashWindowInfo { public uint Size; public nint Window; public uint Flags; public uint Count; public uint Timeout; }

	/// <summary>
	/// Returns at once, with no message, while another restore is running. The target must be found
	/// in the history snapshot built around selectedFile, and it must be an available Prior entry.
	/// </summary>
	private async Task RestoreFileHistoryVersionAsync(ProjectFileEntry historyFile, ProjectGroup project, ProjectFileEntry selectedFile)
	{
		if (historyRestoreCancellation is not null)
			return;
		var snapshot = runtime.FileHistory.Build(project, selectedFile.Id);
		var target = snapshot?.Entries.FirstOrDefault(entry => entry.FileId == historyFile.Id);
		if (target is null || target.Relation != FileHistoryRelation.Prior || !target.IsAvailable)
		{
			SetMainToolbarStatus("Only an available previous save can be restored as a copy.", true);
			return;
		}

		// The source is stored in a field while the restore runs, so other code can cancel it. The
		// finally block clears the field before the using declaration disposes the source.
		using var cancellation = new CancellationTokenSource();
		historyRestoreCancellation = cancellation;
		SetMainToolbarStatus($"Creating a restored copy of {historyFile.Name}...", false);
		try
		{
			var installs = await GetInstalledBlenderBuildsAsync();
			// The release catalog is loaded only on the first restore and then reused.
			cachedReleases ??= await runtime.Catalog.LoadCachedAsync(cancellation.Token);
			var restored = await runtime.FileHistoryRestores.RestoreAsCopyAsync(
				projectDocument,
				project.Id,
				historyFile.Id,
				installs,
				cachedReleases,
				cancellation.Token);
			// The selection is replaced by the new copy alone, and it becomes the anchor for range
			// selection. The group inspector and history editors are closed before the reload.
			selectedFileIds.Clear();
			selectedFileIds.Add(restored.File.Id);
			selectionAnchorFileId = restored.File.Id;
			activeInspectorGroupId = null;
			InspectorView.CloseHistoryEditors();
			ReloadProjects(project.Id, true);
			PingProjectFiles([restored.File.Id]);
			SetMainToolbarStatus($"Created {restored.File.Name}; the original save was not changed", false);
		}
		catch (OperationCanceledException) { SetMainToolbarStatus("Restore copy cancelled", false); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or ArgumentException or NotSupportedException or KeyNotFoundException)
		{ SetMainToolbarStatus(exception.Message, true); }
		finally { historyRestoreCancellation = null; }
	}

	private async Task ProcessInspectorAnalysisQueueAsync()
	{
		// Returns control to the caller before the first request is handled. Without it, an empty
		// queue would run the finally block before the caller receives the task.
		await Task.Yield();
		try
		{
			// Requests are handled in order. Each one is removed before its analysis is awaited,
			// so requests queued during an analysis are also handled in this loop.
			while (!isDisposingInspector && inspectorAnalysisQueue.Count > 0)
			{
				var request = inspectorAnalysisQueue[0];
				inspectorAnalysisQueue.RemoveAt(0);
				var project = projectDocument.Projects.FirstOrDefault(candidate => candidate.Id == request.ProjectId);
				var file = project?.Files.FirstOrDefault(candidate => candidate.Id == request.FileId);
				// A request whose project or file has been removed is reported and skipped.
				if (file is null)
				{
					SetMainToolbarStatus($"Skipped queued analysis because {request.FileName} is no longer registered.", true);
					continue;
				}
				await AnalyzeInspectorFileAsync(request, file);
			}
		}
		finally
		{
			// Runs even when an analysis throws, so the queue task is cleared and an open
			// inspector is refreshed.
			inspectorAnalysisQueueTask = null;
			if (!isDisposingInspector && isInspectorOpen)
				RefreshInspectorTarget();
		}
	}

	public enum FavoriteKind : int
	{
		Project = 0,
		File = 1,
		Version = 2,
	}

	private async Task AnimateIncrementalToggleAsync(bool incremental, bool expanded, int durationMilliseconds)
	{
		// Uses the first manual group header in the selected project whose incremental flag
		// matches. When expanding, the expanded state is set before the animation runs; when
		// collapsing, the animation runs first and the state is set after it.
		var preview = selectedProject?.Files.FirstOrDefault(file => file.IsManualGroupHeader && file.IsIncrementalGroupHeader == incremental);
		if (preview is null || preview.ManualGroupId is not Guid groupId)
			return;

		if (expanded)
		{
			SetPreviewGroupExpanded(incremental, true);
			await AnimateGroupTransitionAsync(groupId, true, durationMilliseconds);
			return;
		}

		await AnimateGroupTransitionAsync(groupId, false, durationMilliseconds);
		SetPreviewGroupExpanded(incremental, false);
	}

	private async void ProjectFileFavorite_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// Finds the stored file by the preview's Id, flips its favorite flag, saves the whole
		// document, and then refreshes the project list and the favorites view.
		if (sender is not FrameworkElement { DataContext: PreviewFile preview }) { return; }
		var project = FindSelectedProjectGroup();
		var file = project?.Files.FirstOrDefault(candidate => candidate.Id == preview.Id);
		if (project is null || file is null) { return; }
		file.IsFavorite = !file.IsFavorite;
		await runtime.Projects.UpdateFileAsync(projectDocument);
		ReloadProjects(project.Id, true);
		RefreshFavoritesView();
	}

	private async Task ToggleProjectFileGroupAsync(Guid groupId)
	{
		// A second call for a group that is already animating is ignored. The finally block
		// removes the group when the transition ends.
		if (!activeGroupTransitions.Add(groupId))
			return;
		try
		{
			var project = FindSelectedProjectGroup();
			var group = project?.FileGroups.FirstOrDefault(candidate => candidate.Id == groupId);
			if (project is null || group is null)
				return;
			// Expanding marks the group and reloads first, so its rows exist before the animation;
			// the animation and the save then run at the same time. Collapsing animates the
			// visible rows first and then hides them.
			if (!group.IsExpanded)
			{
				group.IsExpanded = true;
				ReloadProjects(project.Id, false);
				await Task.WhenAll(
					AnimateGroupTransitionAsync(groupId, true, 250),
					runtime.Projects.UpdateFileAsync(projectDocument));
				return;
			}
			await AnimateGroupTransitionAsync(groupId, false, 250);
			group.IsExpanded = false;
			ReloadProjects(project.Id, false);
			await runtime.Projects.UpdateFileAsync(projectDocument);
		}
		finally { activeGroupTransitions.Remove(groupId); }
	}
}

internal static class MotionPreferences
{
	/// <summary>
	/// Reads the Windows setting for client-area animations each time it is called.
	/// </summary>
	public static bool ClientAreaAnimation => SystemParameters.ClientAreaAnimation;
}
