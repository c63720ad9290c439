namespace PedsBuilder.Services.Peds;

// SKELETON: signatures only, to be filled in.
public static class GameScript
{
    public sealed record InstallResult(bool Ok, string Problem);
    public static bool Available => throw new NotImplementedException();
    public static InstallResult Install(string gtaPath) => throw new NotImplementedException();
}
