using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace LorvaZa.Companion;

/// <summary>
/// Writes one Server-Sent Event and flushes it, so each page reaches the page as soon as it is scanned.
/// </summary>
internal static class SseWriter
{
    public static async Task WriteEventAsync<T>(HttpResponse response, string eventName, T payload, CancellationToken ct)
    {
        var data = JsonSerializer.Serialize(payload, Json.Options);
        await response.WriteAsync($"event: {eventName}\ndata: {data}\n\n", ct);
        await response.Body.FlushAsync(ct);
    }
}
