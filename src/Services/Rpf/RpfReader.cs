namespace PedsBuilder.Services.Rpf;

// SKELETON
public enum RpfEncryption { None, Open, Aes, Ng }

public sealed class RpfReader : IDisposable
{
    public RpfEncryption Encryption { get; private set; }
    public int EntryCount { get; private set; }
    public RpfDirectoryEntry Root { get; private set; } = new();
    public IReadOnlyList<RpfEntry> Entries { get; private set; } = [];
    public static RpfReader Open(string path) => throw new NotImplementedException();
    public static RpfReader OpenNested(RpfReader parent, RpfFileEntry entry) => throw new NotImplementedException();
    public RpfFileEntry? Find(string path) => throw new NotImplementedException();
    public byte[] Extract(RpfFileEntry f, bool decompress = true) => throw new NotImplementedException();
    public byte[] ExtractStored(RpfFileEntry f) => throw new NotImplementedException();
    public string ExtractText(RpfFileEntry f) => throw new NotImplementedException();
    public void Dispose() { }
}
