using System.Diagnostics;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;

namespace BlendDock.Tests.Analysis;

/// <summary>
/// One scene.blend, made once by the real Blender: object Crate with mesh CrateMesh and material
/// CrateMetal, image crate_albedo pointing at //textures/crate_albedo.png (never created), and
/// object Rock linked from //rocks.blend, which is deleted after the save.
/// </summary>
public sealed class BlendFileFixture : IDisposable
{
    private const string MakeScript = """
        import bpy, sys
        folder = sys.argv[-1]
        crate = bpy.data.objects['Cube']
        crate.name, crate.data.name = 'Crate', 'CrateMesh'
        bpy.data.materials['Material'].name = 'CrateMetal'
        image = bpy.data.images.new('crate_albedo', 4, 4)
        image.source, image.filepath, image.use_fake_user = 'FILE', '//textures/crate_albedo.png', True
        bpy.data.libraries.write(folder + '/rocks.blend', {bpy.data.objects.new('Rock', None)}, fake_user=True)
        bpy.ops.wm.save_as_mainfile(filepath=folder + '/scene.blend')
        with bpy.data.libraries.load(folder + '/rocks.blend', link=True, relative=True) as (source, target):
            target.objects = ['Rock']
        bpy.context.scene.collection.objects.link(target.objects[0])
        bpy.ops.wm.save_mainfile()
        """;

    private readonly TestFolder folder = new();

    public BlendFileFixture()
    {
        using var blender = Process.Start(new ProcessStartInfo(Scanner.ExecutablePath)
        {
            ArgumentList = { "--background", "--factory-startup", "--python-expr", MakeScript, "--", folder.Root },
            RedirectStandardOutput = true,
        })!;
        blender.StandardOutput.ReadToEnd();
        blender.WaitForExit();
        File.Delete(folder.PathOf("rocks.blend"));
    }

    public static BlenderInstall Scanner { get; } = new(
        "system", BlenderVersion.Parse("3.4.1"), "/usr/bin/blender", "", BuildChannel.Stable, CpuArchitecture.X64, false);

    /// <summary>Copies scene.blend into the folder under the name given.</summary>
    public string CopyScene(string targetFolder, string name)
    {
        var path = Path.Combine(targetFolder, name);
        File.Copy(folder.PathOf("scene.blend"), path);
        return path;
    }

    public void Dispose() => folder.Dispose();
}

[CollectionDefinition(Name)]
public sealed class BlenderCollection : ICollectionFixture<BlendFileFixture>
{
    public const string Name = "Blender scans";
}
