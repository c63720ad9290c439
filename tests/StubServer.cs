using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PedsBuilder.Services;

namespace PedsBuilder.Tests;

/// <summary>
/// The stand-in service (stubs/SyteLorServer) as a child process on a free loopback port, with
/// SYTELOR_API_URL pointing at it until disposed.
/// </summary>
sealed class StubServer : IDisposable
{
    readonly Process _process;
    readonly string? _oldUrl;

    /// <summary>Ends in "/", e.g. http://127.0.0.1:41234/.</summary>
    public string BaseUrl { get; }

    StubServer(Process process, string baseUrl, string? oldUrl) { _process = process; BaseUrl = baseUrl; _oldUrl = oldUrl; }

    /// <summary>Starts the stand-in serving the unit zips in catalogueFolder and waits until it answers.</summary>
    public static StubServer Start(string catalogueFolder)
    {
        // The stub is built with the tests (a ProjectReference) in the same configuration, e.g. Debug.
        var binDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var configuration = Path.GetFileName(Path.GetDirectoryName(binDir))!;
        var root = new DirectoryInfo(binDir);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent!;
        var dll = Path.Combine(root.FullName, "stubs", "SyteLorServer", "bin", configuration, "net10.0", "SyteLorServer.dll");

        int port = FreePort();
        var process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { dll, "--port", port.ToString(), "--catalogue", catalogueFolder },
            UseShellExecute = false,
        })!;
        var server = new StubServer(process, $"http://127.0.0.1:{port}/", Environment.GetEnvironmentVariable("SYTELOR_API_URL"));

        using var http = new HttpClient();
        try
        {
            // Any answer, even the 401 for a call without a token, means it is listening.
            for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                try { http.GetAsync(server.BaseUrl + "peds/manifest").GetAwaiter().GetResult().Dispose(); break; }
                catch (HttpRequestException) when (!process.HasExited && waited.Elapsed < TimeSpan.FromSeconds(30)) { }
            }
        }
        catch { server.Dispose(); throw; }
        Environment.SetEnvironmentVariable("SYTELOR_API_URL", server.BaseUrl);
        return server;
    }

    /// <summary>A loopback port nothing listens on (just now).</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Writes SyteLor's config.json with a full login (user 42) and loads it.</summary>
    public static SyteLorConfig SignIn()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.SyteLorConfig)!);
        File.WriteAllText(AppPaths.SyteLorConfig,
            """{"deviceId":"dev-1","auth":{"token":"42.sig","user":{"email":"t@example.com","name":"Tester"}}}""");
        return SyteLorConfig.Load();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SYTELOR_API_URL", _oldUrl);
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
