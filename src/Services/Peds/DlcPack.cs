namespace PedsBuilder.Services.Peds;

// SKELETON: signatures only, to be filled in.
public static class DlcPack
{
    public static string PackPath(string gtaPath) => throw new NotImplementedException();
    public static byte[] Build(IEnumerable<PedUnit> units, bool emptyMeta = false) => throw new NotImplementedException();
    public static string Install(string gtaPath, byte[] dlc) => throw new NotImplementedException();
}
