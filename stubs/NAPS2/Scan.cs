// Stand-in for the NAPS2 SDK's scanning API (NAPS2.Scan), which no registry here serves. Only eSCL
// works: devices come from the NAPS2_ESCL_HOSTS environment variable (comma-separated host or
// host:port) instead of mDNS. WIA, TWAIN, Apple and SANE need an OS or hardware that is not here.
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NAPS2.Images;
using SixLabors.ImageSharp;

namespace NAPS2.Scan;

public enum Driver { Default, Wia, Twain, Apple, Sane, Escl }

public enum PaperSource { Auto, Flatbed, Feeder, Duplex }

public sealed record ScanDevice(string ID, string Name);

public class ScanOptions
{
    public Driver Driver { get; set; }
    public ScanDevice? Device { get; set; }
    public int Dpi { get; set; }
    public PaperSource PaperSource { get; set; }
    /// <summary>
    /// Scan never reads Quality, so pages keep the scanner's own JPEG compression, whereas NAPS2
    /// uses it to set JPEG quality.
    /// </summary>
    public int Quality { get; set; }
}

public sealed class ScanningContext : IDisposable
{
    public ScanningContext(ImageContext imageContext) => ImageContext = imageContext;

    public ImageContext ImageContext { get; }
    public ILogger Logger { get; set; } = NullLogger.Instance;

    public void SetUpWin32Worker() => throw new PlatformNotSupportedException("The Win32 worker needs Windows.");

    public void Dispose() { }
}

public class ScanController
{
    private static readonly XNamespace Escl = "http://schemas.hp.com/imaging/escl/2011/05/03";
    private static readonly XNamespace Pwg = "http://www.pwg.org/schemas/2010/12/sm";
    private static readonly HttpClient Http = new();
    private readonly ScanningContext _context;

    public ScanController(ScanningContext context) => _context = context;

    public async Task<List<ScanDevice>> GetDeviceList(Driver driver)
    {
        RequireEscl(driver);
        var devices = new List<ScanDevice>();
        var entries = Environment.GetEnvironmentVariable("NAPS2_ESCL_HOSTS") ?? "";
        foreach (var entry in entries.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var caps = XDocument.Parse(await Http.GetStringAsync($"http://{entry}/eSCL/ScannerCapabilities"));
                var model = (string?)caps.Root?.Element(Pwg + "MakeAndModel") ?? "eSCL scanner";
                devices.Add(new ScanDevice(entry, $"{model} ({new Uri("http://" + entry).Host})"));
            }
            catch (Exception ex)
            {
                _context.Logger.LogWarning(ex, "No eSCL scanner answers at {Entry}", entry);
            }
        }
        return devices;
    }

    public async IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options, [EnumeratorCancellation] CancellationToken ct = default)
    {
        RequireEscl(options.Driver);
        var device = options.Device ?? throw new ArgumentException("No device is set.", nameof(options));
        var settings = new XElement(Escl + "ScanSettings",
            new XElement(Pwg + "Version", "2.6"),
            new XElement(Pwg + "InputSource", options.PaperSource is PaperSource.Feeder or PaperSource.Duplex ? "Feeder" : "Platen"),
            new XElement(Escl + "Duplex", options.PaperSource == PaperSource.Duplex),
            new XElement(Escl + "XResolution", options.Dpi),
            new XElement(Escl + "YResolution", options.Dpi),
            new XElement(Pwg + "DocumentFormat", "image/jpeg"));
        using var job = await Http.PostAsync($"http://{device.ID}/eSCL/ScanJobs",
            new StringContent(settings.ToString(), Encoding.UTF8, "text/xml"), ct);
        job.EnsureSuccessStatusCode();
        var location = job.Headers.Location ?? throw new HttpRequestException("The scanner sent no job location.");
        var next = new Uri(new Uri($"http://{device.ID}/"), location.OriginalString.TrimEnd('/') + "/NextDocument");
        while (true)
        {
            using var page = await Http.GetAsync(next, ct);
            if (page.StatusCode == HttpStatusCode.NotFound) yield break;
            page.EnsureSuccessStatusCode();
            yield return new ProcessedImage(Image.Load(await page.Content.ReadAsByteArrayAsync(ct)));
        }
    }

    private static void RequireEscl(Driver driver)
    {
        // Driver.Default is rejected too, though NAPS2 resolves it to the platform's own driver,
        // which is SANE on Linux.
        if (driver != Driver.Escl)
            throw new PlatformNotSupportedException($"The {driver} driver needs an OS or hardware that is not here.");
    }
}
