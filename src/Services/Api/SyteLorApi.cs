using PedsBuilder.Services.Peds;

namespace PedsBuilder.Services.Api;

// SKELETON: signatures only, to be filled in.
public sealed class ApiException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class RebuildCheck
{
    public bool KeyRequired { get; set; }
    public string Reason { get; set; } = "";
    public List<string> NewPeds { get; set; } = new();
}

public sealed class KeyReservation
{
    public string Reservation { get; set; } = "";
    public int ExpiresIn { get; set; }
}

public sealed class SyteLorApi : IDisposable
{
    public SyteLorApi(SyteLorConfig config) => throw new NotImplementedException();
    public Task<Manifest> GetManifestAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<RebuildCheck> RebuildCheckAsync(IEnumerable<InstalledPed> installed, IEnumerable<string> selectedIds, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<KeyReservation> ValidateKeyAsync(string key, CancellationToken ct = default) => throw new NotImplementedException();
    public Task ConsumeKeyAsync(string key, string reservation, IEnumerable<ManifestPed> peds, CancellationToken ct = default) => throw new NotImplementedException();
    public void Dispose() { }
}
