using System;
using System.Collections.Generic;

namespace SyteLorPeds;

// SKELETON: signatures only, to be filled in.
public sealed class LicensedPed
{
    public string ModelName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string LegacyModel { get; set; } = "";
}

public static class HardwareId
{
    public static string Current() => throw new NotImplementedException();
}

public sealed class License
{
    public string DeviceId { get; private set; } = "";
    public long UserId { get; private set; }
    public string BuildId { get; private set; } = "";
    public List<LicensedPed> Peds { get; } = new();
    public static string FilePath => throw new NotImplementedException();
    public static string Write(string deviceId, long userId, string buildId, IEnumerable<LicensedPed> peds) => throw new NotImplementedException();
    public static License? Load() => throw new NotImplementedException();
    public static License? Parse(string text) => throw new NotImplementedException();
}
