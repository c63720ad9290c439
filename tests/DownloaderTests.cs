/*
 * Tests PedDownloader against a StubServer process that serves unit zips written into a test
 * folder. CatalogueAsync writes two zips, signs in and reads the manifest, so a StubServer must
 * already be serving that same folder. The first test downloads both peds, checks the bytes and
 * the progress reports, downloads again to see the cache hits, then prunes against a smaller
 * manifest. The second test spoils one ped's checksum and checks what the cache keeps. Each test
 * deletes the cache directory first, so files left by earlier tests cannot count as cached.
 */
using System.Security.Cryptography;
using PedsBuilder.Services;
using PedsBuilder.Services.Api;

namespace PedsBuilder.Tests;

public class DownloaderTests
{
    /// <summary>Progress&lt;T&gt; posts its reports later; this one keeps them in order as they happen.</summary>
    sealed class Recorder : IProgress<DownloadProgress>
    {
        /// <summary>
        /// Reports are appended synchronously on the reporting call, so their order is the order
        /// Report was called in.
        /// </summary>
        public readonly List<DownloadProgress> Reports = new();
        public void Report(DownloadProgress value) => Reports.Add(value);
    }

    /// <summary>
    /// Hero A is written unstreamed with 300,000 payload bytes and Hero B streamed with 200,000,
    /// each under its own model name.
    /// </summary>
    static async Task<List<ManifestPed>> CatalogueAsync(string name)
    {
        var folder = Path.Combine(TestSetup.Home, name);
        // Random bytes barely compress, so each zip is big enough to report progress in steps.
        UnitZips.Write(folder, "hero-a", "Hero A", "pa1b2c3d", "male", false, new() { ["a.ydd"] = RandomNumberGenerator.GetBytes(300_000) });
        UnitZips.Write(folder, "hero-b", "Hero B", "pe4f5a6b", "male", true, new() { ["b.ydd"] = RandomNumberGenerator.GetBytes(200_000) });
        using var api = new SyteLorApi(StubServer.SignIn());
        // Sorting by Id puts hero-a first, so peds[0] is Hero A and peds[1] is Hero B in both
        // tests.
        return (await api.GetManifestAsync()).AllPeds.OrderBy(p => p.Id).ToList();
    }

    [Fact]
    public async Task DownloadsBothThenSkipsThem_PruneDropsWhatTheManifestLost()
    {
        var folder = Path.Combine(TestSetup.Home, "catalogue-dl");
        if (Directory.Exists(AppPaths.CacheDir)) Directory.Delete(AppPaths.CacheDir, true);
        using var stub = StubServer.Start(folder);
        var peds = await CatalogueAsync("catalogue-dl");
        using var downloader = new PedDownloader();

        var first = new Recorder();
        await downloader.DownloadAllAsync(peds, first);
        // Each cached file must be byte-for-byte the zip the server was given.
        Assert.All(peds, p => Assert.Equal(File.ReadAllBytes(Path.Combine(folder, p.Id + ".zip")), File.ReadAllBytes(PedDownloader.CachePath(p))));
        foreach (var index in new[] { 1, 2 })
        {
            // Index counts peds from 1, so 1 and 2 are Hero A and Hero B.
            var fractions = first.Reports.Where(r => r.Index == index).Select(r => r.Fraction).ToList();
            // More than two reports per ped, in non-decreasing order and ending at exactly 1,
            // shows that progress moved in steps within the file.
            Assert.True(fractions.Count > 2);
            Assert.Equal(fractions.Order(), fractions);
            Assert.Equal(1, fractions[^1]);
        }
        Assert.All(first.Reports, r => Assert.Equal(2, r.Total));

        var again = new Recorder();
        await downloader.DownloadAllAsync(peds, again);
        // With both files cached, the second run makes one report per ped, already at 1.0, each
        // with a note.
        Assert.Equal([(1, 1.0), (2, 1.0)], again.Reports.Select(r => (r.Index, r.Fraction)));
        Assert.All(again.Reports, r => Assert.NotEqual("", r.Note));

        // A manifest listing only Hero A makes PruneCache delete Hero B's file and keep Hero A's.
        PedDownloader.PruneCache(new Manifest { Libraries = [new PedLibrary { Peds = [peds[0]] }] });
        Assert.True(PedDownloader.IsCached(peds[0]));
        Assert.False(PedDownloader.IsCached(peds[1]));
    }

    [Fact]
    public async Task WrongChecksum_ThrowsNamingThePed_AndKeepsNothing()
    {
        if (Directory.Exists(AppPaths.CacheDir)) Directory.Delete(AppPaths.CacheDir, true);
        using var stub = StubServer.Start(Path.Combine(TestSetup.Home, "catalogue-bad"));
        var peds = await CatalogueAsync("catalogue-bad");
        // Hero B's expected checksum is replaced, so its downloaded bytes fail verification.
        peds[1].Sha256 = new string('0', 64);
        using var downloader = new PedDownloader();

        // Hero A is downloaded before Hero B fails.
        var e = await Assert.ThrowsAnyAsync<Exception>(() => downloader.DownloadAllAsync(peds, new Recorder()));
        Assert.Contains("Hero B", e.Message);
        Assert.True(PedDownloader.IsCached(peds[0]));
        Assert.False(PedDownloader.IsCached(peds[1]));
        // Only Hero A's file is left in the cache folder, so nothing partial remains for Hero B.
        Assert.Equal([Path.GetFileName(PedDownloader.CachePath(peds[0]))], Directory.GetFiles(AppPaths.CacheDir).Select(Path.GetFileName));
    }
}
