namespace ModbusDatalogger.Server.Services;

/// <summary>Browser hardening headers, with a content policy that lets Blazor WebAssembly run.</summary>
public sealed class SecurityHeadersMiddleware(RequestDelegate next)
{
    private const string Csp = "default-src 'self'; script-src 'self' 'wasm-unsafe-eval' 'unsafe-inline'; " +
        "style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; font-src 'self' data:; " +
        "connect-src 'self' ws: wss:; worker-src 'self' blob:; frame-ancestors 'none'; base-uri 'self'; form-action 'self'";

    public Task InvokeAsync(HttpContext context)
    {
        var h = context.Response.Headers;
        h["X-Content-Type-Options"] = "nosniff";
        h["X-Frame-Options"] = "DENY";
        h["Referrer-Policy"] = "no-referrer";
        if (!context.Request.Path.StartsWithSegments("/api/docs")) h["Content-Security-Policy"] = Csp;
        return next(context);
    }
}
