/*
 * Persists the user's game folder, whether they chose it, the last ped selection and the install
 * mode in the settings file. The data is stored as indented JSON, with enums written by name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PedsBuilder.Services;

/// <summary>Where the pack is installed: the game's mods folder is the one place there is.</summary>
public enum InstallMode { Mods }

public sealed class PedsSettings
{
    [JsonPropertyName("gtaPath")] public string GtaPath { get; set; } = "";
    [JsonPropertyName("gtaPathByUser")] public bool GtaPathByUser { get; set; }
    [JsonPropertyName("lastSelection")] public List<string> LastSelection { get; set; } = new();
    [JsonPropertyName("installMode")] public InstallMode InstallMode { get; set; }

    static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static PedsSettings Load()
    {
        // A missing, unreadable or malformed file, or a JSON null, yields default settings instead
        // of an error.
        try { if (File.Exists(AppPaths.SettingsFile)) return JsonSerializer.Deserialize<PedsSettings>(File.ReadAllText(AppPaths.SettingsFile), Opts) ?? new(); }
        catch { }
        return new();
    }

    public void Save()
    {
        // The folders are created before writing; any failure is ignored and leaves the old file
        // as it was.
        try { AppPaths.EnsureCreated(); File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this, Opts)); }
        catch { }
    }
}
