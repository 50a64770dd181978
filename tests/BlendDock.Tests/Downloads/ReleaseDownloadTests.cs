/*
 * Runs the release catalogue, the verified downloader and the managed installer against an
 * in-memory HttpClient whose handler answers only the addresses each test serves. The constructor
 * wires all three to one TestServices instance, so the catalogue cache, download root and install
 * root are its folders. It also serves the x64 zip in advance for the tests that fetch it. Each
 * test then adds the listing, LTS and checksum pages it needs and passes the catalogue's artifact
 * to DownloadAsync and then InstallAsync, checking what is left on disk after success or refusal.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BlendDock.Core.Models;
using BlendDock.Core.Versioning;
using BlendDock.Infrastructure.Catalog;
using BlendDock.Infrastructure.Downloads;
using BlendDock.Infrastructure.Installs;
using BlendDock.Infrastructure.Persistence;
using BlendDock.Infrastructure.Runtime;

namespace BlendDock.Tests.Downloads;

/// <summary>
/// The catalogue and verified download over an HttpClient whose handler serves pages, a zip and its
/// checksum made here, and the runtime's managed installer.
/// </summary>
public sealed class ReleaseDownloadTests : IAsyncLifetime
{
    /// <summary>
    /// The zip and checksum addresses are built by appending file names to this folder URL, so it
    /// needs its trailing slash.
    /// </summary>
    private const string Family = "https://download.blender.org/release/Blender4.2/";
    private const string LtsPage = "https://www.blender.org/download/lts/";
    private const string ZipName = "blender-4.2.1-windows-x64.zip";
    private readonly TestServices data = new();
    private readonly OfficialHostsHandler hosts = new();
    private readonly HttpClient http;
    private readonly AppPaths paths;
    private readonly ReleaseCatalogClient catalog;
    private readonly VerifiedDownloadService downloads;
    private readonly ManagedBlenderInstaller installer;
    /// <summary>
    /// blender.exe sits one level down, inside the archive's top folder, which is where the
    /// expected executable path below looks for it.
    /// </summary>
    private readonly byte[] zip = Zip("blender-4.2.1-windows-x64/blender.exe", "blender-4.2.1-windows-x64/4.2/readme.txt");

    public ReleaseDownloadTests()
    {
        (paths, installer) = (data.Paths, data.Runtime.Installer);
        http = new HttpClient(hosts);
        catalog = new ReleaseCatalogClient(
            http,
            new ReleaseArtifactParser(),
            new AtomicJsonStore<CatalogCacheDocument>(paths.CatalogCacheFile, static () => new CatalogCacheDocument()));
        downloads = new VerifiedDownloadService(http);
        // Served for every test so that the family test can download and install the zip without
        // serving it itself.
        hosts.Serve(Family + ZipName, zip, "application/zip");
    }

    [Fact]
    public async Task FamilyListingIsCachedThenItsZipIsDownloadedVerifiedAndInstalled()
    {
        // Of these links only the x64 zip in this family folder is expected to survive. The parent
        // link, the Linux archive, the link on another host and the link into the 4.1 family are
        // all dropped, as Assert.Single below requires.
        hosts.Serve(Family, $"""
            <a href="../">Parent</a> <a href="{ZipName}">zip</a> <a href="blender-4.2.1-linux-x64.tar.xz">linux</a>
            <a href="https://mirror.example/release/Blender4.2/blender-4.2.2-windows-x64.zip">mirror</a>
            <a href="/release/Blender4.1/blender-4.1.1-windows-x64.zip">other family</a>
            """);
        hosts.Serve(LtsPage, "<h2>Blender 4.2 LTS</h2> <h2>Previous LTS Releases</h2> <h3>Blender 3.6 LTS</h3>");
        // The checksum file lists an arm64 entry before the real one, so verification only passes
        // if the line is matched by file name rather than by position.
        hosts.Serve(Family + "blender-4.2.1.sha256",
            $"{new string('0', 64)}  blender-4.2.1-windows-arm64.zip\n{Sha256(zip)}  {ZipName}\n", "text/plain");

        // The channel comes out as Lts because the LTS page served above names 4.2. The checksum
        // address is the family folder plus blender-<version>.sha256.
        var artifact = Assert.Single(await catalog.LoadFamilyAsync(new BlenderVersion(4, 2, 1)));
        Assert.Equal(
            (BuildChannel.Lts, CpuArchitecture.X64, Family + "blender-4.2.1.sha256"),
            (artifact.Channel, artifact.Architecture, artifact.ChecksumUri.AbsoluteUri));
        Assert.Equal([artifact], await catalog.LoadCachedAsync());
        // Headings before "Previous LTS Releases" count as maintained, so 3.6 appears only in
        // AllFamilies.
        var support = await catalog.LoadLtsSupportAsync();
        Assert.Equal([new BlenderVersion(4, 2), new BlenderVersion(3, 6)], support.AllFamilies);
        Assert.Equal([new BlenderVersion(4, 2)], support.MaintainedFamilies);

        var package = await downloads.DownloadAsync(artifact, paths.DownloadRoot);
        var executable = await installer.InstallAsync(artifact, package, paths.InstallRoot);

        // The install lands in a folder named after the version, and the executable keeps the
        // zip's own top folder in its path.
        var target = Path.Combine(paths.InstallRoot, "blender-4.2.1");
        Assert.Equal(Path.Combine(target, "blender-4.2.1-windows-x64", "blender.exe"), executable);
        Assert.True(File.Exists(Path.Combine(target, ManagedInstallManifest.FileName)));
        // A second install into the now-populated target is refused with IOException and does not
        // overwrite it.
        await Assert.ThrowsAsync<IOException>(() => installer.InstallAsync(artifact, package, paths.InstallRoot));
    }

    /// <summary>
    /// Each row switches the two settings. In every row Stable is kept and ends the list, after
    /// whichever of Daily and Experimental the row allows.
    /// </summary>
    [Theory]
    [InlineData(false, false, new[] { BuildChannel.Stable })]
    [InlineData(true, false, new[] { BuildChannel.Daily, BuildChannel.Stable })]
    [InlineData(false, true, new[] { BuildChannel.Experimental, BuildChannel.Stable })]
    public async Task DailyListingKeepsTheChannelsTheSettingsAllow(bool daily, bool experimental, BuildChannel[] expected)
    {
        const string cdn = "https://cdn.builder.blender.org/download/daily/";
        // The links point at a separate CDN host. The alpha build is expected to map to
        // Experimental and the daily one to Daily, and the .sha256 link does not count as an
        // artifact of its own.
        hosts.Serve("https://builder.blender.org/download/daily/", $"""
            <a href="{cdn}blender-4.3.0-stable+v43.0123456789AB-windows.arm64-release.zip">stable</a>
            <a href="{cdn}blender-4.3.0-stable+v43.0123456789AB-windows.arm64-release.zip.sha256">sha</a>
            <a href="{cdn}blender-4.4.0-alpha+main.abcdef0-windows.amd64-release.zip">alpha</a>
            <a href="{cdn}blender-4.5.0-daily+main.abcdef1-windows.amd64-release.zip">daily</a>
            """);

        var artifacts = await catalog.RefreshCurrentAsync(
            new BlendDockSettings { IncludeDailyBuilds = daily, IncludeExperimentalBuilds = experimental });

        Assert.Equal(expected, artifacts.Select(artifact => artifact.Channel));
        var stable = artifacts[^1];
        // The build hash is taken from the file name and lowercased, "windows.arm64" gives Arm64,
        // and the checksum address is the download address plus ".sha256".
        Assert.Equal(
            ("0123456789ab", CpuArchitecture.Arm64, stable.DownloadUri.AbsoluteUri + ".sha256"),
            (stable.BuildHash, stable.Architecture, stable.ChecksumUri.AbsoluteUri));
        Assert.Equal(artifacts, await catalog.LoadCachedAsync());
    }

    /// <summary>
    /// With no LTS page served, the handler's 404 surfaces as HttpRequestException; a page without
    /// LTS headings gives InvalidDataException. Either way the family listing alone is not written
    /// to the cache.
    /// </summary>
    [Theory]
    [InlineData(null, typeof(HttpRequestException))]
    [InlineData("<h1>Download Blender</h1>", typeof(InvalidDataException))]
    public async Task FamilyRefreshWithoutAnLtsListingSavesNothing(string? ltsPage, Type failure)
    {
        hosts.Serve(Family, $"<a href=\"{ZipName}\">zip</a>");
        if (ltsPage is not null) hosts.Serve(LtsPage, ltsPage);

        await Assert.ThrowsAsync(failure, () => catalog.LoadFamilyAsync(new BlenderVersion(4, 2, 1)));

        Assert.False(File.Exists(paths.CatalogCacheFile));
    }

    /// <summary>
    /// Row one serves a 64-character hash that is not the zip's, as plain text. Row two serves the
    /// correct hash but labelled as JSON, so the media type alone must cause the refusal. In both
    /// rows no file may be left in the download root.
    /// </summary>
    [Theory]
    [InlineData("{1}  " + ZipName, "text/plain")]
    [InlineData("{0}  " + ZipName, "application/json")]
    public async Task ABadChecksumIsRefusedAndNoPackageIsKept(string checksum, string mediaType)
    {
        var artifact = Archive();
        // {0} is the zip's real hash and {1} the wrong one; the row's format string picks which of
        // them is served.
        hosts.Serve(artifact.ChecksumUri.AbsoluteUri, string.Format(checksum, Sha256(zip), new string('a', 64)), mediaType);

        await Assert.ThrowsAsync<InvalidDataException>(() => downloads.DownloadAsync(artifact, paths.DownloadRoot));

        Assert.Empty(Directory.EnumerateFileSystemEntries(paths.DownloadRoot));
    }

    /// <summary>
    /// One entry has no blender.exe at the expected place; the other leaves the target through
    /// "../". Both refusals must leave the install root empty.
    /// </summary>
    [Theory]
    [InlineData("blender-4.2.1-windows-x64/readme.txt")]
    [InlineData("../outside/blender.exe")]
    public async Task APackageWithoutASafeBlenderIsRefusedAndLeavesNoFolder(string entry)
    {
        var artifact = Archive("abcdef0123456789");
        // The zip is written straight to disk, so no download or checksum step is involved.
        var package = data.Folder.PathOf(ZipName);
        await File.WriteAllBytesAsync(package, Zip(entry));

        await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallAsync(artifact, package, paths.InstallRoot));

        Assert.Empty(Directory.EnumerateFileSystemEntries(paths.InstallRoot));
    }

    public Task InitializeAsync() => data.InitializeAsync();

    public Task DisposeAsync()
    {
        http.Dispose();
        return data.DisposeAsync();
    }

    /// <summary>
    /// Builds an artifact by hand with the same addresses the constructor serves, for tests that
    /// bypass the catalogue.
    /// </summary>
    private static ReleaseArtifact Archive(string buildHash = "") => new(new BlenderVersion(4, 2, 1), BuildChannel.Lts, CpuArchitecture.X64,
        PackageKind.Zip, new Uri(Family + ZipName), new Uri(Family + "blender-4.2.1.sha256"), buildHash);

    /// <summary>
    /// Lowercase hex, the same form in which the checksum lines are written.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private static byte[] Zip(params string[] entries)
    {
        using var stream = new MemoryStream();
        // The archive must be disposed before ToArray, because ZipArchive writes its central
        // directory only on dispose; reading the stream inside the block would give an incomplete
        // zip.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var entry in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
                writer.Write(entry);
            }
        }

        return stream.ToArray();
    }
}
