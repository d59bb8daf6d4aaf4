/*
 * Holds one shared Serilog logger, built once by the static initializer. It writes Information and
 * above to the console and to a rolling file.
 */
using Serilog;

namespace Zenratec.Hdp.Timeback
{
    internal static class LoggerFactory
    {
        /// <summary>
        /// The log file sits under the ProgramData folder and rolls at 1 MiB, with at most two
        /// files kept. If ProgramData is unset, Path.Combine gets null and type initialization
        /// fails.
        /// </summary>
        static readonly ILogger logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console(
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{Exception}{NewLine}"
            )
            .WriteTo.File(
                path: Path.Combine(Environment.GetEnvironmentVariable("ProgramData")!, "ZENRATEC", "HDP", "Timeback", "Agent", "logs", "update.log"),
                fileSizeLimitBytes: 1024 * 1024,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 2,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{Exception}{NewLine}"
            )
            .CreateLogger();

        public static ILogger GetLogger()
        {
            return logger;
        }
    }
}
