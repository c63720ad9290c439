using System.Runtime.CompilerServices;

// The tests share one app-data folder (settings, cache, licence, dlclist backup), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PedsBuilder.Tests;

static class TestSetup
{
    /// <summary>A fresh folder that stands in for the user's app-data folders during this run.</summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "pedsbuilder-tests-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>
    /// AppPaths reads the local and roaming app-data folders once per process; on Linux they follow
    /// XDG_DATA_HOME and XDG_CONFIG_HOME, so pointing those at a temp folder before any test runs keeps
    /// the tests off the real home folder. The folders must exist: for one that doesn't, the runtime
    /// gives "" and the paths would fall into the current folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, "local")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, "roaming")).FullName);
    }
}
