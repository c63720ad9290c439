namespace PedsBuilder.Services.Api;

// SKELETON: signatures only, to be filled in.
public sealed record DownloadProgress(string PedName, int Index, int Total, double Fraction, string Note = "");

public sealed class PedDownloader : IDisposable
{
    public static string CachePath(ManifestPed ped) => throw new NotImplementedException();
    public static bool IsCached(ManifestPed ped) => throw new NotImplementedException();
    public static void PruneCache(Manifest manifest) => throw new NotImplementedException();
    public Task DownloadAllAsync(IReadOnlyList<ManifestPed> peds, IProgress<DownloadProgress> progress, CancellationToken ct = default) => throw new NotImplementedException();
    public void Dispose() { }
}
