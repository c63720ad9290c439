namespace PedsBuilder.Services.Peds;

public enum PedGender { Male, Female }

/// <summary>What the pack's peds.meta says about one ped.</summary>
public sealed class PedDefinition
{
    /// <summary>The name the game spawns the ped by; its files in the pack are named for it.</summary>
    public string ModelName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>Chooses the male or female set of animations, voice and capsule in the meta.</summary>
    public PedGender Gender { get; init; }
    /// <summary>A streamed ped keeps its component files in a folder named for the model.</summary>
    public bool IsStreamed { get; init; }
}

/// <summary>One ped ready to be packed: its definition and its files, keyed by their names in the unit.</summary>
public sealed class PedUnit(PedDefinition ped, Dictionary<string, byte[]> assets)
{
    public PedDefinition Ped { get; } = ped;
    public Dictionary<string, byte[]> Assets { get; } = assets;

    /// <summary>
    /// Files held as the stored block they were harvested as (no RSC7 header to rebuild them from),
    /// to go back into the archive unchanged; null when there are none.
    /// </summary>
    public HashSet<string>? Verbatim { get; init; }

    /// <summary>System and graphics flags of the files that carry no header of their own.</summary>
    public Dictionary<string, (uint System, uint Graphics)> Flags { get; init; } = new();
}
