/*
 * Runs install discovery, uninstallation and the uninstall-kind rule against a test host with a
 * managed install and a wrapper script around Blender. Discovery reads the managed install from
 * its manifest and the wrapper by running it, and leaves out scan-root programs that do not answer
 * as Blender. Uninstaller.Start takes a discovered install and moves its folder into a trash
 * folder under the install root.
 */
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Blender;
using BlendDock.Infrastructure.Installs;

namespace BlendDock.Tests.Blender;

public sealed class BlenderInstallTests
{
    [Fact]
    public async Task DiscoveryProbesTheWrapperReadsManagedManifestsAndRefusesWhatIsNotBlender()
    {
        using var data = await TestServices.StartAsync();
        var managed = BlenderHost.CreateManagedInstall(data.Paths);
        // A program that answers as something else, and a file that is no program.
        Directory.CreateDirectory(data.Folder.PathOf("other", "text"));
        BlenderHost.WriteScript(data.Folder.PathOf("other", "blender.exe"), "#!/bin/sh\necho 'Python 3.11.2'\n");
        File.WriteAllText(data.Folder.PathOf("other", "text", "blender.exe"), "not a program");
        var settings = await data.Settings.LoadAsync();
        // The scan roots are the wrapper's folder and a folder whose program prints a Python
        // version and whose subfolder holds a text file named like the executable. Neither may
        // appear in the results.
        settings.BlenderScanRoots.AddRange([Path.GetDirectoryName(BlenderHost.Wrapper)!, data.Folder.PathOf("other")]);

        var installs = await data.Runtime.InstallDiscovery.DiscoverAsync(settings);

        Assert.Equal([managed, BlenderHost.Wrapper], installs.Select(install => install.ExecutablePath));
        // The wrapper is unmanaged, with its version from probing and no build hash. The managed
        // entry's version, hash and LTS channel come from its manifest.
        Assert.Equal((new BlenderVersion(3, 4, 1), false, ""), (installs[1].Version, installs[1].IsManaged, installs[1].BuildHash));
        Assert.Equal((new BlenderVersion(4, 2, 1), true, "396f546c9d82", BuildChannel.Lts),
            (installs[0].Version, installs[0].IsManaged, installs[0].BuildHash, installs[0].Channel));
    }

    [Theory]
    [InlineData("")]
    [InlineData("/")]
    public async Task UninstallMovesManagedInstallToTrash(string rootEnding)
    {
        using var data = await TestServices.StartAsync();
        BlenderHost.CreateManagedInstall(data.Paths);
        var install = Assert.Single(await data.Runtime.InstallDiscovery.DiscoverAsync(await data.Settings.LoadAsync()));

        // An install root with or without a trailing slash must give a trash folder directly under
        // the root.
        var result = data.Runtime.Uninstaller.Start(install, data.Paths.InstallRoot + rootEnding);

        Assert.Equal(UninstallKind.ManagedReversible, result.Kind);
        Assert.Equal(Path.Combine(data.Paths.InstallRoot, ".trash"), Path.GetDirectoryName(result.TrashPath));
        Assert.True(File.Exists(Path.Combine(result.TrashPath, ManagedInstallManifest.FileName)));
        Assert.False(File.Exists(install.ExecutablePath));
    }

    [Theory]
    [InlineData(true, "uninstall.exe /S", UninstallKind.ManagedReversible)]
    [InlineData(false, "uninstall.exe /S", UninstallKind.RegisteredExternal)]
    [InlineData(false, " ", UninstallKind.NotAvailable)]
    public async Task UninstallKindFollowsOwnershipThenRegisteredCommand(bool managed, string command, UninstallKind expected)
    {
        // Ownership is checked first, so a managed install is reversible even when it also has a
        // registered command. A blank command on an unmanaged install leaves nothing to run, and
        // Start throws.
        var install = new BlenderInstall("id", new BlenderVersion(4, 2), "blender.exe", "", BuildChannel.Stable, CpuArchitecture.X64, managed, command);

        Assert.Equal(expected, BlenderUninstallService.GetKind(install));
        if (expected == UninstallKind.NotAvailable)
        {
            using var data = await TestServices.StartAsync();
            Assert.Throws<InvalidOperationException>(() => data.Runtime.Uninstaller.Start(install, "root"));
        }
    }
}
