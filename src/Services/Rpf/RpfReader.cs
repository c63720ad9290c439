using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace PedsBuilder.Services.Rpf;

/// <summary>What the fourth header word says about the table.</summary>
public enum RpfEncryption { None, Open, Aes, Ng }

/// <summary>
/// Reads an RPF7 archive, or one stored inside another, straight from the file: only the
/// header and the table are read up front, so a 1.5 GB update.rpf opens at once.
/// </summary>
public sealed class RpfReader : IDisposable
{
    internal const uint Magic = 0x52504637;
    internal const uint DirectoryMarker = 0x7FFFFF00;

    /// <summary>
    /// A resource block this long or longer has this in its 24-bit size field, and its real
    /// length in four bytes of its stored header: (byte, shift) from bits 0–7 up to bits 24–31.
    /// </summary>
    internal const int LargeStoredSize = 0xFFFFFF;
    internal static readonly (int At, int Shift)[] LengthBytes = [(7, 0), (14, 8), (5, 16), (2, 24)];

    private readonly FileStream _file;
    private readonly long _start;
    private readonly Dictionary<string, RpfFileEntry> _byPath = new(StringComparer.OrdinalIgnoreCase);

    public RpfEncryption Encryption { get; }
    public int EntryCount { get; }
    public RpfDirectoryEntry Root { get; }

    /// <summary>Every folder and file of this archive in table order, the root left out.</summary>
    public IReadOnlyList<RpfEntry> Entries { get; }

    /// <summary>The archive's own path on disk; a nested archive shares its parent's.</summary>
    internal string FilePath { get; }

    private RpfReader(string path, long start)
    {
        FilePath = path;
        _start = start;
        _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            var header = Read(start, 16);
            if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic)
                throw new InvalidDataException("This is not an RPF7 archive.");
            EntryCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
            var namesLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
            Encryption = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12)) switch
            {
                0 => RpfEncryption.None,
                0x4E45504F => RpfEncryption.Open,
                0x0FFFFFF9 => RpfEncryption.Aes,
                0x0FEFFFFF => RpfEncryption.Ng,
                var other => throw new InvalidDataException($"Unknown archive encryption 0x{other:X8}."),
            };
            // The keys for these live in the game's executable, which this program does not read.
            if (Encryption is RpfEncryption.Aes or RpfEncryption.Ng)
                throw new NotSupportedException(
                    $"This archive is encrypted ({Encryption.ToString().ToUpperInvariant()}), so it cannot be read or changed here. " +
                    "The copy in the mods folder has to be a plain one, as modding tools save it.");

            var table = Read(start + 16, EntryCount * 16 + namesLength);
            var entries = new RpfEntry[EntryCount];
            for (var i = 0; i < EntryCount; i++)
                entries[i] = ParseEntry(table.AsSpan(i * 16, 16), table.AsSpan(EntryCount * 16), i);

            Root = entries.Length > 0 && entries[0] is RpfDirectoryEntry root
                ? root
                : throw new InvalidDataException("The archive has no root folder.");
            Link(Root, table, entries);
            Entries = entries.Skip(1).ToList();
        }
        catch
        {
            _file.Dispose();
            throw;
        }
    }

    public static RpfReader Open(string path) => new(path, 0);

    /// <summary>An archive stored uncompressed inside this one starts at its entry's offset.</summary>
    public static RpfReader OpenNested(RpfReader parent, RpfFileEntry entry) =>
        new(parent.FilePath, parent._start + entry.Offset);

    /// <summary>A file by its path from the root, like "common/data/dlclist.xml"; case is ignored.</summary>
    public RpfFileEntry? Find(string path) =>
        _byPath.GetValueOrDefault(path.Replace('\\', '/').TrimStart('/'));

    /// <summary>
    /// A binary file's content; a resource's RSC7 header followed by its inflated payload. A
    /// resource stored without a header comes back as its inflated payload alone. With
    /// decompress false, the bytes as they are stored.
    /// </summary>
    public byte[] Extract(RpfFileEntry f, bool decompress = true)
    {
        var stored = ExtractStored(f);
        if (!decompress || !f.IsCompressed) return stored;
        // A large block's length overwrote part of its header, so that header is made anew from the entry.
        var large = f.IsResource && f.CompressedSize >= LargeStoredSize;
        if (!f.IsResource || !large && !Rsc7.IsResourceFile(stored)) return Inflate(stored, 0);

        var payload = Inflate(stored, 16);
        var whole = new byte[16 + payload.Length];
        if (large) Rsc7.WriteHeader(whole, f.Field8, f.FieldC);
        else stored.AsSpan(0, 16).CopyTo(whole);
        payload.CopyTo(whole, 16);
        return whole;
    }

    /// <summary>The file's block exactly as stored, to be put back unchanged.</summary>
    public byte[] ExtractStored(RpfFileEntry f) => Read(_start + f.Offset, checked((int)f.StoredSize));

    /// <summary>The file as UTF-8 text, without a byte order mark.</summary>
    public string ExtractText(RpfFileEntry f)
    {
        var bytes = Extract(f);
        var bom = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? 3 : 0;
        return Encoding.UTF8.GetString(bytes, bom, bytes.Length - bom);
    }

    public void Dispose() => _file.Dispose();

    private RpfEntry ParseEntry(ReadOnlySpan<byte> e, ReadOnlySpan<byte> names, int index)
    {
        var kind = BinaryPrimitives.ReadUInt32LittleEndian(e[4..]);
        if (kind == DirectoryMarker)
            return new RpfDirectoryEntry { Name = NameAt(names, BinaryPrimitives.ReadUInt32LittleEndian(e)), Index = index };

        var blocks = e[5] | e[6] << 8 | e[7] << 16;
        var size = e[2] | e[3] << 8 | e[4] << 16;
        var resource = (kind & 0x80000000) != 0;
        var offset = (blocks & 0x7FFFFF) * 512L;
        if (resource && size == LargeStoredSize)
        {
            var header = Read(_start + offset, 16);
            size = LengthBytes.Sum(b => header[b.At] << b.Shift);
        }
        return new RpfFileEntry
        {
            Name = NameAt(names, BinaryPrimitives.ReadUInt16LittleEndian(e)),
            Index = index,
            CompressedSize = size,
            IsResource = resource,
            Offset = offset,
            Field8 = BinaryPrimitives.ReadUInt32LittleEndian(e[8..]),
            FieldC = BinaryPrimitives.ReadUInt32LittleEndian(e[12..]),
        };
    }

    private static string NameAt(ReadOnlySpan<byte> names, uint offset)
    {
        var rest = names[(int)offset..];
        var end = rest.IndexOf((byte)0);
        return Encoding.UTF8.GetString(end < 0 ? rest : rest[..end]);
    }

    /// <summary>
    /// A folder's children are the entries its third and fourth words point at; their paths
    /// and parents are set here, walking down from the root.
    /// </summary>
    private void Link(RpfDirectoryEntry dir, byte[] table, RpfEntry[] entries)
    {
        var first = (int)BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(dir.Index * 16 + 8));
        var count = (int)BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(dir.Index * 16 + 12));
        for (var i = first; i < first + count; i++)
        {
            var child = entries[i];
            child.Parent = dir;
            child.Path = dir.Path.Length == 0 ? child.Name : dir.Path + "/" + child.Name;
            dir.Children.Add(child);
            if (child is RpfDirectoryEntry sub) Link(sub, table, entries);
            else _byPath[child.Path] = (RpfFileEntry)child;
        }
    }

    private byte[] Read(long at, int length)
    {
        var buffer = new byte[length];
        _file.Position = at;
        _file.ReadExactly(buffer);
        return buffer;
    }

    /// <summary>Raw deflate, no zlib header.</summary>
    private static byte[] Inflate(byte[] data, int from)
    {
        using var input = new DeflateStream(new MemoryStream(data, from, data.Length - from), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }
}
