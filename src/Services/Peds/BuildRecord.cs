namespace PedsBuilder.Services.Peds;

// SKELETON: signatures only, to be filled in.
public sealed class InstalledPed
{
    public string PedId { get; set; } = "";
    public string Version { get; set; } = "";
    public string ModelName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string LegacyModel { get; set; } = "";
}

public sealed class BuildRecord
{
    public string BuildId { get; set; } = "";
    public string BuiltAt { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public List<InstalledPed> Peds { get; set; } = new();
    public static BuildRecord Load(string gtaPath) => throw new NotImplementedException();
    public void Save(string gtaPath) => throw new NotImplementedException();
}
