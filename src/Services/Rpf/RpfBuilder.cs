using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace PedsBuilder.Services.Rpf;

/// <summary>
/// Builds a new, unencrypted RPF7 archive in memory: fill Root, then Build or Save.
/// </summary>
public sealed class RpfBuilder
{
    public RpfFolder Root { get; } = new("");

    public void Save(string path) => File.WriteAllBytes(path, Build());

    /// <summary>
    /// The root is entry 0; every folder's children follow as one run, sorted by name, which is
    /// how the table lets a folder point at them with a first index and a count.
    /// </summary>
    public byte[] Build()
    {
        var order = new List<(string Name, RpfFolder? Folder, RpfFolder.Item? File)> { ("", Root, null) };
        var firstChild = new Dictionary<RpfFolder, int>();
        for (var i = 0; i < order.Count; i++)
        {
            if (order[i].Folder is not { } folder) continue;
            firstChild[folder] = order.Count;
            order.AddRange(folder.Sorted());
        }

        var names = new MemoryStream();
        var nameOffsets = new int[order.Count];
        for (var i = 0; i < order.Count; i++)
        {
            nameOffsets[i] = (int)names.Length;
            names.Write(Encoding.UTF8.GetBytes(order[i].Name));
            names.WriteByte(0);
        }
        var namesLength = Align((int)names.Length, 16);
        var headerLength = Align(16 + order.Count * 16 + namesLength, 512);

        var output = new MemoryStream();
        output.SetLength(headerLength);
        var table = new byte[order.Count * 16];
        for (var i = 0; i < order.Count; i++)
        {
            var e = table.AsSpan(i * 16, 16);
            if (order[i].Folder is { } folder)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(e, (uint)nameOffsets[i]);
                BinaryPrimitives.WriteUInt32LittleEndian(e[4..], RpfReader.DirectoryMarker);
                BinaryPrimitives.WriteUInt32LittleEndian(e[8..], (uint)firstChild[folder]);
                BinaryPrimitives.WriteUInt32LittleEndian(e[12..], (uint)folder.Count);
                continue;
            }
            var file = order[i].File!;
            var blocks = output.Length / 512;
            output.Position = output.Length;
            output.Write(file.Stored);
            output.SetLength(Align(output.Length, 512));
            if (file.StoredSizeWord == RpfReader.LargeStoredSize)
                foreach (var (at, shift) in RpfReader.LengthBytes)
                    output.GetBuffer()[blocks * 512 + at] = (byte)(file.Stored.Length >> shift);
            WriteFileEntry(e, (ushort)nameOffsets[i], file.StoredSizeWord, (uint)blocks, file.IsResource, file.Field8, file.FieldC);
        }

        output.Position = 0;
        Span<byte> header = stackalloc byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(header, RpfReader.Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], (uint)order.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], (uint)namesLength);
        BinaryPrimitives.WriteUInt32LittleEndian(header[12..], 0);
        output.Write(header);
        output.Write(table);
        output.Write(names.ToArray());
        return output.ToArray();
    }

    /// <summary>
    /// A file entry's first eight bytes pack three fields: name offset (16 bits), stored size
    /// (24 bits) and offset in blocks (24 bits, the top one marking a resource).
    /// </summary>
    internal static void WriteFileEntry(Span<byte> e, ushort nameOffset, int storedSize, uint blocks, bool resource, uint field8, uint fieldC)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(e, nameOffset);
        WriteUInt24(e[2..], (uint)storedSize);
        WriteUInt24(e[5..], blocks | (resource ? 0x800000u : 0));
        BinaryPrimitives.WriteUInt32LittleEndian(e[8..], field8);
        BinaryPrimitives.WriteUInt32LittleEndian(e[12..], fieldC);
    }

    /// <summary>Raw deflate, no zlib header, as the archive stores it.</summary>
    internal static byte[] Deflate(ReadOnlySpan<byte> data)
    {
        var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(data);
        return output.ToArray();
    }

    private static void WriteUInt24(Span<byte> at, uint value)
    {
        at[0] = (byte)value;
        at[1] = (byte)(value >> 8);
        at[2] = (byte)(value >> 16);
    }

    internal static int Align(int n, int to) => (n + to - 1) / to * to;

    internal static long Align(long n, int to) => (n + to - 1) / to * to;
}

/// <summary>A folder of the archive being built.</summary>
public sealed class RpfFolder(string name)
{
    /// <summary>One file as it will be stored, with the entry's size word and its third and fourth words.</summary>
    internal sealed record Item(byte[] Stored, int StoredSizeWord, bool IsResource, uint Field8, uint FieldC);

    private readonly Dictionary<string, RpfFolder> _folders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Item> _files = new(StringComparer.OrdinalIgnoreCase);

    public string Name { get; } = name;

    internal int Count => _folders.Count + _files.Count;

    /// <summary>
    /// A plain file, packed or kept as it is. Only a resource has a form for a stored size past
    /// 24 bits, so a packed file that would not fit is kept as it is too.
    /// </summary>
    public void Add(string name, byte[] bytes, bool compress)
    {
        var stored = compress ? RpfBuilder.Deflate(bytes) : bytes;
        if (!compress || stored.Length >= RpfReader.LargeStoredSize) { AddArchive(name, bytes); return; }
        _files[name] = new Item(stored, stored.Length, false, (uint)bytes.Length, 0);
    }

    /// <summary>
    /// A resource with its RSC7 header: the header is kept, the payload packed, and the header's
    /// flags go into the entry too.
    /// </summary>
    public void AddResource(string name, byte[] bytes)
    {
        var payload = RpfBuilder.Deflate(bytes.AsSpan(16));
        var stored = new byte[16 + payload.Length];
        bytes.AsSpan(0, 16).CopyTo(stored);
        payload.CopyTo(stored, 16);
        _files[name] = new Item(stored, StoredSize(stored), true, Rsc7.SystemFlags(bytes), Rsc7.GraphicsFlags(bytes));
    }

    /// <summary>
    /// A resource's block exactly as another archive stored it, put back unchanged with the
    /// flags that archive's entry gave it.
    /// </summary>
    public void AddStored(string name, byte[] stored, uint systemFlags, uint graphicsFlags) =>
        _files[name] = new Item(stored, StoredSize(stored), true, systemFlags, graphicsFlags);

    /// <summary>A nested archive: stored uncompressed, so it can be opened where it lies.</summary>
    public void AddArchive(string name, byte[] bytes) =>
        _files[name] = new Item(bytes, 0, false, (uint)bytes.Length, 0);

    /// <summary>The sub-folder of that name, made when it isn't there yet.</summary>
    public RpfFolder Folder(string name)
    {
        if (!_folders.TryGetValue(name, out var folder)) _folders[name] = folder = new RpfFolder(name);
        return folder;
    }

    /// <summary>
    /// Names are compared as lower case, the form the game's own archives use, so mixed-case
    /// model names still sort the way a lookup expects.
    /// </summary>
    internal IEnumerable<(string, RpfFolder?, Item?)> Sorted() =>
        _folders.Select(f => (f.Key, (RpfFolder?)f.Value, (Item?)null))
            .Concat(_files.Select(f => (f.Key, (RpfFolder?)null, (Item?)f.Value)))
            .OrderBy(c => c.Key.ToLowerInvariant(), StringComparer.Ordinal);

    /// <summary>
    /// The table has 24 bits for a stored size; a longer resource block is marked there, and Build
    /// writes its length into the block's header.
    /// </summary>
    private static int StoredSize(byte[] stored) => Math.Min(stored.Length, RpfReader.LargeStoredSize);
}
