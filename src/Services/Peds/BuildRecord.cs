using System.Text.Json;

namespace PedsBuilder.Services.Peds;

/// <summary>One ped as it went into the installed pack.</summary>
public sealed class InstalledPed
{
    public string PedId { get; set; } = "";
    public string Version { get; set; } = "";
    public string ModelName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>The model the ped was known by in older packs; "" when it had none.</summary>
    public string LegacyModel { get; set; } = "";
}

/// <summary>
/// What the last build installed, kept beside the pack in the game folder so it describes the
/// pack that is actually there, even after the app is reinstalled.
/// </summary>
public sealed class BuildRecord
{
    public string BuildId { get; set; } = "";
    public string BuiltAt { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public List<InstalledPed> Peds { get; set; } = new();

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static string PathFor(string gtaPath) =>
        Path.Combine(Path.GetDirectoryName(DlcPack.PackPath(gtaPath))!, "build.json");

    /// <summary>
    /// An empty record when none was saved or it can't be read: the catalogue then simply shows
    /// nothing as installed.
    /// </summary>
    public static BuildRecord Load(string gtaPath)
    {
        try { return JsonSerializer.Deserialize<BuildRecord>(File.ReadAllText(PathFor(gtaPath)), Json) ?? new(); }
        catch { return new(); }
    }

    /// <summary>Writes the record as JSON beside the installed pack, creating the folder if needed.</summary>
    public void Save(string gtaPath)
    {
        string path = PathFor(gtaPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}
