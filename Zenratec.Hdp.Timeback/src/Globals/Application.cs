/*
 * Gives process-wide paths and an environment check, and routes service and logger lookups to the
 * web host's container or, when WebApp.App is null, to the CLI's Services delegate.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Zenratec.Hdp.Timeback.Globals;

static class Application
{
    public static string ProgramDataFolder
    {
        get => Path.Combine(Environment.GetEnvironmentVariable("ProgramData"),
                            "ZENRATEC\\HDP\\TimeBack\\Agent");
    }

    public static bool IsBmr
    {
        // Throws if SystemDrive is unset, and is true only for exactly "X:", since string.Equals
        // compares ordinally and case-sensitively.
        get => Environment.GetEnvironmentVariable("SystemDrive").Equals("X:");
    }

    public static T GetService<T>() => WebApp.App == null ? Cli.Services.Delegate.GetService<T>()
                                                        : WebApp.App.Services.GetRequiredService<T>();

    public static ILogger<T> GetLogger<T>()
    {
        return WebApp.App == null ? Cli.Services.Delegate.GetLogger<T>()
                                  : WebApp.App.Services.GetRequiredService<ILoggerFactory>().CreateLogger<T>();
    }
}
