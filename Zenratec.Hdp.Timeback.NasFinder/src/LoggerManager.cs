/*
 * Builds one Serilog logger, set up once, that writes each message to the console and to a
 * size-rolled file under ProgramData, and returns that same instance to every caller.
 */
using Serilog;
using System;
using System.IO;
using Serilog.Configuration;


namespace Zenratec.Hdp.Timeback.NasFinder
{
    static class LoggerManager
    {
        static readonly ILogger logger;

        static LoggerManager()
        {
            // If ProgramData is unset, Path.Combine receives null and throws, so the class fails
            // to initialize.
            string logFilePath = Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), @"ZENRATEC\HDP\Timeback\Agent\logs\nas_finder.log");
            string outputTemplate = @"{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{Exception}{NewLine}";

            // 10485760 bytes is 10 MiB; past that a new file starts, and only three files are
            // kept.
            LoggerConfiguration loggerConfig = new LoggerConfiguration()
             .WriteTo.Console(outputTemplate: outputTemplate)
             .WriteTo.File(logFilePath,
             outputTemplate: outputTemplate,
             fileSizeLimitBytes: 10485760,
             rollOnFileSizeLimit: true,
             retainedFileCountLimit: 3)
            .MinimumLevel.Information();

            logger = loggerConfig.CreateLogger();
        }

        public static ILogger GetLogger()
        {
            return logger;
        }
    }
}
