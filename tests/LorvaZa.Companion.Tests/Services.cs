/*
 * Starts a built program as a child process with dotnet, polls a readiness URL until it answers,
 * and hands back an HttpClient aimed at it. Tests talk to it over HTTP and dispose it to kill the
 * process. FreePort supplies loopback ports, and ScanAsync parses the companion's Server-Sent
 * Events into (event, data) pairs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace LorvaZa.Companion.Tests;

/// <summary>
/// A built program of this repository (the companion or the eSCL scanner stand-in) started as a
/// process on a loopback port, as a user starts it; it is killed when disposed.
/// </summary>
sealed class Service : IAsyncDisposable
{
    private readonly Process _process;

    public HttpClient Http { get; }

    private Service(Process process, string baseUrl)
    {
        _process = process;
        Http = new HttpClient { BaseAddress = new Uri(baseUrl) };
    }

    public static Task<Service> StartCompanionAsync(string? fakeDir = null, string? esclHosts = null)
    {
        var port = FreePort(IPAddress.Loopback);
        // The folder is quoted so that a path with spaces stays one argument.
        var args = $"--port {port}" + (fakeDir is null ? "" : $" --fake \"{fakeDir}\"");
        return StartAsync("LorvaZa.Companion", args, $"http://127.0.0.1:{port}/", "health", esclHosts);
    }

    public static Task<Service> StartScannerAsync(string host, int port, int feederSheets) =>
        StartAsync("EsclScanner", $"--host {host} --port {port} --feeder {feederSheets}",
            $"http://{host}:{port}/", "eSCL/ScannerStatus", null);

    private static async Task<Service> StartAsync(string program, string args, string baseUrl, string readyPath, string? esclHosts)
    {
        // The program's dll is expected beside the test assembly, in its output folder.
        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, program + ".dll")}\" {args}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // This is set even when null, to empty, because the child inherits the test process's
        // environment and would otherwise see any NAPS2_ESCL_HOSTS set there.
        info.Environment["NAPS2_ESCL_HOSTS"] = esclHosts ?? "";
        var process = Process.Start(info)!;
        // Both streams are redirected and drained with no-op handlers, so the child never blocks
        // on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var service = new Service(process, baseUrl);
        // Polls every 200 ms for up to 30 s. A refused connection throws HttpRequestException,
        // which is swallowed, and a non-success status just keeps polling.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            try
            {
                using var ready = await service.Http.GetAsync(readyPath);
                if (ready.IsSuccessStatusCode) return service;
            }
            catch (HttpRequestException) { }
        }
        // The process that never became ready is killed before the timeout is thrown.
        await service.DisposeAsync();
        throw new TimeoutException($"{program} did not start at {baseUrl}");
    }

    public static int FreePort(IPAddress address)
    {
        // Port 0 makes the OS pick a free port, which is read back from the bound endpoint.
        using var listener = new TcpListener(address, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Posts a scan request and reads the whole event stream as (event, data) pairs.</summary>
    public async Task<List<(string Event, JsonElement Data)>> ScanAsync(object request)
    {
        using var response = await Http.PostAsync("scan", JsonContent(request));
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
        var events = new List<(string, JsonElement)>();
        // Blocks are split on the blank line that ends each event, and each must be exactly an
        // event line followed by a data line holding the JSON.
        foreach (var block in (await response.Content.ReadAsStringAsync()).Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = block.Split('\n');
            Assert.StartsWith("event: ", lines[0]);
            Assert.StartsWith("data: ", lines[1]);
            events.Add((lines[0]["event: ".Length..], JsonDocument.Parse(lines[1]["data: ".Length..]).RootElement));
        }
        return events;
    }

    public static StringContent JsonContent(object body) =>
        new(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }
}
