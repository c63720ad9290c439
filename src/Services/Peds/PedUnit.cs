namespace PedsBuilder.Services.Peds;

// SKELETON: signatures only, to be filled in.
public enum PedGender { Male, Female }

public sealed class PedDefinition
{
    public string ModelName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public PedGender Gender { get; init; }
    public bool IsStreamed { get; init; }
}

public sealed class PedUnit(PedDefinition ped, Dictionary<string, byte[]> assets)
{
    public PedDefinition Ped { get; } = ped;
    public Dictionary<string, byte[]> Assets { get; } = assets;
    public HashSet<string>? Verbatim { get; init; }
    public Dictionary<string, (uint System, uint Graphics)> Flags { get; init; } = new();
}
