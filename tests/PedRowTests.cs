/*
 * Checks how PedRow.Build turns a manifest, the game's build record and a list of remembered ids
 * into rows, one per ped in library order. It covers which rows start ticked, their badges and
 * that a locked row cannot be ticked. It also checks the search match and the size formatting.
 */
using PedsBuilder.Services.Api;
using PedsBuilder.Services.Peds;
using PedsBuilder.Ui;

namespace PedsBuilder.Tests;

public class PedRowTests
{
    [Fact]
    public void BuildTicksInstalledAndRememberedPedsButNeverLockedOnes()
    {
        // Every manifest ped here is at version 1.0.1, so the record's versions alone decide
        // INSTALLED against UPDATE.
        static ManifestPed P(string id, bool locked = false) => new() { Id = id, Name = "Hero " + id, Version = "1.0.1", Locked = locked };
        var manifest = new Manifest
        {
            Libraries =
            [
                new PedLibrary { Id = "marvel", Name = "Marvel", Peds = [P("a"), P("b"), P("c")] },
                new PedLibrary { Id = "dc", Name = "DC", Peds = [P("d", locked: true), P("e")] },
            ],
        };
        // "A" installed at 1.0.1 matches ped "a" regardless of case; "b" at 1.0.0 is older than
        // the manifest; "d" is installed but locked.
        var record = new BuildRecord
        {
            Peds = [new InstalledPed { PedId = "A", Version = "1.0.1" }, new InstalledPed { PedId = "b", Version = "1.0.0" },
                    new InstalledPed { PedId = "d", Version = "1.0.1" }],
        };

        // The remembered ids "C" and "d" are the third argument; "C" matches "c" regardless of
        // case.
        var rows = PedRow.Build(manifest, record, ["C", "d"]);
        Assert.Equal(["a", "b", "c", "d", "e"], rows.Select(r => r.Ped.Id));
        Assert.Equal(["Marvel", "Marvel", "Marvel", "DC", "DC"], rows.Select(r => r.LibraryName));
        // a and b are ticked as installed and c as remembered; d is locked, so it stays unticked
        // though it is both installed and remembered; e is neither.
        Assert.Equal([true, true, true, false, false], rows.Select(r => r.IsSelected));
        // A locked ped shows PRO even though it is installed.
        Assert.Equal(["INSTALLED", "UPDATE", "NEW", "PRO", "NEW"], rows.Select(r => r.Badge));
        rows[3].IsSelected = true;
        // The setter ignores true on a locked row.
        Assert.False(rows[3].IsSelected);
    }

    [Fact]
    public void MatchesAndFormat()
    {
        var row = new PedRow { Ped = new ManifestPed { Name = "Iron Man", TagLabel = "NEW" }, LibraryName = "Marvel", LibraryId = "marvel" };
        // The empty query matches, and a query matches the name, the library name or the tag
        // regardless of case.
        Assert.All(new[] { "", "iron", "MARV", "new" }, q => Assert.True(row.Matches(q), q));
        Assert.False(row.Matches("dc"));
        Assert.Equal("5 MB", PedRow.Format(5L * 1024 * 1024));
        // 1,610,612,736 is 1.5 × 1024³, so it prints with one decimal in GB.
        Assert.Equal("1.5 GB", PedRow.Format(1_610_612_736));
    }
}
