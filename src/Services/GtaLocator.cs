/*
 * Finds the game's install folder and reads the executable's file version. Candidate paths are
 * produced lazily, first from two registry install-folder values, then from a fixed list of common
 * folder names on each ready fixed drive. The first candidate that passes the folder check wins.
 */
using Microsoft.Win32;

namespace PedsBuilder.Services;

public static class GtaLocator
{
    /// <summary>
    /// A folder is valid only if it exists, holds GTA5.exe and has at least one x64*.rpf file.
    /// Enumeration errors give false.
    /// </summary>
    public static bool IsValidGtaFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
        if (!File.Exists(Path.Combine(path, "GTA5.exe"))) return false;
        try { return Directory.EnumerateFiles(path, "x64*.rpf").Any(); } catch { return false; }
    }

    /// <summary>
    /// Returns an empty string, not null, when the executable is missing, has no version or cannot
    /// be read.
    /// </summary>
    public static string GameVersion(string gtaPath)
    {
        try
        {
            var exe = Path.Combine(gtaPath, "GTA5.exe");
            if (!File.Exists(exe)) return "";
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
            return info.FileVersion ?? "";
        }
        catch { return ""; }
    }

    public static string? AutoDetect()
    {
        foreach (var candidate in Candidates())
            if (IsValidGtaFolder(candidate)) return candidate;
        return null;
    }

    static IEnumerable<string> Candidates()
    {
        foreach (var c in FromRegistry()) yield return c;
        foreach (var c in CommonPaths()) yield return c;
    }

    static IEnumerable<string> FromRegistry()
    {
        string[] keys =
        {
            @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V",
            @"SOFTWARE\Rockstar Games\Grand Theft Auto V",
        };
        foreach (var key in keys)
        {
            string? value = null;
            try
            {
                using var opened = Registry.LocalMachine.OpenSubKey(key);
                value = opened?.GetValue("InstallFolder") as string;
            }
            catch { }
            // Registry read errors are swallowed, so the next key and then the common paths are
            // still tried.
            if (!string.IsNullOrWhiteSpace(value)) yield return value;
        }
    }

    static IEnumerable<string> CommonPaths()
    {
        string[] folders =
        {
            "GTA 5", "GTA5", "GTAV", "Grand Theft Auto V",
            @"Games\GTA 5", @"Games\GTA5", @"Games\Grand Theft Auto V",
            @"Program Files\Rockstar Games\Grand Theft Auto V",
            @"Program Files (x86)\Steam\steamapps\common\Grand Theft Auto V",
            @"SteamLibrary\steamapps\common\Grand Theft Auto V",
            @"Epic Games\GTAV",
        };

        DriveInfo[] drives;
        // If drives cannot be listed, no common paths are produced and detection relies on the
        // registry values alone.
        try { drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToArray(); }
        catch { yield break; }

        foreach (var drive in drives)
            foreach (var folder in folders)
                yield return Path.Combine(drive.RootDirectory.FullName, folder);
    }
}
