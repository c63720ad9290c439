using System.Buffers.Binary;

namespace PedsBuilder.Services.Rpf;

/// <summary>
/// Replaces one file inside an archive on disk without rewriting the rest of it.
/// </summary>
public static class RpfPatcher
{
    public sealed record Result(bool WroteInPlace, long Offset, int CompressedSize, int UncompressedSize);

    /// <summary>
    /// The new content is packed and written into the 512-byte blocks the old data held when it
    /// fits there, else appended at the end; then only that file's entry is rewritten. Every
    /// other file keeps its bytes and its place.
    /// </summary>
    public static Result ReplaceFile(string archivePath, string innerPath, byte[] content)
    {
        RpfFileEntry entry;
        using (var rpf = RpfReader.Open(archivePath))
            entry = rpf.Find(innerPath) ?? throw new FileNotFoundException($"'{innerPath}' was not found in the archive.");

        var stored = RpfBuilder.Deflate(content);
        var heldBlocks = (entry.StoredSize + 511) / 512;

        using var file = new FileStream(archivePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        var inPlace = stored.Length <= heldBlocks * 512;
        var offset = inPlace ? entry.Offset : RpfBuilder.Align(file.Length, 512);
        var padded = new byte[RpfBuilder.Align(stored.Length, 512)];
        stored.CopyTo(padded, 0);
        file.Position = offset;
        file.Write(padded);

        // The name offset (first two bytes) stays as it was.
        var e = new byte[16];
        file.Position = 16 + entry.Index * 16;
        file.ReadExactly(e);
        RpfBuilder.WriteFileEntry(e, BinaryPrimitives.ReadUInt16LittleEndian(e), stored.Length, (uint)(offset / 512), false, (uint)content.Length, 0);
        file.Position = 16 + entry.Index * 16;
        file.Write(e);

        return new Result(inPlace, offset, stored.Length, content.Length);
    }
}
