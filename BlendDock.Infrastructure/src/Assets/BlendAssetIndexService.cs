/*
 * Builds a snapshot of every data-block in a .blend. It hands an embedded Python script to
 * BlenderScriptRunner, which runs it in the scanner Blender and returns the result as a
 * ScanResult, together with a fingerprint made by CreateFingerprint. IndexAsync then caps the
 * asset list at BlendAssetIndexCache.MaximumAssetCount and records how many records were dropped.
 * CreateFingerprint is public, so a caller can compare a saved snapshot's fingerprint with the
 * file and scanner as they are now.
 */
using BlendDock.Core.Assets;
using BlendDock.Core.Models;
using BlendDock.Infrastructure.BlendFiles;

namespace BlendDock.Infrastructure.Assets;

/// <summary>
/// Lists a .blend's data-blocks in a headless scanner Blender, one BlendAssetRecord each.
/// </summary>
public sealed class BlendAssetIndexService
{
    /// <summary>
    /// Every bpy.data collection but the window, screen and workspace ones is listed; a collection
    /// missing from the table is indexed as Other, so data-block types of newer Blenders still
    /// appear. A collection that fails to list becomes a warning and the others go on. Linked
    /// data-blocks are keyed by their library's resolved path, local ones by "local".
    /// </summary>
    private const string CollectScript = """
        KINDS = {
            'objects': 'Object', 'collections': 'Collection', 'meshes': 'Mesh', 'materials': 'Material',
            'images': 'Image', 'textures': 'Texture', 'node_groups': 'NodeGroup', 'actions': 'Action',
            'armatures': 'Armature', 'cameras': 'Camera', 'lights': 'Light', 'scenes': 'Scene',
            'worlds': 'World', 'curves': 'Curve', 'grease_pencils': 'GreasePencil', 'volumes': 'Volume',
            'shape_keys': 'ShapeKey', 'brushes': 'Brush', 'cache_files': 'CacheFile', 'fonts': 'Font',
            'hair_curves': 'HairCurves', 'lattices': 'Lattice', 'libraries': 'Library',
            'linestyles': 'LineStyle', 'masks': 'Mask', 'metaballs': 'Metaball', 'movieclips': 'MovieClip',
            'palettes': 'Palette', 'particles': 'ParticleSettings', 'pointclouds': 'PointCloud',
            'lightprobes': 'LightProbe', 'sounds': 'Sound', 'speakers': 'Speaker', 'texts': 'TextBlock'}
        SKIPPED = {'screens', 'window_managers', 'workspaces'}

        def library_path(item):
            return resolve(item.library.filepath) if item.library else ''

        def related(item):
            if isinstance(item, bpy.types.Object):
                yield from (('data', item.data), ('parent', item.parent))
                yield from (('material', slot.material) for slot in item.material_slots)
            elif isinstance(item, bpy.types.Collection):
                yield from (('object', target) for target in item.objects)
                yield from (('child', target) for target in item.children)
            elif isinstance(item, bpy.types.Mesh):
                yield from (('material', target) for target in item.materials)
            elif isinstance(item, bpy.types.Material) and item.node_tree:
                yield from (('image', getattr(node, 'image', None)) for node in item.node_tree.nodes)

        def record(kind, item, kinds):
            data = item.asset_data
            path = getattr(item, 'filepath', '')
            frames = item.frame_range if isinstance(item, bpy.types.Action) else (
                (item.frame_start, item.frame_end) if isinstance(item, bpy.types.Scene) else (None, None))
            return {
                'AssetKey': '%s|%s|%s' % (kind, item.name, library_path(item) or 'local'), 'Kind': kind,
                'Name': item.name, 'DataType': item.type.title() if kind == 'Object' else item.bl_rna.identifier,
                'LinkState': 'Local' if not item.library else ('IndirectLinked' if item.is_library_indirect else 'Linked'),
                'LibraryPath': library_path(item), 'StoredSourcePath': path,
                'SourcePath': resolve(path, item.library), 'IsAssetMarked': data is not None,
                'AssetDescription': data.description if data else '', 'AssetCatalogId': data.catalog_id if data else '',
                'AssetAuthor': data.author if data else '', 'AssetTags': [tag.name for tag in data.tags] if data else [],
                'FrameStart': frames[0], 'FrameEnd': frames[1],
                'IsPacked': item.packed_file is not None if hasattr(item, 'packed_file') else None,
                'Relationships': [{'Role': role, 'TargetKind': kinds.get(target.as_pointer(), 'Other'),
                                   'TargetName': target.name, 'LibraryPath': library_path(target)}
                                  for role, target in related(item) if target is not None]}

        def collect():
            listed, indexed, warnings = [], set(), []
            for attribute in dir(bpy.data):
                items = getattr(bpy.data, attribute)
                if attribute in SKIPPED or not isinstance(items, bpy.types.bpy_prop_collection):
                    continue
                kind = KINDS.get(attribute, 'Other')
                try:
                    listed.extend((kind, item) for item in items)
                    indexed.add(kind)
                except Exception as error:
                    warnings.append('Could not list %s: %s' % (attribute, error))
            kinds = {item.as_pointer(): kind for kind, item in listed}
            return {'Assets': [record(kind, item, kinds) for kind, item in listed],
                    'IndexedKinds': sorted(indexed), 'Warnings': warnings}
        """;

    /// <summary>
    /// Identifies the file and the scanner Blender by path, size and write time, so a saved index
    /// is reused only while neither has changed.
    /// </summary>
    public BlendAssetIndexFingerprint CreateFingerprint(string filePath, BlenderInstall scanner)
    {
        // The full path lets relative and absolute spellings of one file give the same FilePath.
        var file = new FileInfo(Path.GetFullPath(filePath));
        var executable = new FileInfo(scanner.ExecutablePath);
        // When the scanner executable is absent, its size and write time are zero. Version and
        // build hash still tell apart different Blender builds installed at the same path.
        return new BlendAssetIndexFingerprint
        {
            FilePath = file.FullName,
            FileSize = file.Length,
            FileLastWriteUtcTicks = file.LastWriteTimeUtc.Ticks,
            ScannerExecutablePath = executable.FullName,
            ScannerFileSize = executable.Exists ? executable.Length : 0,
            ScannerLastWriteUtcTicks = executable.Exists ? executable.LastWriteTimeUtc.Ticks : 0,
            ScannerVersion = scanner.Version.ToString(),
            ScannerBuildHash = scanner.BuildHash
        };
    }

    /// <summary>
    /// Keeps the first 25,000 data-blocks, the most the cache accepts, and marks the snapshot
    /// truncated when there were more. Failures throw BlendAssetIndexException.
    /// </summary>
    public async Task<BlendAssetIndexSnapshot> IndexAsync(
        string filePath,
        BlenderInstall scanner,
        CancellationToken cancellationToken = default)
    {
        // CreateFingerprint is passed as a delegate, and its result comes back next to the scan.
        // Runner failures are raised through the message factory as BlendAssetIndexException.
        // ConfigureAwait(false) means the rest need not resume on the caller's context.
        var (fingerprint, scan) = await BlenderScriptRunner.RunAsync<BlendAssetIndexFingerprint, ScanResult>(
            scanner,
            filePath,
            CreateFingerprint,
            CollectScript,
            message => new BlendAssetIndexException(message),
            cancellationToken).ConfigureAwait(false);
        // Example: 25,300 assets gives skipped 300, IsTruncated true and the first 25,000 records
        // in script order. 900 assets gives skipped 0 through Math.Max. TotalAssetCount always
        // keeps the full count.
        var skipped = Math.Max(0, scan.Assets.Count - BlendAssetIndexCache.MaximumAssetCount);
        return new BlendAssetIndexSnapshot
        {
            Fingerprint = fingerprint,
            IndexedUtc = DateTimeOffset.UtcNow,
            TotalAssetCount = scan.Assets.Count,
            SkippedAssetCount = skipped,
            IsTruncated = skipped > 0,
            IndexedKinds = scan.IndexedKinds,
            Assets = scan.Assets.Take(BlendAssetIndexCache.MaximumAssetCount).ToArray(),
            Warnings = scan.Warnings
        };
    }

    /// <summary>
    /// Holds the script's returned dictionary, whose keys match these property names.
    /// </summary>
    private sealed record ScanResult(
        IReadOnlyList<BlendAssetRecord> Assets,
        IReadOnlyList<BlendAssetKind> IndexedKinds,
        IReadOnlyList<string> Warnings);
}
