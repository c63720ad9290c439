using System.IO.Compression;
using PedsBuilder.Services.Api;

namespace PedsBuilder.Services.Peds;

/// <summary>Reads the unit zips the catalogue serves (one ped each) into units ready to pack.</summary>
public static class PedUnitZip
{
    /// <summary>
    /// Every entry but ped.json, flags.txt and folders is an asset under its entry name. The
    /// definition comes from the manifest, not from ped.json, so what gets installed is what the
    /// catalogue listed.
    /// </summary>
    public static PedUnit Load(ManifestPed ped, string zipPath)
    {
        var assets = new Dictionary<string, byte[]>();
        var flags = new Dictionary<string, (uint System, uint Graphics)>();
        var verbatim = new HashSet<string>();

        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var e in zip.Entries)
        {
            if (e.FullName == "ped.json" || e.FullName.EndsWith('/')) continue;
            using var s = e.Open();
            if (e.FullName == "flags.txt")
            {
                using var reader = new StreamReader(s);
                ReadFlags(reader.ReadToEnd(), flags, verbatim);
                continue;
            }
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            assets[e.FullName] = ms.ToArray();
        }

        var definition = new PedDefinition
        {
            ModelName = ped.ModelName,
            DisplayName = ped.Name,
            Gender = ped.Gender.Equals("female", StringComparison.OrdinalIgnoreCase) ? PedGender.Female : PedGender.Male,
            IsStreamed = ped.IsStreamed,
        };
        return new PedUnit(definition, assets) { Flags = flags, Verbatim = verbatim.Count > 0 ? verbatim : null };
    }

    /// <summary>Loads each ped from its downloaded zip in the cache, in the order given.</summary>
    public static List<PedUnit> LoadAll(IEnumerable<ManifestPed> peds) =>
        peds.Select(p => Load(p, PedDownloader.CachePath(p))).ToList();

    /// <summary>Lines "&lt;file&gt; = &lt;systemFlags&gt; &lt;graphicsFlags&gt; [raw]"; '#' starts a comment line.</summary>
    private static void ReadFlags(string text, Dictionary<string, (uint System, uint Graphics)> flags, HashSet<string> verbatim)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            int eq = line.LastIndexOf('=');
            string name = line[..eq].Trim();
            var values = line[(eq + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            flags[name] = (uint.Parse(values[0]), uint.Parse(values[1]));
            if (values.Length > 2 && values[2] == "raw") verbatim.Add(name);
        }
    }
}
