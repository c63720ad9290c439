namespace SyteLorPeds;

/// <summary>One ped the licence record covers.</summary>
public sealed class LicensedPed
{
    /// <summary>The model name the pack installs the ped under.</summary>
    public string ModelName { get; set; } = "";

    /// <summary>The name shown in the in-game menu.</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>The older model the ped replaces, or "" when there is none.</summary>
    public string LegacyModel { get; set; } = "";
}
