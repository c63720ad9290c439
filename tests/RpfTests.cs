/*
 * Builds RPF archives with RpfBuilder, including nested archives, compressed files and a resource,
 * and reads them back with RpfReader. Other tests cover the page sums of Rsc7.PayloadSize, refusal
 * of encrypted or foreign files, RpfPatcher writing in place or appending, and DlcList registering
 * custom_peds in a dlclist.xml inside an update.rpf and rolling it back. WriteUpdateRpf builds the
 * update.rpf shape the patcher and DlcList tests work on.
 */
using System.Text;
using PedsBuilder.Services;
using PedsBuilder.Services.Rpf;

namespace PedsBuilder.Tests;

public class RpfTests
{
    /// <summary>A stand-in update.rpf: the list, another file beside it and a nested archive.</summary>
    internal static void WriteUpdateRpf(string path, string dlclist)
    {
        // The nested archive with one compressed text file that the patch test reads back.
        var inner = new RpfBuilder();
        inner.Root.Add("inner.txt", Encoding.UTF8.GetBytes("inside"), compress: true);
        var b = new RpfBuilder();
        var data = b.Root.Folder("common").Folder("data");
        // The list is stored with a UTF-8 byte order mark in front of it.
        data.Add("dlclist.xml", Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(dlclist)).ToArray(), compress: true);
        // 3000 repeated characters compress well, so this file checks that a neighbour survives
        // patching unchanged.
        data.Add("other.xml", Encoding.UTF8.GetBytes(new string('o', 3000)), compress: true);
        b.Root.AddArchive("x64.rpf", inner.Build());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        b.Save(path);
    }

    /// <summary>
    /// Temp creates the shared "rpf" folder under the tests' home if needed and returns a file path
    /// inside it.
    /// </summary>
    private static string Temp(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(TestSetup.Home, "rpf")).FullName, name);

    [Fact]
    public void BuiltArchiveReadsBackWithNamesPathsAndBytes()
    {
        var nested = new RpfBuilder();
        nested.Root.Add("alpha.ymt", Encoding.UTF8.GetBytes("<alpha/>"), compress: true);
        nested.Root.Folder("streamed_ped").Add("head_000_r.txt", Encoding.UTF8.GetBytes(new string('h', 5000)), compress: true);
        var resource = PedsTests.Resource(7);
        nested.Root.AddResource("Zed.ydd", resource);

        var pack = new RpfBuilder();
        pack.Root.Add("setup2.xml", Encoding.UTF8.GetBytes("<SSetupData/>"), compress: true);
        pack.Root.Add("content.xml", Encoding.UTF8.GetBytes("<CDataFileMgr__ContentsOfDataFileXml/>"), compress: true);
        pack.Root.AddArchive("peds.rpf", nested.Build());
        var path = Temp("built.rpf");
        pack.Save(path);

        // The saved archive's length is a whole number of 512-byte blocks.
        Assert.Equal(0, new FileInfo(path).Length % 512);
        using var rpf = RpfReader.Open(path);
        Assert.Equal(RpfEncryption.None, rpf.Encryption);
        // Root children are listed by name, not in the order they were added.
        Assert.Equal(new[] { "content.xml", "peds.rpf", "setup2.xml" }, rpf.Root.Children.Select(c => c.Name));
        // Find ignores case.
        Assert.Equal("<SSetupData/>", rpf.ExtractText(rpf.Find("SETUP2.XML")!));
        var peds = rpf.Find("peds.rpf")!;
        // A nested archive is stored uncompressed so it can be opened in place.
        Assert.False(peds.IsCompressed);

        using var inner = RpfReader.OpenNested(rpf, peds);
        // Root entries come first, then the folder's contents; "Zed.ydd" sorts after
        // "streamed_ped", so case is ignored in the order.
        Assert.Equal(new[] { "alpha.ymt", "streamed_ped", "Zed.ydd", "streamed_ped/head_000_r.txt" }, inner.Entries.Select(e => e.Path));
        Assert.Equal(new string('h', 5000), inner.ExtractText(inner.Find("streamed_ped/head_000_r.txt")!));
        var res = inner.Find("zed.ydd")!;
        Assert.True(res.IsResource);
        Assert.Equal(0x08000000u, res.Field8);
        Assert.Equal(resource, inner.Extract(res));
        // With decompress false the first 16 bytes are still the resource header as given.
        Assert.Equal(resource.AsSpan(0, 16).ToArray(), inner.Extract(res, decompress: false)[..16]);
    }

    [Fact]
    public void PayloadSizeAddsEveryPageOfBothWords()
    {
        // Base 2048: 1×524288 + 2×262144 + 3×131072 + 1×2048, version nibble ignored.
        // Base 512: 2×16384 + 1×8192 + 4096 + 2048 + 1024 + 512.
        Assert.Equal(1_443_840 + 48_640, Rsc7.PayloadSize(0x580001D2, 0x0F021000));
        // For this pair the first word contributes 131,072 and the second 512.
        Assert.Equal(131_072 + 512, Rsc7.PayloadSize(0x00000010, 0x08000000));
    }

    [Fact]
    public void EncryptedOrForeignFilesAreRefused()
    {
        var path = Temp("ng.rpf");
        new RpfBuilder().Save(path);
        // Writing 0x0FEFFFFF over the word at offset 12 turns a valid empty archive into one the
        // reader refuses with NotSupportedException.
        using (var f = File.OpenWrite(path)) { f.Position = 12; f.Write(BitConverter.GetBytes(0x0FEFFFFFu)); }
        Assert.Throws<NotSupportedException>(() => RpfReader.Open(path));

        File.WriteAllText(path, "<not an archive at all>");
        // Text that is not an archive fails with InvalidDataException instead.
        Assert.Throws<InvalidDataException>(() => RpfReader.Open(path));
    }

    [Fact]
    public void PatcherWritesInPlaceThenAppendsAndLeavesTheRestAlone()
    {
        var path = Temp("patch.rpf");
        WriteUpdateRpf(path, "<Paths/>");

        // A slightly longer list still fits the space the old one took, so it is written where the
        // old one was.
        var small = RpfPatcher.ReplaceFile(path, "common/data/dlclist.xml", Encoding.UTF8.GetBytes("<Paths><!-- a little more --></Paths>"));
        Assert.True(small.WroteInPlace);
        // 900 GUIDs give 28,800 random hex characters, which compress far too poorly to fit the
        // old slot.
        var grown = string.Concat(Enumerable.Range(0, 900).Select(_ => Guid.NewGuid().ToString("N")));
        var large = RpfPatcher.ReplaceFile(path, "common/data/dlclist.xml", Encoding.UTF8.GetBytes(grown));
        Assert.False(large.WroteInPlace);
        // An appended file starts at the file's end minus its compressed size rounded up to 512; a
        // compressed size of 1000 would put it 1024 bytes before the end.
        Assert.Equal(new FileInfo(path).Length - 512 * ((large.CompressedSize + 511) / 512), large.Offset);

        using var rpf = RpfReader.Open(path);
        Assert.Equal(grown, rpf.ExtractText(rpf.Find("common/data/dlclist.xml")!));
        // The neighbouring file and the nested archive still read back unchanged after the append.
        Assert.Equal(new string('o', 3000), rpf.ExtractText(rpf.Find("common/data/other.xml")!));
        using var inner = RpfReader.OpenNested(rpf, rpf.Find("x64.rpf")!);
        Assert.Equal("inside", inner.ExtractText(inner.Find("inner.txt")!));
    }

    [Fact]
    public void DlcListRegistersOnceAndRollsBack()
    {
        AppPaths.EnsureCreated();
        // Removing the saved backup makes the first Register here take a fresh copy.
        File.Delete(Path.Combine(AppPaths.Root, "dlclist.original.xml"));
        const string list = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<SMandatoryPacksData>\n\t<Paths>\n" +
                            "\t\t<Item>platform:/dlcPacks/mpBase/</Item>\n\t\t<Item>dlcpacks:\\mpchristmas\\</Item>\n\t</Paths>\n</SMandatoryPacksData>\n";
        var path = Temp("update.rpf");
        WriteUpdateRpf(path, list);
        // Stored reopens the archive each time and returns the list's stored bytes.
        byte[] Stored() { using var r = RpfReader.Open(path); return r.Extract(r.Find(DlcList.InnerPath)!); }
        var original = Stored();

        Assert.False(DlcList.Check(path).Present);
        Assert.Equal("Registered.", DlcList.Register(path));
        var status = DlcList.Check(path);
        Assert.True(status.Present);
        // The new Item goes after the last existing one with the same tab indentation, before
        // "</Paths>".
        Assert.Contains("\t\t<Item>dlcpacks:\\mpchristmas\\</Item>\n\t\t<Item>dlcpacks:\\custom_peds\\</Item>\n\t</Paths>", status.Xml);
        // A second Register finds the entry and changes nothing.
        Assert.Equal("Already registered.", DlcList.Register(path));
        DlcList.Rollback(path);
        // Rollback restores the exact stored bytes, not just equal XML.
        Assert.Equal(original, Stored());
        // A game update that changes the list is what the next Register backs up and Rollback restores.
        WriteUpdateRpf(path, list.Replace("</Paths>", "\t<Item>dlcpacks:/mpsum2/</Item>\n\t</Paths>"));
        var updated = Stored();
        DlcList.Register(path);
        DlcList.Rollback(path);
        // The backup follows the game's current list, so Rollback brings back the updated list
        // rather than the first one.
        Assert.Equal(updated, Stored());

        var broken = Temp("broken.rpf");
        // A list with no Paths element makes Register throw.
        WriteUpdateRpf(broken, "<SMandatoryPacksData><Item>dlcpacks:/a/</Item></SMandatoryPacksData>");
        var before = File.ReadAllBytes(broken);
        Assert.Throws<InvalidDataException>(() => DlcList.Register(broken));
        // The failed Register leaves the archive byte-for-byte unchanged.
        Assert.Equal(before, File.ReadAllBytes(broken));
    }
}
