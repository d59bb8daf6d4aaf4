using Microsoft.Win32;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils.Windows;

namespace Zenratec.Hdp.Timeback.Utils;

public static class InfoUtil
{
    /// <summary>
    /// The agent's version and build date, with the installed application's version and product.
    /// With <paramref name="withBuildDate"/> the full version and build time are given, otherwise
    /// "major.minor.build" and the build day.
    /// </summary>
    public static VersionInfo GetVersionInfo(bool withBuildDate)
    {
        var info = new TimebackInfoBuilder().AddVersionInfo(withBuildDate).Build();
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENRATEC\HDP\TimeBack\Agent");
        return new VersionInfo
        {
            Version = info.Version,
            BuildDate = info.BuildDate,
            // A missing key or value yields "?", as for the BMR version.
            AppVersion = (string)(key?.GetValue("AppVersion") ?? "?"),
            AppProduct = (string)(key?.GetValue("AppProduct") ?? "?"),
        };
    }

    public static string GetDeviceName()
    {
        return Environment.MachineName;
    }

    /// <summary>
    /// The caption of the operating system, e.g. "Microsoft Windows 11 Pro".
    /// </summary>
    public static string GetOsName()
    {
        var os = Wmi.Invoke("SELECT Caption FROM Win32_OperatingSystem");
        return (string)os[0]["Caption"];
    }
}
