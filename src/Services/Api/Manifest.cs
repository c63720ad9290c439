namespace PedsBuilder.Services.Api;

/// <summary>
/// The catalogue as the SyteLor service publishes it. Read with System.Text.Json's web defaults,
/// so the camelCase names on the wire map onto these properties without attributes.
/// </summary>
public sealed class Manifest
{
    public int SchemaVersion { get; set; }
    public string UpdatedAt { get; set; } = "";

    /// <summary>False while this PC still needs its one time key; settable for the UI self-test.</summary>
    public bool DeviceUnlocked { get; set; }

    public List<PedLibrary> Libraries { get; set; } = new();

    /// <summary>Every ped of every library, in library order.</summary>
    public IEnumerable<ManifestPed> AllPeds => Libraries.SelectMany(l => l.Peds);
}

/// <summary>A named group of peds, shown as one entry of the library dropdown.</summary>
public sealed class PedLibrary
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<ManifestPed> Peds { get; set; } = new();
}

/// <summary>One published ped: what to call it, and where and how big its unit zip is.</summary>
public sealed class ManifestPed
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ModelName { get; set; } = "";
    public string Version { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Url { get; set; } = "";

    /// <summary>Hex SHA-256 of the unit zip; the downloader keeps a file only when it matches.</summary>
    public string Sha256 { get; set; } = "";

    public string Gender { get; set; } = "";
    public bool IsStreamed { get; set; }
    public string LegacyModel { get; set; } = "";
    public string Thumbnail { get; set; } = "";
    public string TagLabel { get; set; } = "";
    public bool Locked { get; set; }
}
