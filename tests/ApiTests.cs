/*
 * Tests SyteLorApi against the stub server. The first test starts the stub on a folder of two unit
 * zips and checks the manifest fields, the rebuild check and a refused key. The second points the
 * API at a port where nothing answers. There the rebuild check falls back to requiring a key,
 * while the manifest call throws.
 */
using System.Security.Cryptography;
using PedsBuilder.Services.Api;
using PedsBuilder.Services.Peds;

namespace PedsBuilder.Tests;

public class ApiTests
{
    [Fact]
    public async Task ManifestRebuildCheckAndKeyComeFromTheService()
    {
        var folder = Path.Combine(TestSetup.Home, "catalogue-api");
        var a = UnitZips.Write(folder, "hero-a", "Hero A", "pa1b2c3d", "male", false, new() { ["a.ydd"] = [1, 2, 3] });
        var b = UnitZips.Write(folder, "hero-b", "Hero B", "pe4f5a6b", "female", true, new() { ["b.ydd"] = [4, 5] }, "1.0.2");
        using var stub = StubServer.Start(folder);
        using var api = new SyteLorApi(StubServer.SignIn());

        var manifest = await api.GetManifestAsync();
        var peds = manifest.AllPeds.OrderBy(p => p.Id).ToList();
        Assert.Equal(["hero-a", "hero-b"], peds.Select(p => p.Id));
        Assert.Equal(new FileInfo(b).Length, peds[1].SizeBytes);
        // The stub writes the hash in lowercase hex and Convert.ToHexString gives uppercase, so
        // case is ignored.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(a))), peds[0].Sha256, ignoreCase: true);
        Assert.Equal(("Hero B", "pe4f5a6b", "1.0.2", true), (peds[1].Name, peds[1].ModelName, peds[1].Version, peds[1].IsStreamed));
        Assert.False(manifest.DeviceUnlocked);

        // The stub's newPeds is the selected ids minus the installed ones: ["hero-a","hero-b"]
        // minus ["hero-a"] leaves ["hero-b"].
        var check = await api.RebuildCheckAsync([new InstalledPed { PedId = "hero-a", Version = "1.0.0" }], ["hero-a", "hero-b"]);
        Assert.True(check.KeyRequired);
        Assert.Equal(["hero-b"], check.NewPeds);

        // The service's own code and message come through for the window to show.
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.ValidateKeyAsync("ABCD-EFGH-JKLM"));
        Assert.Equal(("key_invalid", "This key is not valid."), (refused.Code, refused.Message));
    }

    [Fact]
    public async Task NothingListening_RebuildCheckFailsSoftly_ManifestThrows()
    {
        // The earlier value is kept and restored in the finally block, so later tests see the
        // variable unchanged.
        var old = Environment.GetEnvironmentVariable("SYTELOR_API_URL");
        Environment.SetEnvironmentVariable("SYTELOR_API_URL", $"http://127.0.0.1:{StubServer.FreePort()}");
        try
        {
            using var api = new SyteLorApi(StubServer.SignIn());
            var check = await api.RebuildCheckAsync([], ["hero-a"]);
            // A rebuild check that can't reach the service still returns a result, asking for a
            // key with the reason check_failed.
            Assert.Equal((true, "check_failed"), (check.KeyRequired, check.Reason));

            var e = await Assert.ThrowsAsync<ApiException>(() => api.GetManifestAsync());
            Assert.Equal("unreachable", e.Code);
        }
        finally { Environment.SetEnvironmentVariable("SYTELOR_API_URL", old); }
    }
}
