namespace PedsBuilder.Services.Rpf;

// SKELETON
public static class RpfPatcher
{
    public sealed record Result(bool WroteInPlace, long Offset, int CompressedSize, int UncompressedSize);
    public static Result ReplaceFile(string archivePath, string innerPath, byte[] content) => throw new NotImplementedException();
}
