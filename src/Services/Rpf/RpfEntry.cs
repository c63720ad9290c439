namespace PedsBuilder.Services.Rpf;

/// <summary>A folder or a file in an RPF7 archive.</summary>
public abstract class RpfEntry
{
    public string Name { get; internal init; } = "";

    /// <summary>From the archive's root, with '/' between the parts; "" for the root itself.</summary>
    public string Path { get; internal set; } = "";

    /// <summary>Null only for the root.</summary>
    public RpfDirectoryEntry? Parent { get; internal set; }

    /// <summary>The entry's place in the table, which is what RpfPatcher rewrites.</summary>
    internal int Index { get; init; }
}

public sealed class RpfDirectoryEntry : RpfEntry
{
    public List<RpfEntry> Children { get; } = new();

    public int EntriesCount => Children.Count;
}

public sealed class RpfFileEntry : RpfEntry
{
    public bool IsResource { get; internal init; }

    /// <summary>A stored size of 0 means the file is kept as it is; a resource is always packed.</summary>
    public bool IsCompressed => CompressedSize != 0;

    /// <summary>Only AES and NG archives encrypt files, and those are not read here.</summary>
    public bool IsEncrypted => !IsResource && FieldC == 1;

    /// <summary>The stored size word as written, the RSC7 header included for a resource.</summary>
    public int CompressedSize { get; internal init; }

    /// <summary>
    /// A binary file's own size word; for a resource, the header plus the payload its flags give.
    /// </summary>
    public long UncompressedSize => IsResource ? 16 + Rsc7.PayloadSize(Field8, FieldC) : Field8;

    /// <summary>How many bytes the file takes in the archive.</summary>
    public long StoredSize => IsCompressed ? CompressedSize : UncompressedSize;

    /// <summary>In bytes from the start of the archive (the table holds it in 512-byte blocks).</summary>
    public long Offset { get; internal init; }

    /// <summary>The uncompressed size of a binary file, the system flags of a resource.</summary>
    public uint Field8 { get; internal init; }

    /// <summary>The encryption word of a binary file, the graphics flags of a resource.</summary>
    public uint FieldC { get; internal init; }
}
