using System.Net.Http;
using System.Security.Cryptography;

namespace PedsBuilder.Services.Api;

/// <summary>Where the downloads are: ped Index of Total (from 1), and how much of this ped is in.</summary>
public sealed record DownloadProgress(string PedName, int Index, int Total, double Fraction, string Note = "");

/// <summary>
/// Fetches unit zips into the local cache. A zip is kept only when its SHA-256 matches the
/// manifest, so everything in the cache can be built from without checking again.
/// </summary>
public sealed class PedDownloader : IDisposable
{
    // The zips are public files, so no token is sent. Reading the body is not covered by
    // HttpClient's timeout, so large zips on slow lines are not cut off; the caller can cancel.
    readonly HttpClient _http = new();

    /// <summary>The cached zip of this version of the ped; PedUnitZip.LoadAll reads it from here.</summary>
    public static string CachePath(ManifestPed ped) => Path.Combine(AppPaths.CacheDir, ped.Id + "-" + ped.Version + ".zip");

    public static bool IsCached(ManifestPed ped) => File.Exists(CachePath(ped));

    /// <summary>
    /// Deletes cached zips that no ped of the manifest uses, such as old versions. A file that
    /// can't be deleted now is left for next time.
    /// </summary>
    public static void PruneCache(Manifest manifest)
    {
        if (!Directory.Exists(AppPaths.CacheDir)) return;
        var used = manifest.AllPeds.Select(p => Path.GetFileName(CachePath(p))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(AppPaths.CacheDir, "*.zip"))
        {
            if (used.Contains(Path.GetFileName(file))) continue;
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Downloads every ped not cached yet, one after another. Fails with a message naming the ped
    /// when one can't be fetched or doesn't match its checksum; nothing of that ped is kept.
    /// </summary>
    public async Task DownloadAllAsync(IReadOnlyList<ManifestPed> peds, IProgress<DownloadProgress> progress, CancellationToken ct = default)
    {
        AppPaths.EnsureCreated();
        for (int i = 0; i < peds.Count; i++)
        {
            if (IsCached(peds[i]))
                progress.Report(new DownloadProgress(peds[i].Name, i + 1, peds.Count, 1, "already downloaded"));
            else
                await DownloadAsync(peds[i], i + 1, peds.Count, progress, ct);
        }
    }

    async Task DownloadAsync(ManifestPed ped, int index, int total, IProgress<DownloadProgress> progress, CancellationToken ct)
    {
        // Written beside the final name and moved into place only once checked, so a cancelled or
        // broken download never looks cached.
        var target = CachePath(ped);
        var part = target + ".part";
        progress.Report(new DownloadProgress(ped.Name, index, total, 0));
        try
        {
            string hash;
            using (var response = await _http.GetAsync(ped.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                long size = response.Content.Headers.ContentLength ?? ped.SizeBytes;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var file = File.Create(part);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long done = 0;
                int read, lastPercent = 0;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    // Reported once per whole percent, so a big zip doesn't flood the window with updates.
                    int percent = size > 0 ? (int)Math.Min(100, done * 100 / size) : 0;
                    if (percent == lastPercent) continue;
                    lastPercent = percent;
                    progress.Report(new DownloadProgress(ped.Name, index, total, percent / 100.0));
                }
                hash = Convert.ToHexString(sha.GetHashAndReset());
            }
            if (!hash.Equals(ped.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new ApiException("download_damaged", $"The download of {ped.Name} came out damaged. Please press Build again to download it once more.");
            File.Move(part, target, true);
        }
        catch (HttpRequestException) { throw DownloadFailed(ped); }
        // A cancel the caller didn't ask for is HttpClient's timeout.
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw DownloadFailed(ped); }
        finally
        {
            if (File.Exists(part)) File.Delete(part);
        }
    }

    static ApiException DownloadFailed(ManifestPed ped) =>
        new("download_failed", $"Could not download {ped.Name}. Check your internet connection and try again.");

    public void Dispose() => _http.Dispose();
}
