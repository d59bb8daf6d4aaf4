/*
 * Builds one Serilog logger, wrapped in DefaultLogger, in the static initializer, and hands that
 * same instance to every caller. Because it reads App.Config.IsDebug, the config must be loadable
 * before any class with a static logger field initializes.
 */
using Serilog;

namespace Zenratec.Hdpb.Agent.Wpf.Common;

public static class LogManager
{
    private static ILogger logger = CreateLogger();

    public static ILogger GetLogger() => logger;

    private static ILogger CreateLogger()
    {
        var config = new LoggerConfiguration();
        if (App.Config.IsDebug)
            config.MinimumLevel.Debug();
        else
            config.MinimumLevel.Information();

        var template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{Exception}{NewLine}";
        // Rolls to a new file at 10 MiB (10 * 1024 * 1024 = 10,485,760 bytes) and keeps two files,
        // capping the logs at about 20 MiB.
        config.WriteTo.File(App.GetAppDataPath(@"logs\main.log"), outputTemplate: template, rollOnFileSizeLimit: true, fileSizeLimitBytes: 10 * 1024 * 1024, retainedFileCountLimit: 2);

        return new DefaultLogger(config.CreateLogger());
    }
}
