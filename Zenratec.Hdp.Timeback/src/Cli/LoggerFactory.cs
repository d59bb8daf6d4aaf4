/*
 * Builds a Serilog console logger at the lowest level, printing only the message and any
 * exception, and returns it as a Microsoft ILogger<T>.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

namespace Zenratec.Hdp.Timeback.Cli;

static class LoggerFactory
{
    public static ILogger<T> CreateLogger<T>()
    {
        // Each call builds a new Serilog logger and factory, and nothing is cached.
        var serilogLogger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.Console(outputTemplate: "{Message:lj}{Exception}{NewLine}")
            .CreateLogger();
        return new SerilogLoggerFactory(serilogLogger).CreateLogger<T>();
    }
}
