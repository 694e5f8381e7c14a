// Stand-in for an eSCL (AirScan) network scanner: serves the eSCL calls the companion makes and
// scans blank white pages. Start: dotnet run --project stubs/EsclScanner -- --port 8080 --feeder N
// (N sheets in the feeder, 0 = empty; --host picks another loopback address than 127.0.0.1).
using System.Collections.Concurrent;
using System.Xml.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

XNamespace scan = "http://schemas.hp.com/imaging/escl/2011/05/03";
XNamespace pwg = "http://www.pwg.org/schemas/2010/12/sm";
// Maximum sizes in 300ths of an inch: the feeder takes narrower, longer sheets than the platen.
const int PlatenWidth = 2550, PlatenHeight = 3508, AdfWidth = 2480, AdfHeight = 4200;

var builder = WebApplication.CreateBuilder(args);
var feederSheets = builder.Configuration.GetValue("feeder", 0);
builder.WebHost.UseUrls($"http://{builder.Configuration["host"] ?? "127.0.0.1"}:{builder.Configuration.GetValue("port", 8080)}");
var app = builder.Build();
var jobs = new ConcurrentDictionary<string, ConcurrentQueue<(int Width, int Height)>>();

app.MapGet("/eSCL/ScannerCapabilities", () => Xml("ScannerCapabilities",
    new XElement(pwg + "MakeAndModel", "LorvaZa eSCL Stand-in"),
    new XElement(scan + "Platen", new XElement(scan + "PlatenInputCaps", MaxSize(PlatenWidth, PlatenHeight))),
    new XElement(scan + "Adf", new XElement(scan + "AdfSimplexInputCaps", MaxSize(AdfWidth, AdfHeight)))));

// The state is always Idle, even during a job, whereas a real scanner reports Processing then.
app.MapGet("/eSCL/ScannerStatus", () => Xml("ScannerStatus",
    new XElement(pwg + "State", "Idle"),
    new XElement(scan + "AdfState", feederSheets > 0 ? "ScannerAdfLoaded" : "ScannerAdfEmpty")));

app.MapPost("/eSCL/ScanJobs", async (HttpRequest request) =>
{
    var settings = await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted);
    string? Setting(XName name) => settings.Descendants(name).FirstOrDefault()?.Value;
    var feeder = Setting(pwg + "InputSource") == "Feeder";
    var width = int.TryParse(Setting(pwg + "Width"), out var w) ? w : feeder ? AdfWidth : PlatenWidth;
    var height = int.TryParse(Setting(pwg + "Height"), out var h) ? h : feeder ? AdfHeight : PlatenHeight;
    var xDpi = int.Parse(Setting(scan + "XResolution") ?? "300");
    var yDpi = int.Parse(Setting(scan + "YResolution") ?? "300");
    var duplex = string.Equals(Setting(scan + "Duplex"), "true", StringComparison.OrdinalIgnoreCase);
    // feederSheets never drops, so each feeder job scans the same count again, unlike a real
    // feeder, which empties.
    var pages = !feeder ? 1 : duplex ? 2 * feederSheets : feederSheets;
    var id = Guid.NewGuid().ToString("N");
    jobs[id] = new(Enumerable.Repeat((width * xDpi / 300, height * yDpi / 300), pages));
    return Results.Created($"{request.Scheme}://{request.Host}/eSCL/ScanJobs/{id}", null);
});

app.MapGet("/eSCL/ScanJobs/{id}/NextDocument", (string id) =>
{
    if (!jobs.TryGetValue(id, out var pages) || !pages.TryDequeue(out var size)) return Results.NotFound();
    using var page = new Image<Rgb24>(size.Width, size.Height, new Rgb24(255, 255, 255));
    using var jpeg = new MemoryStream();
    // DocumentFormat is never read, so pages are always JPEG, unlike a real scanner.
    page.SaveAsJpeg(jpeg);
    return Results.File(jpeg.ToArray(), "image/jpeg");
});

app.MapDelete("/eSCL/ScanJobs/{id}", (string id) => jobs.TryRemove(id, out _) ? Results.Ok() : Results.NotFound());

app.Run();

IResult Xml(string root, params object[] content) => Results.Content(
    new XElement(scan + root, new XAttribute(XNamespace.Xmlns + "scan", scan), new XAttribute(XNamespace.Xmlns + "pwg", pwg),
        new XElement(pwg + "Version", "2.6"), content).ToString(), "text/xml");

XElement[] MaxSize(int width, int height) => [new(scan + "MaxWidth", width), new(scan + "MaxHeight", height)];
