using System;
using System.IO;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Exceptions;
using Zenratec.Hdp.Timeback.Globals;
using Zenratec.Hdp.Timeback.Services;

namespace Zenratec.Hdp.Timeback.Cli;

public class Services
{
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
        string[] extraLogPaths = null;

        if (!Zenratec.Hdp.Timeback.Globals.Application.IsBmr)
        {
            string extraLogPath = Path.Combine(Environment.GetEnvironmentVariable("AppData"), "NetBak PC Agent");
            extraLogPaths = new string[] { extraLogPath };
        }

        var service = new DebugService(Zenratec.Hdp.Timeback.Globals.Application.GetLogger<DebugService>());
        return service.CreateDebugReportAsync(extraLogPaths).Result;
    }
}
