/*
 * Builds the fixed per-user folder and file paths the app uses under local app data, plus the path
 * of the companion app's login config under roaming app data.
 */
namespace PedsBuilder.Services;

public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyteLor", "Peds");

    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string CacheDir => Path.Combine(Root, "cache");
    public static string LicenseFile => Path.Combine(Root, "license.dat");

    /// <summary>Where SyteLor keeps its login.</summary>
    public static string SyteLorConfig => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "tik-connect", "config.json");

    /// <summary>
    /// Creating the cache folder also requires Root, so both calls are safe to repeat.
    /// </summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(CacheDir);
    }
}
