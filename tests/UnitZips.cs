using System.IO.Compression;
using System.Text;

namespace PedsBuilder.Tests;

/// <summary>Writes unit zips the way App.WriteUnitZip does, for the tests that need a catalogue.</summary>
static class UnitZips
{
    /// <summary>
    /// Writes FOLDER/ID.zip holding the assets (renamed for the model as the app names them) and
    /// ped.json, and returns its path.
    /// </summary>
    public static string Write(string folder, string id, string displayName, string model, string gender, bool streamed,
        Dictionary<string, byte[]> assets, string version = "1.0.0")
    {
        // Same renaming as the app: files in a folder go under the model's folder, loose ones take
        // the model's name and keep a "_p" suffix.
        string EntryName(string path)
        {
            var parts = path.Replace('\\', '/').Split('/');
            if (parts.Length > 1) return model + "/" + parts[^1];
            bool parent = Path.GetFileNameWithoutExtension(parts[^1]).EndsWith("_p", StringComparison.OrdinalIgnoreCase);
            return model + (parent ? "_p" : "") + Path.GetExtension(parts[^1]);
        }

        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, id + ".zip");
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, byte[] bytes)
        {
            using var s = zip.CreateEntry(name).Open();
            s.Write(bytes);
        }
        foreach (var (n, b) in assets) Add(EntryName(n), b);
        Add("ped.json", Encoding.UTF8.GetBytes(
            $"{{\n  \"id\": \"{id}\",\n  \"displayName\": \"{displayName}\",\n  \"modelName\": \"{model}\",\n" +
            $"  \"library\": \"superheroes\",\n  \"gender\": \"{gender}\",\n  \"isStreamed\": {(streamed ? "true" : "false")},\n" +
            $"  \"version\": \"{version}\"\n}}\n"));
        return path;
    }
}
