using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace LorvaZa.Companion.Tests;

/// <summary>
/// Scans from the eSCL scanner stand-in. EsclDirectClient probes only ports 80, 8080 and 443, so the
/// stand-in takes port 8080 on the first loopback address where it is free.
/// </summary>
public class EsclTests
{
    /// <summary>
    /// This is computed once for the class, and First throws if 8080 is taken on all twenty
    /// addresses, which fails every test here.
    /// </summary>
    private static readonly string Host = Enumerable.Range(1, 20).Select(i => $"127.0.0.{i}").First(PortIsFree);

    private static bool PortIsFree(string host)
    {
        try
        {
            using var listener = new TcpListener(IPAddress.Parse(host), 8080);
            listener.Start();
            return true;
        }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Checks that the stream ends in one done event whose pages count matches the page events
    /// before it, then returns their sizes in order.
    /// </summary>
    private static List<(int Width, int Height)> PageSizes(List<(string Event, JsonElement Data)> events)
    {
        Assert.Equal("done", events[^1].Event);
        var pages = events.SkipLast(1).ToList();
        Assert.All(pages, page => Assert.Equal("page", page.Event));
        Assert.Equal(pages.Count, events[^1].Data.GetProperty("pages").GetInt32());
        return pages.Select(page => (page.Data.GetProperty("width").GetInt32(), page.Data.GetProperty("height").GetInt32())).ToList();
    }

    [Fact]
    public async Task DevicesListsTheEsclScannerByAddress()
    {
        await using var scanner = await Service.StartScannerAsync(Host, 8080, feederSheets: 1);
        await using var companion = await Service.StartCompanionAsync(esclHosts: $"{Host}:8080");
        var devices = JsonDocument.Parse(await companion.Http.GetStringAsync("devices")).RootElement.GetProperty("devices");
        var device = Assert.Single(devices.EnumerateArray());
        Assert.Equal($"escl:{Host}:8080", device.GetProperty("id").GetString());
        Assert.Equal($"LorvaZa eSCL Stand-in ({Host})", device.GetProperty("name").GetString());
        Assert.Equal("escl", device.GetProperty("driver").GetString());
    }

    [Fact]
    public async Task DirectScanOfALoadedFeederInDuplexGivesBothSidesOfEachSheetAtTheFeedersSize()
    {
        await using var scanner = await Service.StartScannerAsync(Host, 8080, feederSheets: 2);
        await using var companion = await Service.StartCompanionAsync(esclHosts: $"{Host}:8080");
        // Two sheets in duplex give four pages, and 2480 * 100 / 300 is 826.67, truncated to 826.
        var events = await companion.ScanAsync(new { deviceId = $"escl:{Host}:8080", dpi = 100, duplex = true });
        // The feeder's maximum, 2480 x 4200 in 300ths of an inch, at 100 dpi.
        Assert.Equal(Enumerable.Repeat((826, 1400), 4), PageSizes(events));
    }

    [Fact]
    public async Task DirectScanWithAnEmptyFeederGivesOnePlatenPage()
    {
        await using var scanner = await Service.StartScannerAsync(Host, 8080, feederSheets: 0);
        await using var companion = await Service.StartCompanionAsync(esclHosts: $"{Host}:8080");
        // Duplex is asked for, yet the test expects one platen page because the feeder is empty;
        // 3508 * 100 / 300 truncates to 1169.
        var events = await companion.ScanAsync(new { deviceId = $"escl:{Host}:8080", dpi = 100, duplex = true });
        // The platen's maximum, 2550 x 3508 in 300ths of an inch, at 100 dpi.
        Assert.Equal([(850, 1169)], PageSizes(events));
    }

    [Fact]
    public async Task ScanOfADeviceNamedWithoutAnAddressRunsThroughTheScanningSdk()
    {
        // A random port lies outside the direct client's fixed probe ports, so this scan has to go
        // through the SDK.
        var port = Service.FreePort(IPAddress.Loopback);
        await using var scanner = await Service.StartScannerAsync("127.0.0.1", port, feederSheets: 3);
        await using var companion = await Service.StartCompanionAsync(esclHosts: $"localhost:{port}");
        var events = await companion.ScanAsync(new { deviceId = $"escl:localhost:{port}", dpi = 60, duplex = true });
        // Three sheets in duplex give six feeder-size pages at 60 dpi: 2480 * 60 / 300 = 496 and
        // 4200 * 60 / 300 = 840.
        Assert.Equal(Enumerable.Repeat((496, 840), 6), PageSizes(events));
        // Page indexes must run from 0 without gaps across the whole job.
        Assert.Equal([0, 1, 2, 3, 4, 5], events.SkipLast(1).Select(page => page.Data.GetProperty("index").GetInt32()));
    }
}
