using BlendDock.Core.Inspection;
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.BlendFiles;

/// <summary>
/// Analyses a .blend in a headless scanner Blender: what the file holds and which outside files it
/// links, turned into a snapshot for BlendFileInspectionCache.
/// </summary>
public sealed class BlendFileInspectionService
{
    /// <summary>
    /// Blender's own engines; any other identifier is reported as a compatibility signal, since it
    /// needs an add-on the scanner may lack.
    /// </summary>
    private static readonly string[] BuiltInRenderEngines =
        ["BLENDER_EEVEE", "BLENDER_EEVEE_NEXT", "BLENDER_WORKBENCH", "CYCLES"];

    /// <summary>
    /// Content counts come from the active scene for objects and collections and from the whole
    /// file for the other data-blocks. A packed file is Packed, a path with a tile token such as
    /// &lt;UDIM&gt; is Unverified, and any other path is Available or Missing by whether it exists.
    /// </summary>
    private const string CollectScript = """
        DEPENDENCIES = (('LinkedLibrary', 'libraries'), ('Image', 'images'), ('MovieClip', 'movieclips'),
                        ('Font', 'fonts'), ('Sound', 'sounds'), ('Cache', 'cache_files'), ('Volume', 'volumes'))

        def availability(item, path):
            if getattr(item, 'packed_file', None) is not None:
                return 'Packed'
            if '<' in path:
                return 'Unverified'
            return 'Available' if os.path.exists(path) else 'Missing'

        def dependencies():
            found = []
            for kind, attribute in DEPENDENCIES:
                for item in getattr(bpy.data, attribute):
                    # Generated and viewer images, and the built-in font, have no file behind them.
                    if not item.filepath or item.filepath == '<builtin>' or getattr(item, 'source', 'FILE') in ('GENERATED', 'VIEWER'):
                        continue
                    path = resolve(item.filepath, item.library)
                    found.append({'Kind': kind, 'Name': item.name, 'StoredPath': item.filepath,
                                  'ResolvedPath': path, 'Availability': availability(item, path)})
            return found

        def collect():
            scene = bpy.context.scene or bpy.data.scenes[0]
            render = scene.render
            data = bpy.data
            return {
                'SceneCount': len(data.scenes),
                'SavedBlenderVersion': '%d.%d' % tuple(data.version[:2]),
                'RenderEngines': sorted({item.render.engine for item in data.scenes}),
                'Dependencies': dependencies(),
                'Content': {
                    'ActiveSceneName': scene.name, 'ObjectCount': len(scene.objects),
                    'CollectionCount': len(scene.collection.children_recursive),
                    'MeshCount': len(data.meshes), 'MaterialCount': len(data.materials),
                    'ImageCount': len(data.images), 'CameraCount': len(data.cameras),
                    'LightCount': len(data.lights), 'ActionCount': len(data.actions),
                    'FrameStart': scene.frame_start, 'FrameEnd': scene.frame_end,
                    'FramesPerSecond': render.fps / render.fps_base,
                    'ResolutionWidth': render.resolution_x, 'ResolutionHeight': render.resolution_y,
                    'ResolutionScalePercent': render.resolution_percentage,
                    'UnitSystem': scene.unit_settings.system, 'UnitScale': scene.unit_settings.scale_length,
                },
            }
        """;

    /// <summary>
    /// Identifies the file and the scanner Blender by path, size and write time, so a saved
    /// analysis is reused only while neither has changed.
    /// </summary>
    public BlendFileInspectionFingerprint CreateFingerprint(string filePath, BlenderInstall scanner)
    {
        var file = new FileInfo(Path.GetFullPath(filePath));
        var executable = new FileInfo(scanner.ExecutablePath);
        return new BlendFileInspectionFingerprint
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
    /// The snapshot carries the fingerprint the file had before Blender opened it. Failures throw
    /// BlenderInspectionException.
    /// </summary>
    public async Task<BlendFileInspectionSnapshot> InspectAsync(
        string filePath,
        BlenderInstall scanner,
        CancellationToken cancellationToken = default)
    {
        var (fingerprint, scan) = await BlenderScriptRunner.RunAsync<BlendFileInspectionFingerprint, ScanResult>(
            scanner,
            filePath,
            CreateFingerprint,
            CollectScript,
            message => new BlenderInspectionException(message),
            cancellationToken).ConfigureAwait(false);
        return new BlendFileInspectionSnapshot
        {
            Fingerprint = fingerprint,
            InspectedUtc = DateTimeOffset.UtcNow,
            SceneCount = scan.SceneCount,
            SavedBlenderVersion = scan.SavedBlenderVersion,
            RenderEngines = scan.RenderEngines,
            Content = scan.Content,
            Dependencies = scan.Dependencies,
            CompatibilitySignals = scan.RenderEngines
                .Where(engine => !BuiltInRenderEngines.Contains(engine, StringComparer.Ordinal))
                .Select(engine => $"Non-default render engine identifier: {engine}")
                .ToArray()
        };
    }

    private sealed record ScanResult(
        int SceneCount,
        string SavedBlenderVersion,
        IReadOnlyList<string> RenderEngines,
        BlendFileContentSummary Content,
        IReadOnlyList<BlendFileDependency> Dependencies);
}
