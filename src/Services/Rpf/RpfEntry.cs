namespace PedsBuilder.Services.Rpf;

// SKELETON
public abstract class RpfEntry
{
    public string Name { get; internal set; } = "";
    public string Path { get; internal set; } = "";
    public RpfDirectoryEntry? Parent { get; internal set; }
}

public sealed class RpfDirectoryEntry : RpfEntry
{
    public List<RpfEntry> Children { get; } = new();
    public int EntriesCount => Children.Count;
}

public sealed class RpfFileEntry : RpfEntry
{
    public bool IsResource { get; internal set; }
    public bool IsCompressed => CompressedSize != 0;
    public bool IsEncrypted { get; internal set; }
    public int CompressedSize { get; internal set; }
    public long UncompressedSize { get; internal set; }
    public long StoredSize => IsCompressed ? CompressedSize : UncompressedSize;
    public long Offset { get; internal set; }
    public uint Field8 { get; internal set; }
    public uint FieldC { get; internal set; }
}
