using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PedsBuilder.Services.Peds;

namespace PedsBuilder.Services.Api;

/// <summary>
/// A failed call to the service. Message is written for the user and is shown as it is.
/// </summary>
public sealed class ApiException(string code, string message) : Exception(message)
{
    /// <summary>The service's error code, or "unreachable" when it could not be reached.</summary>
    public string Code { get; } = code;
}

/// <summary>The service's answer to "does this build need a key?".</summary>
public sealed class RebuildCheck
{
    public bool KeyRequired { get; set; }

    /// <summary>Why a key is required; "check_failed" when the service could not be reached.</summary>
    public string Reason { get; set; } = "";

    /// <summary>Ids of the selected peds that are not in the installed build.</summary>
    public List<string> NewPeds { get; set; } = new();
}

/// <summary>An accepted key, held for this device until it is consumed or expires.</summary>
public sealed class KeyReservation
{
    public string Reservation { get; set; } = "";

    /// <summary>Seconds until the reservation lapses.</summary>
    public int ExpiresIn { get; set; }
}

/// <summary>
/// The SyteLor service, called with the login's token and device id. Every failure comes out as
/// an ApiException, so the window has one thing to catch.
/// </summary>
public sealed class SyteLorApi : IDisposable
{
    /// <summary>The real service. SYTELOR_API_URL replaces it, which is how runs and tests reach the stand-in.</summary>
    const string DefaultBaseUrl = "https://api.sytelor.com/";

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly HttpClient _http;

    public SyteLorApi(SyteLorConfig config)
    {
        var url = Environment.GetEnvironmentVariable("SYTELOR_API_URL");
        // The trailing slash matters: without it relative routes replace the last path segment.
        var baseUrl = string.IsNullOrWhiteSpace(url) ? DefaultBaseUrl : url.Trim().TrimEnd('/') + "/";
        // Every call is small, so a stalled connection is given up on well before the 100 s default.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);
        _http.DefaultRequestHeaders.Add("X-Device-Id", config.DeviceId);
    }

    /// <summary>The published catalogue, with this device's unlock state.</summary>
    public async Task<Manifest> GetManifestAsync(CancellationToken ct = default) =>
        Read<Manifest>(await SendAsync(HttpMethod.Get, "peds/manifest", null, ct));

    /// <summary>
    /// Asks whether building this selection over the installed peds needs a key. An unreachable
    /// service gives KeyRequired with Reason "check_failed" rather than an error, so the window
    /// can still offer the key route; a refusal from the service still throws.
    /// </summary>
    public async Task<RebuildCheck> RebuildCheckAsync(IEnumerable<InstalledPed> installed, IEnumerable<string> selectedIds, CancellationToken ct = default)
    {
        var body = new
        {
            installed = installed.Select(p => new { pedId = p.PedId, version = p.Version }).ToList(),
            selected = selectedIds.ToList(),
        };
        try { return Read<RebuildCheck>(await SendAsync(HttpMethod.Post, "peds/rebuild-check", body, ct)); }
        catch (ApiException e) when (e.Code == "unreachable")
        {
            return new RebuildCheck { KeyRequired = true, Reason = "check_failed" };
        }
    }

    /// <summary>Checks a one time key and reserves it for this device.</summary>
    public async Task<KeyReservation> ValidateKeyAsync(string key, CancellationToken ct = default) =>
        Read<KeyReservation>(await SendAsync(HttpMethod.Post, "peds/keys/validate", new { key }, ct));

    /// <summary>Marks a reserved key used, for the peds it was built with.</summary>
    public Task ConsumeKeyAsync(string key, string reservation, IEnumerable<ManifestPed> peds, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "peds/keys/consume",
            new { key, reservation, peds = peds.Select(p => new { id = p.Id, version = p.Version }).ToList() }, ct);

    /// <summary>Sends one call and returns the answer's body; anything but success throws ApiException.</summary>
    async Task<string> SendAsync(HttpMethod method, string route, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, route);
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        try
        {
            using var response = await _http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode) return text;
            throw Refusal((int)response.StatusCode, text);
        }
        catch (HttpRequestException) { throw Unreachable(); }
        // A cancel the caller didn't ask for is HttpClient's timeout.
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw Unreachable(); }
    }

    /// <summary>The service's own code and message when its body has them, a plain fallback when not.</summary>
    static ApiException Refusal(int status, string text)
    {
        string code = "", message = "";
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) code = e.GetString()!;
                if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString()!;
            }
        }
        catch (JsonException) { }
        return new ApiException(code.Length > 0 ? code : "http_" + status,
            message.Length > 0 ? message : $"The SyteLor service could not do this right now (error {status}). Please try again later.");
    }

    static ApiException Unreachable() =>
        new("unreachable", "Could not reach the SyteLor service. Check your internet connection and try again.");

    /// <summary>A body that isn't the expected JSON (a proxy's login page, say) is reported like any other failure.</summary>
    static T Read<T>(string text) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(text, Json) ?? throw new JsonException(); }
        catch (JsonException)
        {
            throw new ApiException("bad_response", "The SyteLor service sent an answer this app could not read. Please try again later.");
        }
    }

    public void Dispose() => _http.Dispose();
}
