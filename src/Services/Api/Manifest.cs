namespace PedsBuilder.Services.Api;

// SKELETON: signatures only, to be filled in.
public sealed class Manifest
{
    public int SchemaVersion { get; set; }
    public string UpdatedAt { get; set; } = "";
    public bool DeviceUnlocked { get; set; }
    public List<PedLibrary> Libraries { get; set; } = new();
    public IEnumerable<ManifestPed> AllPeds => Libraries.SelectMany(l => l.Peds);
}

public sealed class PedLibrary
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<ManifestPed> Peds { get; set; } = new();
}

public sealed class ManifestPed
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ModelName { get; set; } = "";
    public string Version { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Gender { get; set; } = "";
    public bool IsStreamed { get; set; }
    public string LegacyModel { get; set; } = "";
    public string Thumbnail { get; set; } = "";
    public string TagLabel { get; set; } = "";
    public bool Locked { get; set; }
}
