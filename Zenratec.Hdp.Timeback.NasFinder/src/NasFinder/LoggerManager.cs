/*
 * Builds one process-wide Serilog logger in a static constructor, sending Information and above to
 * both the console and a size-rolled file under the ProgramData folder; every caller of GetLogger
 * shares that instance.
 */
using Serilog;
using System;
using System.IO;

namespace Zenratec.Hdp.Timeback.NasFinder
{
    internal static class LoggerManager
    {
        private static readonly ILogger logger;

        static LoggerManager()
        {
            var path = Path.Combine(
                Environment.GetEnvironmentVariable("ProgramData")!,
                "ZENRATEC\\HDP\\Timeback\\Agent\\logs\\nas_finder.log"
            );

            const string outputTemplate =
                "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{Exception}{NewLine}";

            logger = new LoggerConfiguration()
                .WriteTo.Console(outputTemplate: outputTemplate)
                .WriteTo.File(
                    path,
                    outputTemplate: outputTemplate,
                    fileSizeLimitBytes: 10 * 1024 * 1024,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 3
                )
                .MinimumLevel.Information()
                .CreateLogger();
        }

        public static ILogger GetLogger() => logger;
    }
}
