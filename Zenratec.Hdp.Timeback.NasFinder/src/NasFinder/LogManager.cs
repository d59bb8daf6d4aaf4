/*
 * Builds one Serilog logger when the type is first used and returns that same instance to every
 * caller. It writes to the console and to a file under ProgramData, with the level taken from a
 * registry value.
 */
using Microsoft.Win32;
using Serilog;

namespace Zenratec.Hdp.Timeback.NasFinder;

internal static class LogManager
{
    private static readonly ILogger logger;

    static LogManager()
    {
        var programData = Environment.GetEnvironmentVariable("ProgramData");
        var logPath = Path.Combine(programData, @"ZENRATEC\HDP\Timeback\Agent\logs\nas_finder.log");

        var template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}";
        // The file rolls at 10 MiB (10 * 1024 * 1024 = 10,485,760 bytes), never by time, and at
        // most three files are kept.
        var config = new LoggerConfiguration()
            .WriteTo.Console(outputTemplate: template)
            .WriteTo.File(
                path: logPath,
                outputTemplate: template,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollingInterval: RollingInterval.Infinite,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 3
            );

        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENRATEC\HDP\TimeBack\Agent"))
        {
            // A missing key or a value that is not an int gives null, and null >= 4 is false, so
            // the level falls back to Information; 4 or more selects Debug.
            var logLevel = key?.GetValue("LogLevel", 0) as int?;
            if (logLevel >= 0x04)
            {
                config.MinimumLevel.Debug();
            }
            else
            {
                config.MinimumLevel.Information();
            }

            logger = config.CreateLogger();
        }
    }

    public static ILogger GetLogger()
    {
        return logger;
    }
}
