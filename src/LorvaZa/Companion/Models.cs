/*
 * Immutable records for the JSON messages: a health check, a device list, a scan request and the
 * events streamed back. Each property carries an explicit JsonPropertyName, so its wire name stays
 * fixed whatever naming policy the serializer options apply.
 */
using System.Text.Json.Serialization;

namespace LorvaZa.Companion;

public sealed record HealthResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("fake")] bool Fake);

public sealed record DeviceInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("driver")] string Driver);

/// <summary>
/// The list is wrapped in an object under "devices" rather than sent as a bare JSON array.
/// </summary>
public sealed record DevicesResponse(
    [property: JsonPropertyName("devices")] IReadOnlyList<DeviceInfo> Devices);

public sealed record ScanRequest(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("dpi")] int Dpi,
    [property: JsonPropertyName("duplex")] bool Duplex);

/// <summary>
/// JpegBase64 carries the image bytes as Base64 text, because JSON has no binary value type.
/// </summary>
public sealed record PageEvent(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("jpegBase64")] string JpegBase64,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height);

public sealed record ErrorEvent(
    [property: JsonPropertyName("message")] string Message);

public sealed record DoneEvent(
    [property: JsonPropertyName("pages")] int Pages);
