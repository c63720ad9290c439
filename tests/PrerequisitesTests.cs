/*
 * Runs Prerequisites.Run against fake game folders made of empty files. A folder that isn't a game
 * folder yields a single failing row. In a folder that passes that check, the ASI Loader row fails
 * until dinput8.dll exists, and once all the expected files and folders exist the named rows pass
 * and only the mods and scripts rows are marked Hidden.
 */
using PedsBuilder.Services;

namespace PedsBuilder.Tests;

public class PrerequisitesTests
{
    [Fact]
    public void InvalidFolderGivesTheSingleFailRow()
    {
        // Once the folder check fails, no other check appears in the result.
        var rows = Prerequisites.Run(Path.Combine(TestSetup.Home, "no-such-gta"));
        var row = Assert.Single(rows);
        Assert.Equal("GTA 5 folder", row.Name);
        Assert.Equal(CheckState.Fail, row.State);
    }

    [Fact]
    public void AsiLoaderRowFollowsDinput8AndHiddenRowsStayHidden()
    {
        var gta = Directory.CreateDirectory(Path.Combine(TestSetup.Home, "gta-prereq")).FullName;
        // Empty GTA5.exe and x64a.rpf files are enough to pass the folder check; file contents are
        // not read here.
        File.WriteAllText(Path.Combine(gta, "GTA5.exe"), "");
        File.WriteAllText(Path.Combine(gta, "x64a.rpf"), "");

        var missing = Prerequisites.Run(gta);
        // Without dinput8.dll the ASI Loader row fails.
        Assert.Equal(CheckState.Fail, missing.Single(c => c.Name == "ASI Loader").State);

        foreach (var f in new[] { "dinput8.dll", "OpenIV.asi", "ScriptHookV.dll", "ScriptHookVDotNet.asi", "ScriptHookVDotNet3.dll" })
            File.WriteAllText(Path.Combine(gta, f), "");
        Directory.CreateDirectory(Path.Combine(gta, "mods", "update"));
        File.WriteAllText(Path.Combine(gta, "mods", "update", "update.rpf"), "");
        Directory.CreateDirectory(Path.Combine(gta, "scripts"));

        var full = Prerequisites.Run(gta);
        Assert.Equal(CheckState.Pass, full.Single(c => c.Name == "ASI Loader").State);
        Assert.All(new[] { "OpenIV.asi", "ScriptHookV", "ScriptHookVDotNet", "AddonPeds", "Write permission" },
            n => Assert.Equal(CheckState.Pass, full.Single(c => c.Name == n).State));
        // Hidden rows come back in this order and are the only hidden ones.
        Assert.Equal(new[] { "mods folder", "scripts folder" }, full.Where(c => c.Hidden).Select(c => c.Name));
    }
}
