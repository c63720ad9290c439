/*
 * Builds DLC packs from unit zips and reads them back with RpfReader to check the layout the game
 * needs. Resource makes small valid RSC7 resources from a seed, and Cache writes a ped's unit zip
 * straight into the downloader's cache, so PedUnitZip.LoadAll finds it with no download. The first
 * test checks the top-level files, the XML of peds.meta, content.xml and setup2.xml, renamed and
 * flattened files in the nested peds.rpf, and a file kept raw through flags.txt. The other tests
 * cover an install with an empty meta, the build record round trip, and a resource too large for
 * the entry's 3-byte size field.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PedsBuilder.Services.Api;
using PedsBuilder.Services.Peds;
using PedsBuilder.Services.Rpf;

namespace PedsBuilder.Tests;

public class PedsTests
{
    /// <summary>
    /// Working folder for unit zips and built archives, under the tests' home.
    /// </summary>
    static readonly string Dir = Path.Combine(TestSetup.Home, "peds");

    /// <summary>
    /// An unpacked resource: RSC7 header, then a payload of the size its flags give. System
    /// 0x08000000 is bit 27 on base 512 (512 bytes), graphics 0x04000000 is bit 26, base×2 (1024).
    /// </summary>
    internal static byte[] Resource(int seed)
    {
        // 16 header bytes, then the 512-byte system page and the 1024-byte graphics page the flags
        // describe.
        var b = new byte[16 + 512 + 1024];
        // A fixed seed gives the same bytes for the same seed, so a resource can be rebuilt later
        // to compare with what the pack returns.
        new Random(seed).NextBytes(b);
        BinaryPrimitives.WriteUInt32LittleEndian(b, 0x37435352);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8), 0x08000000);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(12), 0x04000000);
        return b;
    }

    static ManifestPed Ped(string id, string model, string gender, bool streamed) =>
        new() { Id = id, Name = "Hero " + id, ModelName = model, Gender = gender, IsStreamed = streamed, Version = "1.0.0" };

    /// <summary>Writes the ped's unit zip (plus flags.txt, as App.WriteUnitZip adds it) where the downloader caches it.</summary>
    static void Cache(ManifestPed p, Dictionary<string, byte[]> assets, string flags = "")
    {
        // The gender is lowercased because the female ped is given as "FEMALE".
        string zip = UnitZips.Write(Dir, p.Id, p.Name, p.ModelName, p.Gender.ToLowerInvariant(), p.IsStreamed, assets);
        // flags.txt is added only when text is given.
        if (flags.Length > 0)
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Update))
            using (var s = z.CreateEntry("flags.txt").Open())
                s.Write(Encoding.UTF8.GetBytes(flags));
        Directory.CreateDirectory(Path.GetDirectoryName(PedDownloader.CachePath(p))!);
        // Moving onto CachePath with overwrite replaces any copy left by an earlier run.
        File.Move(zip, PedDownloader.CachePath(p), true);
    }

    [Fact]
    public void UnitZipsBuildAPackThatPassesEveryTestPackCheck()
    {
        var male = Ped("m", "MaleHero", "male", false);
        var female = Ped("f", "FemHero", "FEMALE", false);
        // The three peds cover a male, a female whose gender is upper case, and a streamed ped.
        var streamed = Ped("s", "StreamHero", "male", true);

        // The header-less file is a stored block as harvested: the raw-deflated 512-byte payload.
        byte[] raw;
        using (var ms = new MemoryStream())
        {
            // Bytes 16..528 are Resource(9)'s 512-byte system page, deflated without the header.
            using (var d = new DeflateStream(ms, CompressionLevel.Optimal)) d.Write(Resource(9)[16..528]);
            raw = ms.ToArray();
        }
        byte[] plain = Encoding.UTF8.GetBytes("<CPedVariationInfo />");

        // The files are named after "hero" while the model is "MaleHero"; the pack renames them to
        // the model name and keeps the "_p" suffix, and the unstreamed ped's subfolder file ends
        // up at the archive root.
        Cache(male, new() { ["hero.yft"] = Resource(1), ["hero.ymt"] = Resource(2), ["hero/hero.ydd"] = Resource(3), ["hero_p.ydd"] = Resource(4) });
        // The flags.txt line keeps FemHero.ytd raw, with system flags 134217728 (0x08000000) and
        // graphics flags 0.
        Cache(female, new() { ["her.yft"] = Resource(5), ["her.ydd"] = Resource(6), ["her.ymt"] = Resource(7), ["her.ytd"] = raw },
            "# <file> = <systemFlags> <graphicsFlags> [raw]\nFemHero.ytd = 134217728 0 raw\n");
        // The streamed ped's .ymt is plain XML rather than a resource, and its subfolder files
        // stay in a folder named after the model.
        Cache(streamed, new() { ["vito.yft"] = Resource(8), ["vito.ymt"] = plain, ["vito/head_000_r.ydd"] = Resource(10), ["vito/uppr_000_u.ydd"] = Resource(11) });

        // Units come back in the order of the peds passed in, so units[1] is the female.
        var units = PedUnitZip.LoadAll([male, female, streamed]);
        Assert.Equal(PedGender.Female, units[1].Ped.Gender);
        // Verbatim lists the files kept raw, under their model-based name; a unit with no
        // flags.txt has null.
        Assert.Equal(["FemHero.ytd"], units[1].Verbatim!);
        Assert.Null(units[0].Verbatim);

        string path = Path.Combine(Dir, "dlc.rpf");
        File.WriteAllBytes(path, DlcPack.Build(units));
        using var top = RpfReader.Open(path);
        // The pack's top level holds exactly these four files.
        Assert.Equal(["content.xml", "peds.meta", "peds.rpf", "setup2.xml"],
            top.Entries.OfType<RpfFileEntry>().Select(f => f.Name).Order(StringComparer.Ordinal));

        string meta = top.ExtractText(top.Find("peds.meta")!);
        string content = top.ExtractText(top.Find("content.xml")!);
        string setup = top.ExtractText(top.Find("setup2.xml")!);
        Assert.Equal("CPedModelInfo__InitDataList", XDocument.Parse(meta).Root!.Name.LocalName);
        Assert.Equal("CDataFileMgr__ContentsOfDataFileXml", XDocument.Parse(content).Root!.Name.LocalName);
        Assert.Contains("<deviceName>o_custom_peds</deviceName>", XDocument.Parse(setup).ToString());
        // One Item per ped.
        Assert.Equal(3, Regex.Matches(meta, "<Item>").Count);
        foreach (var (model, civ, move, gfx) in new[] { ("MaleHero", "CIVMALE", "move_m@generic", "false"),
                     ("FemHero", "CIVFEMALE", "move_f@generic", "false"), ("StreamHero", "CIVMALE", "move_m@generic", "true") })
        {
            // Splitting on "</Item>" isolates each ped's block so its fields are checked against
            // that model only.
            string item = meta.Split("</Item>").Single(i => i.Contains($"<Name>{model}</Name>"));
            Assert.Contains($"<Pedtype>{civ}</Pedtype>", item);
            Assert.Contains($"<RelationshipGroup>{civ}</RelationshipGroup>", item);
            Assert.Contains($"<MovementClipSet>{move}</MovementClipSet>", item);
            Assert.Contains($"<IsStreamedGfx value=\"{gfx}\" />", item);
            // The value is matched exactly, with its space after the opening quote.
            Assert.Contains("<KilledPerceptionRangeModifer value=\" - 1.000000\" />", item);
        }
        Assert.Contains("<filename>o_custom_peds:/peds.meta</filename>", content);
        Assert.DoesNotContain("user:/UserMods", content);

        using var inner = RpfReader.OpenNested(top, top.Find("peds.rpf")!);
        // Only files at the inner archive's root; the streamed ped's folder contents are checked
        // separately.
        Assert.Equal(["FemHero.ydd", "FemHero.yft", "FemHero.ymt", "FemHero.ytd", "MaleHero.ydd", "MaleHero.yft", "MaleHero.ymt",
                      "MaleHero_p.ydd", "StreamHero.yft", "StreamHero.ymt"],
            inner.Entries.OfType<RpfFileEntry>().Where(f => f.Parent is null || f.Parent.Name == "").Select(f => f.Name).Order(StringComparer.Ordinal));
        var dir = inner.Entries.OfType<RpfDirectoryEntry>().Single(d => d.Name == "StreamHero");
        // The streamed ped's files keep their own names inside the StreamHero folder.
        Assert.Equal(["head_000_r.ydd", "uppr_000_u.ydd"], dir.Children.Select(c => c.Name).Order(StringComparer.Ordinal));

        // Every resource, whatever its original name or folder, extracts to exactly the bytes it
        // was built from, header included.
        foreach (var (name, data) in new[] { ("MaleHero.yft", Resource(1)), ("MaleHero.ymt", Resource(2)), ("MaleHero.ydd", Resource(3)),
                     ("MaleHero_p.ydd", Resource(4)), ("FemHero.yft", Resource(5)), ("FemHero.ydd", Resource(6)), ("FemHero.ymt", Resource(7)),
                     ("StreamHero.yft", Resource(8)), ("StreamHero/head_000_r.ydd", Resource(10)), ("StreamHero/uppr_000_u.ydd", Resource(11)) })
        {
            var f = inner.Find(name)!;
            Assert.True(f.IsResource, name);
            Assert.Equal(data, inner.Extract(f));
        }
        var text = inner.Find("StreamHero.ymt")!;
        // The plain-XML .ymt is stored as an ordinary file and comes back unchanged.
        Assert.False(text.IsResource);
        Assert.Equal(plain, inner.Extract(text));

        // The raw file keeps its flags and its stored block (which the archive may pad to a whole block).
        var rawEntry = inner.Find("FemHero.ytd")!;
        // Field8 and FieldC carry the system and graphics flags taken from flags.txt.
        Assert.Equal((true, 0x08000000u, 0u), (rawEntry.IsResource, rawEntry.Field8, rawEntry.FieldC));
        // ExtractStored returns the stored bytes without inflating them; only the first raw.Length
        // bytes are compared because of the padding.
        Assert.Equal(raw, inner.ExtractStored(rawEntry)[..raw.Length]);
    }

    [Fact]
    public void EmptyMetaInstallAndBuildRecord()
    {
        string gta = Path.Combine(TestSetup.Home, "gta");
        // Before anything is saved, Load gives a record with no peds rather than failing.
        Assert.Empty(BuildRecord.Load(gta).Peds);

        var unit = new PedUnit(new PedDefinition { ModelName = "Solo" }, new() { ["solo.yft"] = Resource(1) });
        // With emptyMeta set, peds.meta keeps its root element but has no Item entries.
        byte[] dlc = DlcPack.Build([unit], emptyMeta: true);
        string path = DlcPack.Install(gta, dlc);
        // Install writes the pack under mods/update/x64/dlcpacks/custom_peds and returns that
        // path.
        Assert.Equal(Path.Combine(gta, "mods", "update", "x64", "dlcpacks", "custom_peds", "dlc.rpf"), path);
        Assert.Equal(dlc, File.ReadAllBytes(path));
        using (var rpf = RpfReader.Open(path))
        {
            string meta = rpf.ExtractText(rpf.Find("peds.meta")!);
            Assert.Equal("CPedModelInfo__InitDataList", XDocument.Parse(meta).Root!.Name.LocalName);
            Assert.DoesNotContain("<Item>", meta);
        }

        // Save then Load must round-trip every record field and every installed-ped field.
        new BuildRecord
        {
            BuildId = "b1", BuiltAt = "2024-05-01T10:00:00Z", DeviceId = "dev",
            Peds = [new InstalledPed { PedId = "p1", Version = "1.0.2", ModelName = "Solo", DisplayName = "Solo Hero", LegacyModel = "OldSolo" }],
        }.Save(gta);
        var back = BuildRecord.Load(gta);
        Assert.Equal(("b1", "2024-05-01T10:00:00Z", "dev"), (back.BuildId, back.BuiltAt, back.DeviceId));
        var p = Assert.Single(back.Peds);
        Assert.Equal(("p1", "1.0.2", "Solo", "Solo Hero", "OldSolo"), (p.PedId, p.Version, p.ModelName, p.DisplayName, p.LegacyModel));
    }

    [Fact]
    public void ResourceLongerThanTheSizeFieldKeepsItsLengthInTheHeader()
    {
        // System flags: base 64 KB (shift 7), one page of base×256 = 16 MB; version 0x23 in the top nibbles.
        var big = new byte[16 + (16 << 20)];
        new Random(3).NextBytes(big);
        BinaryPrimitives.WriteUInt32LittleEndian(big, 0x37435352);
        BinaryPrimitives.WriteUInt32LittleEndian(big.AsSpan(4), 0x23);
        BinaryPrimitives.WriteUInt32LittleEndian(big.AsSpan(8), 0x20000017);
        BinaryPrimitives.WriteUInt32LittleEndian(big.AsSpan(12), 0x30000000);
        var unit = new PedUnit(new PedDefinition { ModelName = "Hulk" }, new() { ["hulk.ytd"] = big });

        string path = Path.Combine(Directory.CreateDirectory(Dir).FullName, "large.rpf");
        // The second argument is emptyMeta, so this pack lists the ped in peds.meta.
        File.WriteAllBytes(path, DlcPack.Build([unit], false));
        using var top = RpfReader.Open(path);
        var peds = top.Find("peds.rpf")!;
        using var inner = RpfReader.OpenNested(top, peds);
        var f = inner.Find("Hulk.ytd")!;

        var entry = new byte[16];
        var header = new byte[16];
        using (var file = File.OpenRead(path))
        {
            // The position skips the 16-byte archive header and one more 16-byte entry ahead of
            // those Entries lists, then counts 16 bytes per entry.
            file.Position = peds.Offset + 16 + (inner.Entries.ToList().IndexOf(f) + 1) * 16;
            file.ReadExactly(entry);
            file.Position = peds.Offset + f.Offset;
            file.ReadExactly(header);
        }
        // Bytes 2 to 4 of the entry hold the size, and here they are saturated to 0xFFFFFF.
        Assert.Equal(0xFFFFFF, entry[2] | entry[3] << 8 | entry[4] << 16);
        Assert.True(f.CompressedSize > 0xFFFFFF);
        // The real stored size is spread over bytes 7, 14, 5 and 2 of the stored resource header,
        // from low byte to high.
        Assert.Equal(f.CompressedSize, header[7] | header[14] << 8 | header[5] << 16 | header[2] << 24);
        Assert.Equal(f.CompressedSize, inner.ExtractStored(f).Length);
        // Read through the reader, the resource still inflates to the full original, header
        // included.
        Assert.Equal(big, inner.Extract(f));
    }
}
