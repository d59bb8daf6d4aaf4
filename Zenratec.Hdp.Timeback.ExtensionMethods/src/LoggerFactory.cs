/*
 * Every caller of GetLogger gets the same logger, built once when the class is first used, and
 * levelSwitch sets its minimum level at runtime.
 */
using Serilog;
using Serilog.Core;
using Zenratec.Hdp.Timeback.Common;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

/// <summary>
/// The logger of the extension methods: a <see cref="DefaultLogger"/> writing to
/// extension_methods.log, at the level that <see cref="Context.SetLogLevel"/> sets.
/// </summary>
internal static class LoggerFactory
{
    private static readonly LoggingLevelSwitch levelSwitch = new(LogLevel.Information);

    /// <summary>
    /// Each file rolls over at 10 MiB (10 × 1024 × 1024 = 10,485,760 bytes), and Serilog keeps at
    /// most three files, the current one included.
    /// </summary>
    private static readonly ILogger logger = new DefaultLogger(new LoggerConfiguration()
        .MinimumLevel.ControlledBy(levelSwitch)
        .WriteTo.File(
            path: Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), @"ZENRATEC\HDP\Timeback\Agent\logs\extension_methods.log"),
            fileSizeLimitBytes: 10L * 1024 * 1024,
            rollOnFileSizeLimit: true,
            retainedFileCountLimit: 3,
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
        .CreateLogger());

    /// <summary>
    /// A new value applies from the next log call, because the logger checks the switch each time.
    /// </summary>
    public static LogLevel LogLevel
    {
        get => levelSwitch.MinimumLevel;
        set => levelSwitch.MinimumLevel = value;
    }

    public static ILogger GetLogger() => logger;
}
