using System.Buffers.Binary;

namespace PedsBuilder.Services.Rpf;

/// <summary>
/// The 16-byte header a resource file starts with, and the page flags that give its size.
/// </summary>
public static class Rsc7
{
    /// <summary>"RSC7", read as a little-endian number.</summary>
    public const uint Magic = 0x37435352;

    /// <summary>True when the bytes start with a whole RSC7 header.</summary>
    public static bool IsResourceFile(byte[] data) =>
        data.Length >= 16 && BinaryPrimitives.ReadUInt32LittleEndian(data) == Magic;

    public static uint SystemFlags(byte[] data) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));

    public static uint GraphicsFlags(byte[] data) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));

    /// <summary>
    /// A header made from the two flags words alone; the version is their top nibbles, the
    /// system word's high and the graphics word's low.
    /// </summary>
    public static void WriteHeader(Span<byte> to, uint systemFlags, uint graphicsFlags)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(to, Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(to[4..], systemFlags >> 28 << 4 | graphicsFlags >> 28);
        BinaryPrimitives.WriteUInt32LittleEndian(to[8..], systemFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(to[12..], graphicsFlags);
    }

    /// <summary>
    /// The unpacked size of a resource without its header: the system part plus the graphics part.
    /// </summary>
    public static long PayloadSize(uint systemFlags, uint graphicsFlags) => Size(systemFlags) + Size(graphicsFlags);

    /// <summary>
    /// Bits 0–3 pick the base page size; the count fields above them say how many pages of each
    /// size, from base×256 down to base×1. Bits 28–31 are the version and take no part.
    /// </summary>
    private static long Size(uint flags)
    {
        long b = 0x200L << (int)(flags & 0xF);
        return b * 256 * ((flags >> 4) & 0x1)
             + b * 128 * ((flags >> 5) & 0x3)
             + b * 64 * ((flags >> 7) & 0xF)
             + b * 32 * ((flags >> 11) & 0x3F)
             + b * 16 * ((flags >> 17) & 0x7F)
             + b * 8 * ((flags >> 24) & 0x1)
             + b * 4 * ((flags >> 25) & 0x1)
             + b * 2 * ((flags >> 26) & 0x1)
             + b * ((flags >> 27) & 0x1);
    }
}
