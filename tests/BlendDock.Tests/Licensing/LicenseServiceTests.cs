/*
 * Builds BlendDockRuntime the way the app does, in a portable folder, and points it at a licence
 * service through the BLENDOCK_LICENSE_SERVICE environment variable. That service is either the
 * license_server.py script started with python3, which refuses keys, or a loopback port where
 * nothing listens. Each flow is run against both. A refusal leaves the edition Basic and removes a
 * stored licence. Silence leaves the state unchanged. Stored licences are written straight to
 * LicenseFile as LicenseDocument JSON, the same as after an activation. The variable is
 * process-wide, so Dispose clears it, ends the script and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BlendDock.Core.Licensing;
using BlendDock.Infrastructure.Runtime;
using BlendDock.Tests.Blender;

namespace BlendDock.Tests.Licensing;

/// <summary>
/// Runs the licence service as BlendDockRuntime builds it, pointed by BLENDOCK_LICENSE_SERVICE at
/// the refusing stand-in (stubs/license-server) or at a loopback port where nothing answers.
/// </summary>
public sealed class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// Temporary root for the portable AppPaths. Dispose deletes it.
    /// </summary>
    private readonly TestFolder folder = new();
    /// <summary>
    /// The python3 process that answers as the licence service. It is set only when a test asks for
    /// an answering service.
    /// </summary>
    private Process? standIn;

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ActivateThatIsRefusedOrUnansweredLeavesBasic(bool answered)
    {
        using var runtime = CreateRuntime(answered);
        await runtime.LoadPlanAsync();

        var result = await runtime.Licensing.ActivateAsync("ABCD-1234-EFGH-5678", "test-pc");

        Assert.False(result.Succeeded);
        // A refusal and no answer at all produce different messages.
        Assert.Equal(answered ? "This licence key isn't valid. Check it and try again." : "Couldn't reach the licence service. Check your connection and try again.", result.Message);
        Assert.Equal(Edition.Basic, runtime.Licensing.CurrentEdition);
        // A failed activation writes no licence file.
        Assert.False(File.Exists(runtime.Paths.LicenseFile));
    }

    [Theory]
    [InlineData(true, Edition.Pro)]
    [InlineData(false, Edition.Basic)]
    public async Task StoredLicenceCountsOnlyForTheServiceThatConfirmedIt(bool sameService, Edition expected)
    {
        using var runtime = CreateRuntime(answered: false);
        // The licence records the root it was confirmed by. Loading it counts as Pro only when
        // that root equals the service the runtime is configured with.
        await StoreActivatedAsync(runtime, sameService ? LicenseServiceRoot() : "https://elsewhere.example/");

        await runtime.Licensing.LoadAsync();

        Assert.Equal(expected, runtime.Licensing.CurrentEdition);
    }

    /// <summary>
    /// A refused recheck fails and drops to Basic. A refused deactivation succeeds and ends Basic.
    /// Both fail without an answer and keep Pro.
    /// </summary>
    [Theory]
    [InlineData("recheck", true, false, Edition.Basic)]
    [InlineData("recheck", false, false, Edition.Pro)]
    [InlineData("deactivate", true, true, Edition.Basic)]
    [InlineData("deactivate", false, false, Edition.Pro)]
    public async Task RefusalDropsTheLicenceAndSilenceKeepsIt(string action, bool answered, bool succeeded, Edition expected)
    {
        using var runtime = CreateRuntime(answered);
        await StoreActivatedAsync(runtime, LicenseServiceRoot());
        await runtime.Licensing.LoadAsync();

        var result = action == "recheck" ? await runtime.Licensing.RecheckAsync() : await runtime.Licensing.DeactivateAsync();

        Assert.Equal(succeeded, result.Succeeded);
        Assert.Equal(expected, runtime.Licensing.CurrentEdition);
        // Loading again shows that the outcome was persisted, not only applied in memory.
        await runtime.Licensing.LoadAsync();
        Assert.Equal(expected, runtime.Licensing.CurrentEdition);
    }

    private BlendDockRuntime CreateRuntime(bool answered)
    {
        // The variable is set before the runtime is constructed. LicenseServiceRoot reads the same
        // value back later.
        Environment.SetEnvironmentVariable("BLENDOCK_LICENSE_SERVICE", answered ? StartStandIn() : UnansweredRoot());
        return new BlendDockRuntime(AppPaths.Create(folder.Root, forcePortable: true));
    }

    private static string LicenseServiceRoot() => Environment.GetEnvironmentVariable("BLENDOCK_LICENSE_SERVICE")!;

    private static Task StoreActivatedAsync(BlendDockRuntime runtime, string serviceRoot) =>
        File.WriteAllTextAsync(runtime.Paths.LicenseFile, JsonSerializer.Serialize(new LicenseDocument
        {
            LicenseKey = "ABCD-1234-EFGH-5678",
            InstanceId = "instance-1",
            ProductName = "BlenDock Pro",
            Edition = Edition.Pro,
            ServiceRoot = serviceRoot
        }));

    private string StartStandIn()
    {
        // Standard output is redirected so the script's first line can be read as the service
        // root.
        standIn = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(BlenderHost.RepoRoot, "stubs", "license-server", "license_server.py") },
            RedirectStandardOutput = true
        })!;
        // This blocks until the script prints its root line.
        return standIn.StandardOutput.ReadLine()!;
    }

    private static string UnansweredRoot()
    {
        // Port 0 lets the system pick a free loopback port. The listener is disposed on return, so
        // nothing listens there afterwards.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
    }

    public void Dispose()
    {
        // The variable is cleared first so the next test in the process does not inherit this
        // test's service.
        Environment.SetEnvironmentVariable("BLENDOCK_LICENSE_SERVICE", null);
        standIn?.Kill();
        standIn?.Dispose();
        folder.Dispose();
    }
}
