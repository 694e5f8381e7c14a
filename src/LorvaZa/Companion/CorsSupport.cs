using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LorvaZa.Companion;

/// <summary>
/// Permissive CORS middleware. The unauthenticated loopback server allows any origin
/// because the calling webview's origin is unpredictable.
/// </summary>
static class CorsSupport
{
    public static IApplicationBuilder UseLorvaZaCors(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            // With no Origin header the wildcard is sent; otherwise the caller's own origin is
            // echoed back, so any origin is accepted.
            var origin = context.Request.Headers["Origin"].FirstOrDefault();
            context.Response.Headers["Access-Control-Allow-Origin"] =
                string.IsNullOrEmpty(origin) ? "*" : origin;
            context.Response.Headers["Access-Control-Allow-Headers"] = "content-type";
            context.Response.Headers["Access-Control-Allow-Methods"] = "GET,POST,OPTIONS";
            // Appended rather than set so an existing Vary value is kept; caches must key on
            // Origin because the allow-origin value above echoes it.
            context.Response.Headers.Append("Vary", "Origin");

            // Every OPTIONS request is answered here with 200 and never reaches the mapped
            // endpoints.
            if (HttpMethods.IsOptions(context.Request.Method))
            {
                // Chrome's Private Network Access: a secure (https) page preflights loopback
                // requests and only permits them with this explicit grant header.
                var pna = context.Request.Headers["Access-Control-Request-Private-Network"].FirstOrDefault();
                if (string.Equals(pna, "true", StringComparison.OrdinalIgnoreCase))
                    context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                context.Response.StatusCode = StatusCodes.Status200OK;
                return;
            }
            await next();
        });
}
