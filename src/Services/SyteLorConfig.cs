/*
 * Reads the companion app's JSON config from roaming app data into a read-only snapshot of the
 * device id, login token, user details and saved game path. Each failure becomes a Problem message
 * instead of an exception, and Ready is true only when Problem is empty.
 */
using System.Text.Json;

namespace PedsBuilder.Services;

/// <summary>
/// Everything the app knows about the person using it, read straight out of
/// SyteLor's own settings file. No second login, no second account.
/// </summary>
public sealed class SyteLorConfig
{
    public string Token { get; private init; } = "";
    public string DeviceId { get; private init; } = "";
    public string Email { get; private init; } = "";
    public string Name { get; private init; } = "";
    public string Plan { get; private init; } = "";
    public string Expiry { get; private init; } = "";
    public string GtaPath { get; private init; } = "";

    public string Problem { get; private init; } = "";

    public bool Ready => Problem.Length == 0;

    /// <summary>The numeric user id, taken from the `uid.signature` token.</summary>
    public long UserId
    {
        get
        {
            var dot = Token.IndexOf('.');
            // Takes the digits before the first dot: a token of 42.abc gives 42. A token with no
            // dot, a leading dot or a non-numeric prefix gives 0.
            return dot > 0 && long.TryParse(Token[..dot], out var id) ? id : 0;
        }
    }

    /// <summary>
    /// Checks run in order: file present, parsable JSON, device id, then token. The first missing
    /// item decides the message, while user fields and the game path may still be empty on success.
    /// </summary>
    public static SyteLorConfig Load()
    {
        var path = AppPaths.SyteLorConfig;
        if (!File.Exists(path))
            return Fail("SyteLor is not installed on this PC. Please install it and open it once, then come back.");

        JsonElement root;
        // The root is cloned so it stays usable after the document is disposed.
        try { using (var doc = JsonDocument.Parse(File.ReadAllText(path))) root = doc.RootElement.Clone(); }
        catch (Exception ex) { return Fail("Could not read the SyteLor settings file. " + ex.Message); }

        var device = Str(root, "deviceId");
        if (device.Length == 0)
            return Fail("Your SyteLor version is too old for this feature. Please update SyteLor, open it once, then try again.");

        var auth = Get(root, "auth");
        var token = Str(auth, "token");
        if (token.Length == 0)
            return Fail("Please log in to SyteLor first, then open Install Peds again.");

        var user = Get(auth, "user");

        return new SyteLorConfig
        {
            Token = token,
            DeviceId = device,
            Email = Str(user, "email"),
            Name = Str(user, "name"),
            Plan = Str(user, "plan"),
            Expiry = Str(user, "expiry"),
            GtaPath = Str(root, "kothGtaPath"),
        };
    }

    static SyteLorConfig Fail(string why) => new() { Problem = why };

    /// <summary>
    /// Both helpers return default or empty for non-object parents, missing names or non-string
    /// values. A missing auth or user object therefore falls through to empty strings.
    /// </summary>
    static JsonElement Get(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var v) ? v : default;

    static string Str(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
