/*
 * Runs the update flow end to end against a local HTTP server. Each test publishes a 1.1.0
 * manifest and a zip package into an in-memory map, builds an update service for a given current
 * version, and then drives checking, preparing and applying. The listener loop runs in the
 * background for the life of the test instance and answers every request from that map, so Publish
 * must run before anything is fetched. DisposeAsync closes the listener, which ends the loop.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using BlendDock.Infrastructure.Updates;

namespace BlendDock.Tests.Updates;

public sealed class AppUpdateTests : IAsyncLifetime
{
    private readonly TestServices data = new();
    private readonly HttpListener server = new();
    private readonly Dictionary<string, byte[]> served = [];
    private readonly HttpClient http = new();
    private readonly AppUpdateInstaller installer;
    private readonly Uri root;

    public AppUpdateTests()
    {
        // Port 0 lets the OS pick a free loopback port, which is then released so HttpListener can
        // claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        root = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        server.Prefixes.Add(root.AbsoluteUri);
        server.Start();
        // Not awaited: the loop keeps running until Close makes GetContextAsync throw.
        _ = ServeAsync();
        installer = data.Runtime.AppUpdateInstaller;
    }

    [Theory]
    [InlineData("1.0.0", AppUpdateCheckOutcome.Available)]
    [InlineData("1.1.0", AppUpdateCheckOutcome.UpToDate)]
    public async Task CheckFindsNewerVersionAndEqualIsUpToDate(string current, AppUpdateCheckOutcome expected)
    {
        var check = await Publish(current).CheckWithOutcomeAsync();

        Assert.Equal(expected, check.Outcome);
        // Only an Available outcome carries an installable update; UpToDate yields either no
        // update or one that cannot install.
        Assert.Equal(expected == AppUpdateCheckOutcome.Available, check.Update?.CanInstall == true);
    }

    [Fact]
    public async Task PrepareDownloadsAndVerifiesAndFindPreparedFindsIt()
    {
        var update = (await Publish("1.0.0").CheckAsync())!;

        var script = await installer.PrepareAsync(update, null);

        Assert.Equal(script, installer.FindPrepared(update));
    }

    [Fact]
    public async Task PrepareRefusesWrongChecksum()
    {
        // Sixty-four hex characters keep the value well formed, so only the comparison against the
        // real package hash can reject it.
        var update = (await Publish("1.0.0", new string('A', 64)).CheckAsync())!;

        await Assert.ThrowsAsync<InvalidDataException>(() => installer.PrepareAsync(update, null));
        // A failed verification must leave nothing behind that FindPrepared would report.
        Assert.Null(installer.FindPrepared(update));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ApplierReplacesFilesOrKeepsOldOnes(bool blocked)
    {
        var script = await installer.PrepareAsync((await Publish("1.0.0").CheckAsync())!, null);
        var app = data.Folder.PathOf("app");
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "a.txt"), "old");
        // A folder where the package has a file makes the copy fail after a.txt was replaced.
        if (blocked) Directory.CreateDirectory(Path.Combine(app, "z.dll"));
        string[] args = ["--apply-update", script, "--from", "1.0.0"];

        Assert.True(AppUpdateApplier.IsApplyRequest(args));
        Assert.Equal(blocked ? 1 : 0, AppUpdateApplier.Run(app, args));
        Assert.Equal(blocked ? "old" : "new", File.ReadAllText(Path.Combine(app, "a.txt")));
    }

    /// <summary>
    /// Serves a 1.1.0 manifest and its package (a.txt and z.dll), with the package's own SHA-256
    /// unless another is given.
    /// </summary>
    private AppUpdateService Publish(string currentVersion, string? sha256 = null)
    {
        using var package = new MemoryStream();
        // The archive writes its central directory when disposed, so it is closed before the bytes
        // are read; leaveOpen keeps the MemoryStream usable afterward.
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var name in new[] { "a.txt", "z.dll" })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("new");
        }

        // Each call overwrites both entries, so the last Publish in a test decides what is served.
        served["/BlenDock.zip"] = package.ToArray();
        served["/latest.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = "1.1.0",
            releasedOn = "2025-01-01",
            packageUrl = new Uri(root, "BlenDock.zip").AbsoluteUri,
            sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(package.ToArray()))
        });
        return new AppUpdateService(http, new Uri(root, "latest.json"), currentVersion);
    }

    private async Task ServeAsync()
    {
        while (server.IsListening)
        {
            HttpListenerContext context;
            try { context = await server.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            // Requests are matched on the absolute path only; unknown paths get a 404 with an
            // empty body.
            if (served.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            // Closing sends the response whether or not a body was written.
            context.Response.Close();
        }
    }

    public Task InitializeAsync() => data.InitializeAsync();

    public Task DisposeAsync()
    {
        server.Close();
        http.Dispose();
        return data.DisposeAsync();
    }
}
