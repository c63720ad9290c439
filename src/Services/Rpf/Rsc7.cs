namespace PedsBuilder.Services.Rpf;

// SKELETON
public static class Rsc7
{
    public static bool IsResourceFile(byte[] data) => throw new NotImplementedException();
    public static uint SystemFlags(byte[] data) => throw new NotImplementedException();
    public static uint GraphicsFlags(byte[] data) => throw new NotImplementedException();
    public static long PayloadSize(uint systemFlags, uint graphicsFlags) => throw new NotImplementedException();
}
