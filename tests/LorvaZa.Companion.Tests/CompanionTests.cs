/*
 * Each test starts its own companion process through Service, mostly in fake mode over a temporary
 * sample folder, and checks the health report, the device list, the scan event stream, request
 * validation and the CORS preflight. The constructor writes two images and a text file into a new
 * folder, and Dispose deletes it. xUnit builds a new instance for each test, so no folder is
 * shared between tests.
 */
using System.Net;
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace LorvaZa.Companion.Tests;

public class CompanionTests : IDisposable
{
    private readonly string _samples = Directory.CreateTempSubdirectory("lorvaza-samples").FullName;

    public CompanionTests()
    {
        // The names test natural order: Card_2 must come before Card_10, though an ordinal sort
        // would put Card_10 first because '1' sorts before '2'. The scan test expects (20, 10) and
        // then (40, 30).
        using (var card10 = new Image<Rgb24>(40, 30)) card10.SaveAsPng(Path.Combine(_samples, "Card_10.png"));
        using (var card2 = new Image<Rgb24>(20, 10)) card2.SaveAsJpeg(Path.Combine(_samples, "Card_2.jpg"));
        // This file is not an image, so the scan test expects it to be skipped, giving two pages
        // from three files.
        File.WriteAllText(Path.Combine(_samples, "notes.txt"), "not a page");
    }

    public void Dispose() => Directory.Delete(_samples, recursive: true);

    [Fact]
    public async Task HealthReportsVersionPlatformAndFakeMode()
    {
        await using var companion = await Service.StartCompanionAsync(_samples);
        var health = JsonDocument.Parse(await companion.Http.GetStringAsync("health")).RootElement;
        Assert.True(health.GetProperty("ok").GetBoolean());
        Assert.Equal("0.2.0", health.GetProperty("version").GetString());
        // The expected platform is fixed, so this test passes only on Linux.
        Assert.Equal("linux", health.GetProperty("platform").GetString());
        Assert.True(health.GetProperty("fake").GetBoolean());
    }

    [Fact]
    public async Task DevicesListsTheSampleFolder()
    {
        await using var companion = await Service.StartCompanionAsync(_samples);
        var devices = JsonDocument.Parse(await companion.Http.GetStringAsync("devices")).RootElement.GetProperty("devices");
        var fake = Assert.Single(devices.EnumerateArray());
        Assert.Equal("fake:folder", fake.GetProperty("id").GetString());
        Assert.Equal("fake", fake.GetProperty("driver").GetString());
    }

    [Fact]
    public async Task ScanOfTheSampleFolderStreamsItsImagesInNaturalOrderThenDone()
    {
        await using var companion = await Service.StartCompanionAsync(_samples);
        var events = await companion.ScanAsync(new { deviceId = "fake:folder", dpi = 300, duplex = false });

        Assert.Equal(["page", "page", "done"], events.Select(e => e.Event));
        (int Width, int Height)[] sizes = [(20, 10), (40, 30)];
        for (var i = 0; i < sizes.Length; i++)
        {
            var page = events[i].Data;
            Assert.Equal(i, page.GetProperty("index").GetInt32());
            Assert.Equal(sizes[i], (page.GetProperty("width").GetInt32(), page.GetProperty("height").GetInt32()));
            // Card_10 was saved as PNG, so this checks that every page arrives as JPEG at its
            // original size.
            var jpeg = Image.Identify(Convert.FromBase64String(page.GetProperty("jpegBase64").GetString()!), out var format);
            Assert.Equal("JPEG", format.Name);
            Assert.Equal(sizes[i], (jpeg.Width, jpeg.Height));
        }
        Assert.Equal(2, events[2].Data.GetProperty("pages").GetInt32());
    }

    [Fact]
    public async Task ScanRejectsBadBodiesAndReportsUnknownDevices()
    {
        await using var companion = await Service.StartCompanionAsync(_samples);
        // Truncated JSON and a body without deviceId are both refused with 400, before any event
        // stream starts.
        using var invalid = await companion.Http.PostAsync("scan", new StringContent("{\"deviceId\":"));
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        using var missing = await companion.Http.PostAsync("scan", Service.JsonContent(new { dpi = 300 }));
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);

        // Each id lacks a colon, has an empty side, names an unknown driver, or names an eSCL host
        // that is not configured, since NAPS2_ESCL_HOSTS is empty here. Each is expected to give a
        // stream with one error event.
        foreach (var deviceId in new[] { "nocolon", "escl:", ":device", "bogus:device", "escl:nowhere:1" })
        {
            var (name, data) = Assert.Single(await companion.ScanAsync(new { deviceId }));
            Assert.Equal("error", name);
            Assert.Equal("Unknown deviceId: " + deviceId, data.GetProperty("message").GetString());
        }
    }

    [Fact]
    public async Task PreflightEchoesTheOriginAndGrantsPrivateNetworkAccess()
    {
        await using var companion = await Service.StartCompanionAsync();
        using var preflight = new HttpRequestMessage(HttpMethod.Options, "scan");
        preflight.Headers.Add("Origin", "https://app.example");
        preflight.Headers.Add("Access-Control-Request-Method", "POST");
        preflight.Headers.Add("Access-Control-Request-Private-Network", "true");
        using var response = await companion.Http.SendAsync(preflight);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // A wildcard would fail here, because the exact origin must be echoed back.
        Assert.Equal("https://app.example", Assert.Single(response.Headers.GetValues("Access-Control-Allow-Origin")));
        Assert.Equal("true", Assert.Single(response.Headers.GetValues("Access-Control-Allow-Private-Network")));
    }
}
