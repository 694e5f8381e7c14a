/*
 * Runs a local HTTP companion, bound only to the loopback address, that lists scanners and streams
 * scans to a browser client. Main parses the port and optional fake-scan directory, builds the web
 * app with the CORS middleware, and tries to create a DeviceService, falling back to fake-only
 * mode if that throws. /health reports version, platform and fake mode, and /devices merges the
 * fake device with any real ones. /scan reads a JSON request and streams pages as server-sent
 * events from the fake scanner, a direct eSCL client or the device service, then ends with a done
 * or error event.
 */
using LorvaZa.Companion;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

static class Program
{
    static void Main(string[] args)
    {
        // Catch anything that escapes a handler so the log shows WHY the process died.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Console.Error.WriteLine($"[fatal] Unhandled exception (terminating={e.IsTerminating}): {e.ExceptionObject}");

        // ParseArgs runs before the builder so the port is known when Kestrel is configured below.
        var (port, fakeDir) = ParseArgs(args);

        var builder = WebApplication.CreateBuilder(args);

        // Bind to loopback ONLY — the companion must never be exposed to the network.
        builder.WebHost.ConfigureKestrel(options => options.Listen(System.Net.IPAddress.Loopback, port));

        var app = builder.Build();
        app.UseLorvaZaCors();

        var platform = OperatingSystem.IsMacOS() ? "osx"
            : OperatingSystem.IsWindows() ? "win"
            : OperatingSystem.IsLinux() ? "linux" : "unknown";
        // Fake mode is on exactly when --fake supplied a directory, which is why the /scan handler
        // can treat fakeDir as non-null in its fake branch.
        var fakeEnabled = fakeDir is not null;

        DeviceService? deviceService = null;
        // A null deviceService means fake-only mode: /devices then lists only the fake device, and
        // real-device scans answer with an error event.
        try { deviceService = new DeviceService(app.Logger); }
        catch (Exception ex) { app.Logger.LogWarning(ex, "Real-device scanning unavailable on this host; continuing in fake-only mode."); }

        // ---- /health ------------------------------------------------------
        app.MapGet("/health", () =>
            Results.Json(new HealthResponse(true, "0.2.0", platform, fakeEnabled)));

        // ---- /devices (real + fake) --------------------------------------
        app.MapGet("/devices", async () =>
        {
            var all = new List<DeviceInfo>();
            if (fakeDir is not null)
                all.Add(new DeviceInfo(FakeScanner.DeviceId, FakeScanner.DeviceName, FakeScanner.DriverName));
            if (deviceService is not null)
                all.AddRange(await deviceService.ListRealDevicesAsync());
            return Results.Json(new DevicesResponse(all));
        });

        // ---- /scan (SSE stream) ------------------------------------------
        app.MapPost("/scan", async ctx =>
        {
            ScanRequest? req;
            try { req = await System.Text.Json.JsonSerializer.DeserializeAsync<ScanRequest>(ctx.Request.Body, Json.Options, ctx.RequestAborted); }
            catch (System.Text.Json.JsonException) { ctx.Response.StatusCode = 400; await ctx.Response.WriteAsync("Invalid JSON body"); return; }
            // Failures found before streaming starts get a plain-text 400; once the status is set
            // to 200 below, failures can only be reported as SSE error events.
            if (req is null || string.IsNullOrWhiteSpace(req.DeviceId))
            { ctx.Response.StatusCode = 400; await ctx.Response.WriteAsync("deviceId is required"); return; }

            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers["Cache-Control"] = "no-cache";
            // RequestAborted is passed to every page write and scan source, so a client disconnect
            // surfaces as OperationCanceledException and ends the stream without an error event.
            var ct = ctx.RequestAborted;

            try
            {
                var pages = 0;
                // A request for the fake id while fake mode is off falls through to real-device
                // resolution, which normally ends with an Unknown deviceId error.
                if (fakeEnabled && req.DeviceId == FakeScanner.DeviceId)
                {
                    await foreach (var (index, bytes, width, height) in FakeScanner.StreamPagesAsync(fakeDir!, ct))
                    {
                        await SseWriter.WriteEventAsync(ctx.Response, "page",
                            new PageEvent(index, Convert.ToBase64String(bytes), width, height), ct);
                        // The count comes from the last index, so fake pages with indices 0, 1 and
                        // 2 report pages = 3 in the done event.
                        pages = index + 1;
                    }
                }
                else
                {
                    if (deviceService is null)
                    {
                        await SseWriter.WriteEventAsync(ctx.Response, "error",
                            new ErrorEvent("Real-device scanning is unavailable on this host."), ct);
                        return;
                    }
                    var resolved = await deviceService.ResolveDeviceAsync(req.DeviceId);
                    if (resolved is null)
                    {
                        await SseWriter.WriteEventAsync(ctx.Response, "error",
                            new ErrorEvent("Unknown deviceId: " + req.DeviceId), ct);
                        return;
                    }
                    var (device, driver) = resolved.Value;
                    // The direct eSCL path is taken only when the driver is eSCL and a host can be
                    // extracted from the device; otherwise the device service performs the scan.
                    var esclHost = driver == NAPS2.Scan.Driver.Escl ? EsclDirectClient.ExtractHost(device) : null;
                    if (esclHost is not null)
                    {
                        // eSCL devices with a known host — talk eSCL directly.
                        await foreach (var (index, bytes, width, height) in
                            EsclDirectClient.ScanAsync(esclHost, req.Dpi, req.Duplex, ct))
                        {
                            await SseWriter.WriteEventAsync(ctx.Response, "page",
                                new PageEvent(index, Convert.ToBase64String(bytes), width, height), ct);
                            pages = index;
                        }
                    }
                    else
                    {
                        await foreach (var (index, bytes, width, height) in
                            deviceService.ScanAsync(device, driver, req.Dpi, req.Duplex, ct))
                        {
                            await SseWriter.WriteEventAsync(ctx.Response, "page",
                                new PageEvent(index, Convert.ToBase64String(bytes), width, height), ct);
                            pages = index + 1;
                        }
                    }
                }
                await SseWriter.WriteEventAsync(ctx.Response, "done", new DoneEvent(pages), ct);
            }
            catch (OperationCanceledException)
            {
                // Client disconnected — quiet stop, no error event needed.
            }
            catch (Exception ex)
            {
                await SseWriter.WriteEventAsync(ctx.Response, "error", new ErrorEvent(ex.Message), ct);
            }
        });

        app.Logger.LogInformation("LorvaZa Companion v{Version} listening on http://127.0.0.1:{Port} (fake={Fake})",
            "0.2.0", port, fakeEnabled);
        app.Run();
    }

    internal static (int port, string? fakeDir) ParseArgs(string[] args)
    {
        var port = 8811;
        string? fakeDir = null;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // The guard advances i before parsing, so a non-numeric value after --port is
                // consumed and ignored and the port stays 8811. A repeated flag overrides the
                // earlier value, and a flag given as the last argument is ignored.
                case "--port" when i + 1 < args.Length && int.TryParse(args[++i], out var p):
                    port = p;
                    break;
                case "--fake" when i + 1 < args.Length:
                    fakeDir = args[++i];
                    break;
            }
        }
        return (port, fakeDir);
    }
}
