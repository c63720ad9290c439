using System.Reflection;

namespace PedsBuilder.Services.Peds;

/// <summary>
/// The in-game menu: the DLLs the game's script host loads from &lt;GTA&gt;/scripts. They travel
/// inside the exe as resources named "scripts/&lt;file&gt;", so the installer needs no side files.
/// </summary>
public static class GameScript
{
    /// <summary>Ok false carries the reason in plain English.</summary>
    public sealed record InstallResult(bool Ok, string Problem);

    const string Prefix = "scripts/";
    static readonly string[] Needed = { "SyteLorPeds.dll" };
    static Assembly Exe => typeof(GameScript).Assembly;

    /// <summary>True when every DLL the menu needs is embedded; a build that lost them must not claim to install it.</summary>
    public static bool Available
    {
        get
        {
            var names = Exe.GetManifestResourceNames();
            return Needed.All(n => names.Contains(Prefix + n));
        }
    }

    /// <summary>Writes the embedded DLLs into &lt;gtaPath&gt;/scripts, creating it when missing.</summary>
    public static InstallResult Install(string gtaPath)
    {
        var dir = Path.Combine(gtaPath, "scripts");
        try
        {
            Directory.CreateDirectory(dir);
            foreach (var name in Exe.GetManifestResourceNames().Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)))
            {
                using var from = Exe.GetManifestResourceStream(name)!;
                using var to = File.Create(Path.Combine(dir, name[Prefix.Length..]));
                from.CopyTo(to);
            }
            return new InstallResult(true, "");
        }
        catch (Exception ex)
        {
            // Typically the game is running and holds the DLL open, or the folder is read-only.
            return new InstallResult(false, $"Could not write the in game menu files to {dir}. {ex.Message}");
        }
    }
}
