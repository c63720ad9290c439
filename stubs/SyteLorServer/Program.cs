// Stands in for the SyteLor service (it is not the real one): serves a catalogue made from a folder of
// unit zips on 127.0.0.1, so PedsBuilder can be run and tested without the real service.
//   dotnet run --project stubs/SyteLorServer -- --port 5080 --catalogue FOLDER
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

int port = 5080;
string catalogue = ".";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--catalogue") catalogue = Path.GetFullPath(args[i + 1]);
}

var builder = WebApplication.CreateSlimBuilder();
// Quiet, so a parent process that doesn't read this one's output is never blocked by it.
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

static IResult Error(int status, string code, string message) =>
    Results.Json(new { error = code, message }, statusCode: status);

// Every API route wants a bearer token, as the real service does; its value isn't checked here.
app.Use(async (context, next) =>
{
    var auth = context.Request.Headers.Authorization.ToString();
    if (context.Request.Path.StartsWithSegments("/peds") && !(auth.StartsWith("Bearer ") && auth.Length > 7))
    {
        await Error(401, "unauthorized", "Please log in to SyteLor first.").ExecuteAsync(context);
        return;
    }
    await next(context);
});

app.MapGet("/peds/manifest", (HttpRequest request) =>
{
    var baseUrl = $"{request.Scheme}://{request.Host}/files/";
    var peds = Directory.GetFiles(catalogue, "*.zip").Order().Select(path => ReadPed(path, baseUrl)).ToList();
    return Results.Json(new
    {
        schemaVersion = 1,
        updatedAt = DateTime.UtcNow.ToString("o"),
        deviceUnlocked = false,
        libraries = peds.GroupBy(p => p.Library).Select(g => new { id = g.Key, name = g.Key, peds = g.Select(p => p.Ped) }),
    });
});

// Downloads need no token, as the real service's public file links don't.
app.MapGet("/files/{name}", (string name) =>
{
    var path = Path.Combine(catalogue, Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/zip") : Error(404, "not_found", "This file does not exist.");
});

// A key is always required: this stand-in never unlocks a device.
app.MapPost("/peds/rebuild-check", (CheckRequest body) => Results.Json(new
{
    keyRequired = true,
    reason = "device_locked",
    newPeds = (body.Selected ?? []).Except((body.Installed ?? []).Select(p => p.PedId)).ToList(),
}));

// It stands in for a licence server, so every key is refused.
app.MapPost("/peds/keys/validate", () => Error(403, "key_invalid", "This key is not valid."));
app.MapPost("/peds/keys/consume", () => Error(403, "key_invalid", "This key is not valid."));

app.Run();

/// <summary>A manifest entry for one unit zip, from its ped.json; missing keys read as "".</summary>
static (string Library, object Ped) ReadPed(string path, string baseUrl)
{
    using var zip = ZipFile.OpenRead(path);
    using var meta = zip.GetEntry("ped.json")!.Open();
    using var doc = JsonDocument.Parse(meta);
    var root = doc.RootElement;
    string Str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    using var file = File.OpenRead(path);
    return (Str("library"), new
    {
        id = Str("id"),
        name = Str("displayName"),
        modelName = Str("modelName"),
        version = Str("version"),
        sizeBytes = file.Length,
        url = baseUrl + Uri.EscapeDataString(Path.GetFileName(path)),
        sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant(),
        gender = Str("gender"),
        isStreamed = root.TryGetProperty("isStreamed", out var s) && s.ValueKind == JsonValueKind.True,
        legacyModel = Str("legacyModel"),
        thumbnail = Str("thumbnail"),
    });
}

record InstalledPed(string PedId, string Version);
record CheckRequest(List<InstalledPed>? Installed, List<string>? Selected);
