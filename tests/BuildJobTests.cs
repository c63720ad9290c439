/*
 * Runs a whole BuildJob against the stub server and a scratch game folder, then checks what it
 * left behind. It looks at the ped files in the nested peds.rpf of the custom_peds pack, the
 * pack's entry in update.rpf, the scripts DLL, the build record and the licence record. Steps only
 * queues each progress report so the last one can be read afterwards.
 */
using System.Collections.Concurrent;
using PedsBuilder.Services;
using PedsBuilder.Services.Api;
using PedsBuilder.Services.Peds;
using PedsBuilder.Services.Rpf;

namespace PedsBuilder.Tests;

public class BuildJobTests
{
    private sealed class Steps : IProgress<BuildStep>
    {
        public readonly ConcurrentQueue<BuildStep> All = new();
        public void Report(BuildStep value) => All.Enqueue(value);
    }

    [Fact]
    public async Task BuildInstallsRegistersAndRecordsBothPeds()
    {
        var catalogue = Path.Combine(TestSetup.Home, "catalogue-build");
        UnitZips.Write(catalogue, "build-a", "Hero A", "pa1b2c3d", "male", false, new() { ["superman/superman.yft"] = PedsTests.Resource(1) });
        UnitZips.Write(catalogue, "build-b", "Hero B", "pe4f5a6b", "female", true, new() { ["vito/head_000_r.ydd"] = PedsTests.Resource(2) });
        var gta = Directory.CreateDirectory(Path.Combine(TestSetup.Home, "gta-build")).FullName;
        File.WriteAllText(Path.Combine(gta, "GTA5.exe"), "");
        File.WriteAllText(Path.Combine(gta, "x64a.rpf"), "");
        var updateRpf = Path.Combine(gta, "mods", "update", "update.rpf");
        // The mandatory packs list starts with mpbeach alone; the build has to add its pack there
        // for DlcList.Check to report it present.
        RpfTests.WriteUpdateRpf(updateRpf, "<SMandatoryPacksData>\n  <Paths>\n    <Item>dlcpacks:/mpbeach/</Item>\n  </Paths>\n</SMandatoryPacksData>\n");

        using var stub = StubServer.Start(catalogue);
        var config = StubServer.SignIn();
        using var api = new SyteLorApi(config);
        var peds = (await api.GetManifestAsync()).AllPeds.ToList();
        var steps = new Steps();

        var result = await BuildJob.RunAsync(api, config, gta, peds, "", "", steps, CancellationToken.None);

        Assert.Equal((2, true), (result.PedCount, result.MenuInstalled));
        // The final progress report must reach a fraction of exactly 1.
        Assert.Equal(1, steps.All.Last().Fraction);
        using (var pack = RpfReader.Open(Path.Combine(gta, "mods", "update", "x64", "dlcpacks", "custom_peds", "dlc.rpf")))
        using (var inner = RpfReader.OpenNested(pack, pack.Find("peds.rpf")!))
        {
            // The unit's superman/superman.yft ends up at the archive root under the model name,
            // as pa1b2c3d.yft.
            Assert.NotNull(inner.Find("pa1b2c3d.yft"));
            // The unit's vito/head_000_r.ydd keeps its subfolder, renamed to the model name, as
            // pe4f5a6b/head_000_r.ydd.
            Assert.NotNull(inner.Find("pe4f5a6b/head_000_r.ydd"));
        }
        Assert.True(DlcList.Check(updateRpf).Present);
        Assert.True(File.Exists(Path.Combine(gta, "scripts", "SyteLorPeds.dll")));
        var record = BuildRecord.Load(gta);
        Assert.Equal(["build-a", "build-b"], record.Peds.Select(p => p.PedId).Order());
        var license = SyteLorPeds.License.Load()!;
        // The licence must carry the signed-in user id and the same BuildId as the build record.
        Assert.Equal((42L, record.BuildId), (license.UserId, license.BuildId));
        Assert.Equal(["pa1b2c3d", "pe4f5a6b"], license.Peds.Select(p => p.ModelName).Order());
    }
}
