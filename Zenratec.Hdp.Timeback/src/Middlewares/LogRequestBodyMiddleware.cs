using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Zenratec.Hdp.Timeback.Middlewares;

/// <summary>
/// Logs each request's method, path and body at debug level, then passes the request on with its
/// body rewound.
/// </summary>
public class LogRequestBodyMiddleware(RequestDelegate next, ILogger<LogRequestBodyMiddleware> logger)
{
    public async Task InvokeAsync(HttpContext context)
    {
        if (logger.IsEnabled(LogLevel.Debug))
        {
            context.Request.EnableBuffering();
            using var reader = new StreamReader(context.Request.Body, leaveOpen: true);
            var body = await reader.ReadToEndAsync();
            context.Request.Body.Position = 0;
            logger.LogDebug($"{context.Request.Method} {context.Request.Path}: {body}");
        }

        await next(context);
    }
}

public static class MiddlewareExtensions
{
    public static IApplicationBuilder UseCustomMiddleware<T>(this IApplicationBuilder app)
    {
        return app.UseMiddleware<T>();
    }
}
