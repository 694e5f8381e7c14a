using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NAPS2.Scan;
using SixLabors.ImageSharp;

namespace LorvaZa.Companion;

// Talks eSCL/AirScan straight to the printer over HTTP, bypassing SANE.
//
// JPEG transfer, feeder or platen. No NAPS2 types cross this class's boundary
// except the discovery entry point.
public static class EsclDirectClient
{
    private static readonly XNamespace Scan = "http://schemas.hp.com/imaging/escl/2011/05/03";
    private static readonly XNamespace Pwg = "http://www.pwg.org/schemas/2010/12/sm";

    // The printer's eSCL endpoint answers TLS on port 443 with a self-signed
    // cert while also serving plain HTTP on 80/8080. Trust-on-link is fine for
    // a LAN scanner.
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = static (_, _, _, _) => true,
        },
        ConnectTimeout = TimeSpan.FromSeconds(5),
    })
    {
        Timeout = TimeSpan.FromSeconds(120),
    };

    // NAPS2's discovery names the device "Brother DCP-J4215N (192.168.1.38)".
    public static string? ExtractHost(ScanDevice device)
    {
        // Only a parenthesised dotted IPv4 address matches. Any other name yields null.
        var m = Regex.Match(device.Name ?? "", @"\((\d{1,3}(?:\.\d{1,3}){3})\)");
        return m.Success ? m.Groups[1].Value : null;
    }

    // eSCL is served on port 80, 443, and sometimes 8080. Probe
    // ScannerCapabilities (GET-only, never scans) until one answers.
    private static async Task<Uri?> ResolveBaseAsync(string host, CancellationToken ct)
    {
        foreach (var candidate in new[]
        {
            $"http://{host}:80/eSCL/",
            $"http://{host}:8080/eSCL/",
            $"https://{host}:443/eSCL/",
        })
        {
            // Caller cancellation is rethrown. Any other failure moves on to the next candidate,
            // including the client timeout, which also surfaces as OperationCanceledException.
            try
            {
                // Only the status matters, so the body is never buffered. Candidates are tried in
                // order, plain HTTP first.
                using var resp = await Http.GetAsync(candidate + "ScannerCapabilities",
                    HttpCompletionOption.ResponseHeadersRead, ct);
                if (resp.IsSuccessStatusCode) return new Uri(candidate);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* wrong port / no eSCL — try the next one */ }
        }
        return null;
    }

    private static async Task<(string Version, bool HasAdf, int MaxWidth, int MaxHeight)> CapsAsync(
        Uri baseUri, CancellationToken ct)
    {
        var version = "2.6";
        var hasAdf = false;
        // The defaults are in three-hundredths of an inch: 2550/300 = 8.5 in wide, 3508/300 ≈
        // 11.69 in tall.
        int maxW = 2550, maxH = 3508;
        try
        {
            var xml = await Http.GetStringAsync(new Uri(baseUri, "ScannerCapabilities"), ct);
            var doc = XDocument.Parse(xml);
            version = (string?)doc.Root?.Element(Pwg + "Version") ?? version;
            var adf = doc.Descendants(Scan + "Adf").FirstOrDefault();
            hasAdf = adf != null;
            // With an ADF present, the feeder's limits win over the platen's.
            var source = adf ?? doc.Descendants(Scan + "Platen").FirstOrDefault();
            var mw = source?.Descendants(Scan + "MaxWidth").FirstOrDefault();
            var mh = source?.Descendants(Scan + "MaxHeight").FirstOrDefault();
            // Both sizes must be positive or both defaults stay. A non-numeric value throws into
            // the catch, but anything read before the throw (version, hasAdf) is kept.
            if ((int?)mw is > 0 && (int?)mh is > 0) { maxW = (int)mw!; maxH = (int)mh!; }
        }
        catch { /* keep defaults */ }
        return (version, hasAdf, maxW, maxH);
    }

    // The platen's physical size from the capabilities, or the defaults when
    // they can't be read.
    private static async Task<(int MaxWidth, int MaxHeight)> PlatenRegionAsync(
        Uri baseUri, CancellationToken ct)
    {
        try
        {
            string xml = await Http.GetStringAsync(new Uri(baseUri, "ScannerCapabilities"), ct);
            var platen = XDocument.Parse(xml).Descendants(Scan + "Platen").FirstOrDefault();
            var mw = (int?)platen?.Descendants(Scan + "MaxWidth").FirstOrDefault();
            var mh = (int?)platen?.Descendants(Scan + "MaxHeight").FirstOrDefault();
            if (mw is > 0 && mh is > 0) return (mw.Value, mh.Value);
        }
        catch { }
        return (2550, 3508);
    }

    // Live verdict, not just the advertised capability: AdfState
    // (ScannerAdfLoaded) tells whether media is in the feeder. Only worth its
    // round-trip when the caps already claim an ADF exists.
    private static async Task<bool> AdfLoadedAsync(Uri baseUri, CancellationToken ct)
    {
        try
        {
            var xml = await Http.GetStringAsync(new Uri(baseUri, "ScannerStatus"), ct);
            var state = XDocument.Parse(xml).Descendants(Scan + "AdfState").FirstOrDefault();
            return string.Equals(state?.Value.Trim(), "ScannerAdfLoaded", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // Runs a job to completion, yielding each page as JPEG bytes + pixel
    // dims as it arrives.
    public static async IAsyncEnumerable<(int Seq, byte[] Jpeg, int Width, int Height)> ScanAsync(
        string host, int dpi, bool duplex,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var baseUri = await ResolveBaseAsync(host, ct)
            ?? throw new InvalidOperationException($"No reachable eSCL endpoint on {host} (tried http 80/8080, https 443).");

        var (version, hasAdf, capsMaxW, capsMaxH) = await CapsAsync(baseUri, ct);
        // Status is only fetched when an ADF is advertised. An empty feeder or an unreadable
        // status falls back to the platen.
        var forFeeder = hasAdf && await AdfLoadedAsync(baseUri, ct);
        // Feeder: the region the capabilities report for the ADF. Platen: the
        // platen's own maximum.
        var (maxW, maxH) = forFeeder ? (capsMaxW, capsMaxH) : await PlatenRegionAsync(baseUri, ct);
        // Any non-positive dpi becomes 300.
        int effDpi = dpi > 0 ? dpi : 300;

        // Region values go in unconverted because the units are three-hundredths of an inch. A
        // null child (the Duplex element when not feeding) is skipped by XElement.
        var doc = new XDocument(new XElement(Scan + "ScanSettings",
            new XAttribute(XNamespace.Xmlns + "scan", Scan),
            new XAttribute(XNamespace.Xmlns + "pwg", Pwg),
            new XElement(Pwg + "Version", version),
            new XElement(Pwg + "ScanRegions", new XElement(Pwg + "ScanRegion",
                new XElement(Pwg + "ContentRegionUnits", "escl:ThreeHundredthsOfInches"),
                new XElement(Pwg + "Height", maxH),
                new XElement(Pwg + "Width", maxW),
                new XElement(Pwg + "XOffset", 0),
                new XElement(Pwg + "YOffset", 0))),
            new XElement(Pwg + "DocumentFormat", "image/jpeg"),
            new XElement(Scan + "DocumentFormatExt", "image/jpeg"),
            new XElement(Pwg + "InputSource", forFeeder ? "Feeder" : "Platen"),
            (duplex && forFeeder) ? new XElement(Scan + "Duplex", "true") : null,
            new XElement(Scan + "XResolution", effDpi),
            new XElement(Scan + "YResolution", effDpi),
            new XElement(Scan + "ColorMode", "RGB24")));
        // XDocument.ToString omits the declaration, so it is prepended by hand.
        string xml = @"<?xml version=""1.0"" encoding=""UTF-8""?>" + doc.ToString(SaveOptions.DisableFormatting);

        using var content = new ByteArrayContent(Encoding.UTF8.GetBytes(xml));
        content.Headers.TryAddWithoutValidation("Content-Type", "text/xml");
        using var resp = await Http.PostAsync(new Uri(baseUri, "ScanJobs"), content, ct);
        // Only 201 counts as accepted. Any other status, 200 included, is reported as a rejection.
        if (resp.StatusCode != HttpStatusCode.Created)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"Scanner rejected the scan job ({(int)resp.StatusCode}): {Truncate(body)}");
        }

        // Job location arrives as an absolute URI here; keep it relative-safe
        // anyway in case a firmware ever sends a path.
        var loc = resp.Headers.Location ?? throw new InvalidOperationException("Scanner accepted the job but sent no job URL.");
        var jobUri = loc.IsAbsoluteUri ? loc : new Uri(baseUri, loc);
        // The trailing slash is trimmed so appending "/NextDocument" cannot produce a double
        // slash.
        string jobBase = jobUri.ToString().TrimEnd('/');

        int seq = 0;
        int consecutive503 = 0;
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                using var next = await Http.GetAsync(new Uri(jobBase + "/NextDocument"),
                    HttpCompletionOption.ResponseHeadersRead, ct);

                // 404/410 = job record already closed: the page set is
                // complete, not an error.
                if (next.StatusCode == HttpStatusCode.NotFound || next.StatusCode == HttpStatusCode.Gone) break;

                // 503 = the scanner is still scanning the next page, not a
                // failure. Bounded so a genuine hang can't loop forever.
                if (next.StatusCode == HttpStatusCode.ServiceUnavailable && consecutive503++ < 20)
                {
                    // The post-increment lets 20 consecutive 503s wait a second each. The 21st
                    // falls through to EnsureSuccessStatusCode and throws. Because of the
                    // short-circuit, the counter only moves on a 503.
                    await Task.Delay(1000, ct);
                    continue;
                }
                next.EnsureSuccessStatusCode();
                // The count resets after every page that arrives, so the 20-second bound applies
                // to each page rather than to the whole job.
                consecutive503 = 0;

                var jpeg = await next.Content.ReadAsByteArrayAsync(ct);
                // An empty body is treated as the end of the page set.
                if (jpeg.Length == 0) break;
                // Only the header is read for dimensions. A body that isn't a recognisable image
                // throws here.
                var info = Image.Identify(jpeg);
                yield return (++seq, jpeg, info.Width, info.Height);
            }
        }
        finally
        {
            // DELETE closes the eSCL job record, or the printer keeps it
            // "processing" and rejects the next scan. Best effort: it can also
            // "fail" legitimately when the job auto-closed.
            try
            {
                // CancellationToken.None lets the DELETE still go out when the caller cancelled or
                // stopped enumerating early. WaitAsync only stops waiting after 3 s instead of the
                // client's 120 s.
                using var del = await Http.DeleteAsync(new Uri(jobBase), CancellationToken.None)
                    .WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch { }
        }
        // This is reached only when the loop ends by break. An exception or an early dispose by
        // the consumer skips it.
        if (seq == 0)
            throw new InvalidOperationException(forFeeder
                ? "The scanner returned no pages — is the feeder empty? (Load the cards and scan again.)"
                : "The scanner returned no pages.");
    }

    private static string Truncate(string s) => s.Length <= 160 ? s : s[..160] + "…";
}
