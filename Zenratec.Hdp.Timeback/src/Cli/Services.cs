/*
 * Supplies services and loggers when WebApp.App is null, and offers static entry points that log
 * in, call the API or build a debug report. The three service singletons are built by the
 * container with console loggers from LoggerFactory. The static methods instead construct a fresh
 * service each call and get its logger through Application.GetLogger, which routes back here when
 * no web host exists.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Exceptions;
using Zenratec.Hdp.Timeback.Globals;
using Zenratec.Hdp.Timeback.Services;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Cli;

/// <summary>
/// The CLI's process runs no WebApp: Application hands out its services and loggers from here.
/// </summary>
public class Services : IApplicationDelegate
{
    internal static readonly IApplicationDelegate Delegate = new Services();

    /// <summary>
    /// Each factory runs on the first request for its interface, and that instance is then reused
    /// for the provider's lifetime.
    /// </summary>
    private readonly ServiceProvider provider = new ServiceCollection()
        .AddSingleton<IHdpProxyService>(_ => new HdpProxyService(LoggerFactory.CreateLogger<HdpProxyService>()))
        .AddSingleton<IDebugService>(_ => new DebugService(LoggerFactory.CreateLogger<DebugService>()))
        .AddSingleton<IPowerShellService>(_ => new PowerShellService(LoggerFactory.CreateLogger<PowerShellService>()))
        .BuildServiceProvider();

    /// <summary>
    /// GetRequiredService throws if T is not one of the registered types.
    /// </summary>
    public T GetService<T>() where T : notnull => provider.GetRequiredService<T>();

    public ILogger<T> GetLogger<T>() where T : notnull => LoggerFactory.CreateLogger<T>();

    public static void Login(HdpLoginRequest request)
    {
        var service = new HdpProxyService(Zenratec.Hdp.Timeback.Globals.Application.GetLogger<HdpProxyService>());
        service.Login(request);
    }

    public static HdpApiResponse InvokeApi(HdpApiRequest request)
    {
        var service = new HdpProxyService(Zenratec.Hdp.Timeback.Globals.Application.GetLogger<HdpProxyService>());
        return service.InvokeApi(request);
    }

    public static string CreateReport()
    {
        // Stays null in BMR, so the report then gets no extra log folder.
        string[] extraLogPaths = null;

        if (!Zenratec.Hdp.Timeback.Globals.Application.IsBmr)
        {
            // Path.Combine throws ArgumentNullException if the AppData variable is unset.
            string extraLogPath = Path.Combine(Environment.GetEnvironmentVariable("AppData"), "NetBak PC Agent");
            extraLogPaths = new string[] { extraLogPath };
        }

        var service = new DebugService(Zenratec.Hdp.Timeback.Globals.Application.GetLogger<DebugService>());
        // Result blocks until the report task ends, and a failure surfaces wrapped in an
        // AggregateException.
        return service.CreateDebugReportAsync(extraLogPaths).Result;
    }
}
