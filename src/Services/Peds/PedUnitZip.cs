using PedsBuilder.Services.Api;

namespace PedsBuilder.Services.Peds;

// SKELETON: signatures only, to be filled in.
public static class PedUnitZip
{
    public static PedUnit Load(ManifestPed ped, string zipPath) => throw new NotImplementedException();
    public static List<PedUnit> LoadAll(IEnumerable<ManifestPed> peds) => throw new NotImplementedException();
}
