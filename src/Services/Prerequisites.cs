/*
 * Builds the ordered prerequisites checklist for a chosen game folder before Build. Run returns
 * only a single Fail row when the folder is not valid. Otherwise it appends one row per check in a
 * fixed order, and the caller reads the rows in that order. The private helpers catch their own
 * exceptions and turn them into a Pass, Warn or Fail result, so Run does not throw from those
 * probes. Rows marked Hidden are still returned with their state.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using PedsBuilder.Services.Rpf;

namespace PedsBuilder.Services;

/// <summary>The outcome of one check: Warn never blocks Build, Fail does.</summary>
public enum CheckState { Pass, Warn, Fail }

/// <summary>One row in the prerequisites checklist.</summary>
public sealed record Check(string Name, CheckState State, string Detail,
                           string? HelpUrl = null, bool Hidden = false);

/// <summary>Checks the GTA 5 folder before anyone presses Build.</summary>
public static class Prerequisites
{
    /// <summary>
    /// These constants are attached as HelpUrl to failing rows. The ASI loader row and the script
    /// hook row share one of them.
    /// </summary>
    private const string ShvUrl = "https://www.dev-c.com/gtav/scripthookv/";
    private const string ShvdnUrl = "https://github.com/scripthookvdotnet/scripthookvdotnet/releases";
    private const string OpenIvUrl = "https://openiv.com/";

    public static List<Check> Run(string? gtaPath)
    {
        // Rows are appended in display order, so moving a block below reorders the checklist.
        var c = new List<Check>();
        if (!GtaLocator.IsValidGtaFolder(gtaPath))
        {
            c.Add(new Check("GTA 5 folder", CheckState.Fail,
                "Not selected, or the folder does not contain GTA5.exe and an x64 archive."));
            // Returning early here is what lets every later line use gtaPath! without a null
            // check.
            return c;
        }

        var ver = GtaLocator.GameVersion(gtaPath!);
        // An empty version string only warns, so an unreadable version never blocks Build.
        c.Add(new Check("Game version", ver.Length > 0 ? CheckState.Pass : CheckState.Warn,
            ver.Length > 0 ? ver : "Could not read the version from GTA5.exe."));

        c.Add(File.Exists(Path.Combine(gtaPath!, "dinput8.dll"))
            ? new Check("ASI Loader", CheckState.Pass, "dinput8.dll found")
            : new Check("ASI Loader", CheckState.Fail,
                "dinput8.dll is missing. It ships with ScriptHookV.", ShvUrl));

        c.Add(File.Exists(Path.Combine(gtaPath!, "OpenIV.asi"))
            ? new Check("OpenIV.asi", CheckState.Pass, "Found")
            : new Check("OpenIV.asi", CheckState.Fail,
                "Missing. Install OpenIV, then use its ASI Manager to add OpenIV.asi.", OpenIvUrl));

        // A missing mods copy is a Fail, but its message says it can be created by copying the
        // base update.rpf.
        var updateRpf = Path.Combine(gtaPath!, "mods", "update", "update.rpf");
        c.Add(File.Exists(updateRpf)
            ? new Check("mods folder", CheckState.Pass,
                "mods\\update\\update.rpf found", Hidden: true)
            : new Check("mods folder", CheckState.Fail,
                "Missing. We can create it by copying update\\update.rpf (about 1.5 GB).", Hidden: true));

        c.Add(File.Exists(Path.Combine(gtaPath!, "ScriptHookV.dll"))
            ? new Check("ScriptHookV", CheckState.Pass, "Found")
            : new Check("ScriptHookV", CheckState.Fail,
                "Missing. Any trainer needs this too, so you probably want it anyway.", ShvUrl));

        var shvdnAsi = File.Exists(Path.Combine(gtaPath!, "ScriptHookVDotNet.asi"));
        var shvdnDll = File.Exists(Path.Combine(gtaPath!, "ScriptHookVDotNet3.dll"));
        // Both files are needed, and either one missing gives a single Fail row that names both.
        c.Add(shvdnAsi && shvdnDll
            ? new Check("ScriptHookVDotNet", CheckState.Pass, "Found")
            : new Check("ScriptHookVDotNet", CheckState.Fail,
                "Missing ScriptHookVDotNet.asi or ScriptHookVDotNet3.dll. Our in-game menu needs it.", ShvdnUrl));

        var scripts = Path.Combine(gtaPath!, "scripts");
        // A missing scripts folder is only a Warn, because Build creates it.
        c.Add(Directory.Exists(scripts)
            ? new Check("scripts folder", CheckState.Pass, "Found", Hidden: true)
            : new Check("scripts folder", CheckState.Warn, "Missing. We will create it during Build.", Hidden: true));

        c.Add(CanWrite(gtaPath!)
            ? new Check("Write permission", CheckState.Pass, "We can write to the GTA folder")
            : new Check("Write permission", CheckState.Fail,
                "Cannot write to the GTA folder. Try running as administrator, "
                + "or move GTA out of Program Files."));

        // If the process list cannot be read, IsGameRunning reports false, so this row then
        // passes.
        var running = IsGameRunning();
        c.Add(running
            ? new Check("Game closed", CheckState.Fail, "GTA5.exe is running. Close the game before building.")
            : new Check("Game closed", CheckState.Pass, "GTA 5 is not running"));

        // Without this, the first symptom would be a crash when the story mode
        // starts, because two packs claiming the same models loads them twice.
        c.Add(AddonPedsCheck(gtaPath!));

        c.Add(DiskCheck(gtaPath!));

        return c;
    }

    /// <summary>
    /// Checks the mods tree before the base tree and reports only the first folder found. If
    /// neither folder exists, it passes.
    /// </summary>
    private static Check AddonPedsCheck(string gtaPath)
    {
        // Both shapes, because which one a given install uses is up to whoever installed it.
        var found = new[]
        {
            Path.Combine(gtaPath, "mods", "update", "x64", "dlcpacks", "addonpeds"),
            Path.Combine(gtaPath, "update", "x64", "dlcpacks", "addonpeds"),
        }.FirstOrDefault(Directory.Exists);

        if (found is not null)
        {
            return new Check("AddonPeds", CheckState.Fail,
                "The old AddonPeds pack is still installed. It contains the same characters, "
                + "and loading both crashes the game when the story mode starts. "
                + "Please delete this folder first:\n" + found);
        }
        return new Check("AddonPeds", CheckState.Pass, "No old AddonPeds pack in the way");
    }

    private static bool CanWrite(string dir)
    {
        try
        {
            // Eight hex characters from a new GUID give the probe file a unique name. The "N"
            // format has no hyphens.
            var test = Path.Combine(dir, ".melrania_write_test_" + Guid.NewGuid().ToString("N")[..8]);
            File.WriteAllText(test, "x");
            File.Delete(test);
            return true;
        }
        catch
        {
            // Any exception from the write or the delete counts as no write permission.
            return false;
        }
    }

    private static bool IsGameRunning()
    {
        try
        {
            // The name is matched without ".exe". Any number of matches above zero counts as
            // running.
            return Process.GetProcessesByName("GTA5").Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static Check DiskCheck(string gtaPath)
    {
        try
        {
            // GetFullPath runs first so that a relative path still yields a drive root such as
            // "C:\".
            var root = Path.GetPathRoot(Path.GetFullPath(gtaPath));
            if (string.IsNullOrEmpty(root))
            {
                return new Check("Disk space", CheckState.Warn, "Could not read free space.");
            }
            var drive = new DriveInfo(root);
            // Converts bytes to GiB. For example, 4,294,967,296 bytes gives exactly 4.0, the
            // smallest value that passes.
            var free = drive.AvailableFreeSpace / (1024.0 * 1024 * 1024);
            // Low space only warns. The message cites the 1.5 GB that copying update.rpf needs.
            return free >= 4.0
                ? new Check("Disk space", CheckState.Pass, $"{free:N1} GB free on {root}")
                : new Check("Disk space", CheckState.Warn,
                    $"Only {free:N1} GB free on {root}. Creating the mods folder needs about 1.5 GB.");
        }
        catch
        {
            // Any failure reading the drive gives the same Warn as an empty root.
            return new Check("Disk space", CheckState.Warn, "Could not read free space.");
        }
    }
}
