/*
 * Discovers scanners and scans pages from them through one shared NAPS2 scanning context and
 * controller. ListRealDevicesAsync queries each platform driver in turn and records every device
 * under a "driverkey:deviceId" composite id. ResolveDeviceAsync turns such an id back into a
 * device and driver, first from that record and otherwise by asking the driver again. ScanAsync
 * then yields each page as JPEG bytes as soon as it arrives. Dispose releases the scanning
 * context.
 */
using Microsoft.Extensions.Logging;
using NAPS2.Images.ImageSharp;
using NAPS2.Scan;

namespace LorvaZa.Companion;

/// <summary>
/// Wraps NAPS2's ScanController: picks the scan drivers for the platform (WIA and TWAIN on Windows,
/// Apple ImageCapture on macOS, eSCL everywhere), enumerates devices across them, and
/// scans a device page-by-page as JPEG bytes with pixel dimensions.
/// </summary>
public sealed class DeviceService : IDisposable
{
    private readonly ScanningContext _scanningContext;
    private readonly ScanController _controller;
    private readonly ILogger _logger;
    /// <summary>
    /// Maps composite ids to the device and driver that reported them; later listings overwrite
    /// entries with the same id, and nothing here removes them.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (ScanDevice Device, Driver Driver)> _known = new();

    public DeviceService(ILogger logger)
    {
        _logger = logger;
        _scanningContext = new ScanningContext(new ImageSharpImageContext())
        {
            Logger = logger,
        };

        if (OperatingSystem.IsWindows())
        {
            try
            {
                // A failure here is only logged, so construction still finishes and the controller
                // is created below.
                _scanningContext.SetUpWin32Worker();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Win32 TWAIN worker unavailable; TWAIN scanning disabled for this run (WIA still works).");
            }
        }

        _controller = new ScanController(_scanningContext);
    }

    /// <summary>
    /// The order of enumeration is fixed: Wia, Twain, Escl on Windows; Apple, Escl on macOS; only
    /// Escl elsewhere.
    /// </summary>
    private static IEnumerable<Driver> DriversForPlatform()
    {
        if (OperatingSystem.IsMacOS()) yield return Driver.Apple;
        else if (OperatingSystem.IsWindows())
        {
            yield return Driver.Wia;
            yield return Driver.Twain;
        }
        yield return Driver.Escl; // eSCL is tried on every platform
    }

    /// <summary>
    /// These keys form the prefix of composite ids. Any driver not named maps to "default", which
    /// ParseDriverKey rejects, so such an id can never be resolved.
    /// </summary>
    public static string DriverKey(Driver driver) => driver switch
    {
        Driver.Apple => "apple",
        Driver.Twain => "twain",
        Driver.Wia => "wia",
        Driver.Sane => "sane",
        Driver.Escl => "escl",
        _ => "default"
    };

    private static Driver? ParseDriverKey(string key) => key switch
    {
        "apple" => Driver.Apple,
        "twain" => Driver.Twain,
        "wia" => Driver.Wia,
        "sane" => Driver.Sane,
        "escl" => Driver.Escl,
        _ => null
    };

    public async Task<List<DeviceInfo>> ListRealDevicesAsync()
    {
        var result = new List<DeviceInfo>();
        foreach (var driver in DriversForPlatform())
        {
            // Each driver is tried separately, so one failing driver drops only its own devices
            // from the result.
            try
            {
                var devices = await _controller.GetDeviceList(driver);
                foreach (var d in devices)
                {
                    // For example, driver Wia and device ID "abc" give "wia:abc".
                    var compositeId = $"{DriverKey(driver)}:{d.ID}";
                    _known[compositeId] = (d, driver);
                    result.Add(new DeviceInfo(compositeId, d.Name, DriverKey(driver)));
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Device enumeration failed for driver {Driver}", driver);
            }
        }
        return result;
    }

    public async Task<(ScanDevice Device, Driver Driver)?> ResolveDeviceAsync(string compositeId)
    {
        var colon = compositeId.IndexOf(':');
        // Rejects ids with no colon, a leading colon (":x") or nothing after the colon ("wia:").
        // Only the first colon splits, so "escl:host:1" gives driver "escl" and raw id "host:1".
        if (colon <= 0 || colon == compositeId.Length - 1) return null;
        var driver = ParseDriverKey(compositeId[..colon]);
        if (driver is null) return null;
        var rawId = compositeId[(colon + 1)..];

        if (_known.TryGetValue(compositeId, out var cached)) return cached;
        // On a cache miss only the parsed driver is queried, and the match found is not added to
        // _known.
        var devices = await _controller.GetDeviceList(driver.Value);
        var match = devices.FirstOrDefault(d => d.ID == rawId);
        return match is not null ? (match, driver.Value) : null;
    }

    /// <summary>
    /// Streams scanned pages one at a time as <c>(pageIndex, jpeg, width, height)</c>,
    /// so a slow upload never accumulates every page of a feeder scan in memory.
    /// </summary>
    public async IAsyncEnumerable<(int PageIndex, byte[] Jpeg, int Width, int Height)> ScanAsync(
        ScanDevice device,
        Driver driver,
        int dpi,
        bool duplex,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // A dpi of zero or less falls back to 300, and a non-duplex request uses Auto.
        var options = new ScanOptions
        {
            Driver = driver,
            Device = device,
            Dpi = dpi > 0 ? dpi : 300,
            PaperSource = duplex ? PaperSource.Duplex : PaperSource.Auto,
            Quality = 85,
        };

        int pageIndex = 0;
        await foreach (var image in _controller.Scan(options, ct))
        {
            // pageIndex counts from 0. The source image and its rendered copy are disposed before
            // the next page is requested.
            using var imageRef = image; // ProcessedImage disposed after each page is written out
            var rendered = _scanningContext.ImageContext.Render(imageRef);
            using (rendered)
            {
                using var ms = new MemoryStream();
                rendered.Save(ms, NAPS2.Images.ImageFileFormat.Jpeg, new NAPS2.Images.ImageSaveOptions { Quality = 85 });
                // ToArray copies the buffer, so the bytes outlive the stream disposed at the end
                // of this block.
                yield return (pageIndex++, ms.ToArray(), rendered.Width, rendered.Height);
            }
        }
    }

    public void Dispose() => _scanningContext.Dispose();
}
