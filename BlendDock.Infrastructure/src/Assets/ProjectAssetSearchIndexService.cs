/*
 * Builds one searchable asset snapshot across every registered file of every project. Each file
 * becomes a work item paired with its project and manual group. The work items are then processed
 * in parallel up to maxConcurrency. For each file, ProjectAsync checks that the file exists,
 * resolves a scanner install, computes a fingerprint and loads the cached index against it.
 * Per-file projections fill an array slot by index, so output order follows registry order, before
 * assets are flattened and counts tallied. The cache is only read here: LoadAsync is called,
 * SaveAsync never.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BlendDock.Core.Assets;
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.Assets;

public sealed class ProjectAssetSearchIndexService
{
    private readonly IBlendAssetIndexCache cache;
    private readonly BlendAssetIndexService indexService;
    /// <summary>
    /// Upper bound on files processed at once. Always at least 1, and 4 unless given.
    /// </summary>
    private readonly int maxConcurrency;

    public ProjectAssetSearchIndexService(
        IBlendAssetIndexCache cache,
        BlendAssetIndexService indexService,
        int maxConcurrency = 4)
    {
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(indexService);
        // Rejecting values below 1 also rejects -1, which ParallelOptions would treat as
        // unlimited.
        if (maxConcurrency < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxConcurrency));
        }

        this.cache = cache;
        this.indexService = indexService;
        this.maxConcurrency = maxConcurrency;
    }

    public async Task<ProjectAssetSearchIndexSnapshot> BuildAsync(
        ProjectRegistryDocument document,
        IReadOnlyList<BlenderInstall> installs,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(installs);
        cancellationToken.ThrowIfCancellationRequested();

        FileWorkItem[] files = document.Projects
            .SelectMany(project =>
            {
                // Two groups in one project sharing an Id make ToDictionary throw, which aborts
                // the whole build.
                Dictionary<Guid, ProjectFileGroup> groups = project.FileGroups.ToDictionary(group => group.Id);
                // A file whose ManualGroupId is null or names no group of this project gets a null
                // Group, so its entries carry no GroupId and an empty GroupName.
                return project.Files.Select(file => new FileWorkItem(
                    project,
                    groups.TryGetValue(file.ManualGroupId ?? Guid.Empty, out ProjectFileGroup? group) ? group : null,
                    file));
            })
            .ToArray();
        // Each iteration writes only its own slot, so concurrent workers need no locking.
        FileProjection[] results = new FileProjection[files.Length];

        // Cancellation stops the loop with OperationCanceledException. Any exception ProjectAsync
        // lets through ends the whole build rather than one file.
        await Parallel.ForEachAsync(
            Enumerable.Range(0, files.Length),
            new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = maxConcurrency
            },
            async (index, token) =>
            {
                results[index] = await ProjectAsync(files[index], installs, token).ConfigureAwait(false);
            }).ConfigureAwait(false);

        // Missing, scanner-unavailable and truncated counts are tallied apart from freshness. For
        // example, a missing file with no cached index counts once as Missing and once under its
        // cache freshness.
        return new ProjectAssetSearchIndexSnapshot
        {
            Assets = results.SelectMany(result => result.Assets).ToArray(),
            RegisteredFileCount = files.Length,
            CurrentFileCount = results.Count(result => result.Freshness == BlendAssetIndexFreshness.Current),
            StaleFileCount = results.Count(result => result.Freshness == BlendAssetIndexFreshness.Stale),
            NotIndexedFileCount = results.Count(result => result.Freshness == BlendAssetIndexFreshness.NotIndexed),
            MissingFileCount = results.Count(result => result.IsMissing),
            ScannerUnavailableFileCount = results.Count(result => result.ScannerUnavailable),
            TruncatedFileCount = results.Count(result => result.IsTruncated)
        };
    }

    private async Task<FileProjection> ProjectAsync(
        FileWorkItem item,
        IReadOnlyList<BlenderInstall> installs,
        CancellationToken cancellationToken)
    {
        // A recorded FileMissing status short-circuits the disk probe. A missing file gets no
        // scanner and no fingerprint.
        bool fileExists = item.File.Status != ProjectFileStatus.FileMissing && File.Exists(item.File.FilePath);
        // A scanner is resolved only for existing files. An existing file with no scanner is what
        // later sets ScannerUnavailable.
        BlenderInstall? scanner = fileExists
            ? BlendAssetScannerResolver.Resolve(item.File, installs)
            : null;
        BlendAssetIndexFingerprint? fingerprint = null;
        // The fingerprint stays null when the file is missing, has no scanner, or
        // CreateFingerprint throws an expected file failure. The cache is still queried with that
        // null.
        if (fileExists && scanner is not null)
        {
            try
            {
                fingerprint = indexService.CreateFingerprint(item.File.FilePath, scanner);
            }
            catch (Exception exception) when (IsExpectedFileFailure(exception))
            {
            }
        }

        BlendAssetIndexCacheResult cached;
        try
        {
            // An expected failure here yields an empty NotIndexed projection for this file instead
            // of failing the build. Other exceptions propagate.
            cached = await cache.LoadAsync(item.File.FilePath, fingerprint, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsExpectedFileFailure(exception))
        {
            return new FileProjection(
                [],
                BlendAssetIndexFreshness.NotIndexed,
                IsMissing: !fileExists,
                ScannerUnavailable: fileExists && scanner is null,
                IsTruncated: false);
        }

        // With no cached snapshot the file contributes no assets, but the freshness reported by
        // the cache is kept for the counts.
        if (cached.Snapshot is null)
        {
            return new FileProjection(
                [],
                cached.Freshness,
                IsMissing: !fileExists,
                ScannerUnavailable: fileExists && scanner is null,
                IsTruncated: false);
        }

        // Every cached record is wrapped with this file's project, group and file context and the
        // file's freshness. The snapshot's truncation flag passes through.
        return new FileProjection(
            cached.Snapshot.Assets.Select(asset => ToContextualEntry(item, asset, cached.Freshness)).ToArray(),
            cached.Freshness,
            IsMissing: !fileExists,
            ScannerUnavailable: fileExists && scanner is null,
            IsTruncated: cached.Snapshot.IsTruncated);
    }

    /// <summary>
    /// Copies the record's fields unchanged and adds location context. GroupId is null and
    /// GroupName empty when the file has no group.
    /// </summary>
    private static BlendAssetIndexEntry ToContextualEntry(
        FileWorkItem item,
        BlendAssetRecord asset,
        BlendAssetIndexFreshness freshness)
    {
        return new BlendAssetIndexEntry
        {
            AssetKey = asset.AssetKey,
            ProjectId = item.Project.Id,
            FileId = item.File.Id,
            GroupId = item.Group?.Id,
            ProjectName = item.Project.Name,
            GroupName = item.Group?.Name ?? string.Empty,
            FileName = item.File.Name,
            FilePath = item.File.FilePath,
            IndexFreshness = freshness,
            Kind = asset.Kind,
            Name = asset.Name,
            DataType = asset.DataType,
            LinkState = asset.LinkState,
            LibraryPath = asset.LibraryPath,
            StoredSourcePath = asset.StoredSourcePath,
            SourcePath = asset.SourcePath,
            IsAssetMarked = asset.IsAssetMarked,
            AssetDescription = asset.AssetDescription,
            AssetCatalogId = asset.AssetCatalogId,
            AssetAuthor = asset.AssetAuthor,
            AssetTags = asset.AssetTags,
            FrameStart = asset.FrameStart,
            FrameEnd = asset.FrameEnd,
            IsPacked = asset.IsPacked,
            Relationships = asset.Relationships
        };
    }

    /// <summary>
    /// Exception types handled as per-file failures. Everything else, including cancellation,
    /// reaches BuildAsync.
    /// </summary>
    private static bool IsExpectedFileFailure(Exception exception)
        => exception is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or NotSupportedException;

    private sealed record FileWorkItem(
        ProjectGroup Project,
        ProjectFileGroup? Group,
        ProjectFileEntry File);

    private sealed record FileProjection(
        IReadOnlyList<BlendAssetIndexEntry> Assets,
        BlendAssetIndexFreshness Freshness,
        bool IsMissing,
        bool ScannerUnavailable,
        bool IsTruncated);
}
