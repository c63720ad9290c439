/*
 * Checks that License.Write saves a record which License.Load reads back with every field,
 * including the optional LegacyModel and a display name containing "|". It also checks that the
 * saved file shows none of the plain values, that decoy "x=" lines never come back as peds, and
 * that Parse returns null for altered, foreign or malformed text.
 */
using SyteLorPeds;

namespace PedsBuilder.Tests;

public class LicenseTests
{
    static readonly LicensedPed[] Peds =
    {
        new() { ModelName = "p4c81f7a", DisplayName = "Test Hero A", LegacyModel = "SupermanBvS" },
        new() { ModelName = "p9e26b3d", DisplayName = "Test | Hero B" },
    };

    /// <summary>
    /// Write saves the record to License.FilePath and returns its plain text, which the tests also
    /// feed to Parse.
    /// </summary>
    static string WriteSample() => License.Write("ee92be438411759e91a9498e4c1d9ed4", 123, "abc123", Peds);

    [Fact]
    public void WriteThenLoadRoundTripsSkipsDecoysAndHidesTheRecordOnDisk()
    {
        var text = WriteSample();

        var lic = License.Load();
        Assert.NotNull(lic);
        Assert.Equal("ee92be438411759e91a9498e4c1d9ed4", lic.DeviceId);
        Assert.Equal(123, lic.UserId);
        Assert.Equal("abc123", lic.BuildId);
        Assert.Equal(new[] { "p4c81f7a", "p9e26b3d" }, lic.Peds.Select(p => p.ModelName));
        Assert.Equal("SupermanBvS", lic.Peds[0].LegacyModel);
        // A ped written without LegacyModel loads with an empty string, not null.
        Assert.Equal("", lic.Peds[1].LegacyModel);
        // The "|" in "Test | Hero B" comes back as "/".
        Assert.Equal("Test / Hero B", lic.Peds[1].DisplayName);

        // Decoys are written but none comes back as a ped, from the plain text either.
        Assert.Contains(text.Split('\n'), l => l.StartsWith("x=", StringComparison.Ordinal));
        Assert.Equal(2, License.Parse(text)!.Peds.Count);

        var onDisk = File.ReadAllText(License.FilePath);
        Assert.NotEmpty(onDisk);
        // The file on disk contains neither the record's marker nor a ped name or model name.
        Assert.All(new[] { "LTGPEDS2", "Test Hero A", "p4c81f7a" }, s => Assert.DoesNotContain(s, onDisk));
    }

    [Fact]
    public void ParseRefusesTamperedForeignAndMalformedInput()
    {
        var text = WriteSample();
        // Changing two characters of the device id breaks the record's check, so Parse returns
        // null rather than a license for another device.
        Assert.Null(License.Parse(text.Replace("d=ee92", "d=ff92")));
        // Valid Base64 that is not a record also gives null.
        Assert.Null(License.Parse(Convert.ToBase64String(new byte[64])));
        Assert.Null(License.Parse("not a record"));
    }
}
