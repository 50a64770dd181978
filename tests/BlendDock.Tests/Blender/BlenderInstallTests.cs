using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Blender;
using BlendDock.Infrastructure.Installs;
using BlendDock.Infrastructure.Persistence;

namespace BlendDock.Tests.Blender;

public sealed class BlenderInstallTests
{
    [Fact]
    public async Task DiscoveryProbesTheWrapperAndReadsManagedManifests()
    {
        using var folder = new TestFolder();
        var paths = BlenderHost.CreatePaths(folder);
        var managed = BlenderHost.CreateManagedInstall(paths);
        var settingsService = new SettingsService(new AtomicJsonStore<BlendDockSettings>(paths.SettingsFile, static () => new BlendDockSettings()), paths);
        var settings = await settingsService.LoadAsync();
        settings.BlenderScanRoots.Add(Path.GetDirectoryName(BlenderHost.Wrapper)!);

        var installs = await new BlenderInstallDiscovery(new BlenderExecutableProbe(), paths).DiscoverAsync(settings);

        var wrapper = Assert.Single(installs, install => install.ExecutablePath == BlenderHost.Wrapper);
        Assert.Equal((new BlenderVersion(3, 4, 1), false, ""), (wrapper.Version, wrapper.IsManaged, wrapper.BuildHash));
        var fromManifest = Assert.Single(installs, install => install.ExecutablePath == managed);
        Assert.Equal((new BlenderVersion(4, 2, 1), true, "396f546c9d82", BuildChannel.Lts),
            (fromManifest.Version, fromManifest.IsManaged, fromManifest.BuildHash, fromManifest.Channel));
    }

    [Theory]
    [InlineData("#!/bin/sh\necho 'Python 3.11.2'\n", true)]
    [InlineData("not a program", false)]
    public async Task ProbeRefusesWhatIsNotBlender(string content, bool executable)
    {
        using var folder = new TestFolder();
        var path = folder.PathOf("blender.exe");
        File.WriteAllText(path, content);
        if (executable && !OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        Assert.Null(await new BlenderExecutableProbe().ProbeAsync(path, false, null));
    }

    [Fact]
    public async Task UninstallMovesManagedInstallToTrash()
    {
        using var folder = new TestFolder();
        var paths = BlenderHost.CreatePaths(folder);
        var install = await new BlenderExecutableProbe().ProbeAsync(BlenderHost.CreateManagedInstall(paths), true, null);

        var result = new BlenderUninstallService(new ManagedBlenderInstaller()).Start(install!, paths.InstallRoot);

        Assert.Equal(UninstallKind.ManagedReversible, result.Kind);
        Assert.Equal(Path.Combine(paths.InstallRoot, ".trash"), Path.GetDirectoryName(result.TrashPath));
        Assert.True(File.Exists(Path.Combine(result.TrashPath, ManagedInstallManifest.FileName)));
        Assert.False(File.Exists(install!.ExecutablePath));
    }

    [Theory]
    [InlineData(true, "uninstall.exe /S", UninstallKind.ManagedReversible)]
    [InlineData(false, "uninstall.exe /S", UninstallKind.RegisteredExternal)]
    [InlineData(false, " ", UninstallKind.NotAvailable)]
    public void UninstallKindFollowsOwnershipThenRegisteredCommand(bool managed, string command, UninstallKind expected)
    {
        var install = new BlenderInstall("id", new BlenderVersion(4, 2), "blender.exe", "", BuildChannel.Stable, CpuArchitecture.X64, managed, command);

        Assert.Equal(expected, BlenderUninstallService.GetKind(install));
        if (expected == UninstallKind.NotAvailable)
        {
            Assert.Throws<InvalidOperationException>(() => new BlenderUninstallService(new ManagedBlenderInstaller()).Start(install, "root"));
        }
    }
}
