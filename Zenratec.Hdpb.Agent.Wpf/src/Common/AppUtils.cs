/*
 * Reads the application's version and build date once per process and caches them in a static
 * field, so later calls skip the assembly and file lookups. The record formats them for display.
 */
using System.IO;
using System.Reflection;

namespace Zenratec.Hdpb.Agent.Wpf.Common;
public class AppUtils
{
    private static AppVersion? appVersion = null;

    /// <summary>
    /// Read and return the Version and BuildDate of the app.
    /// </summary>
    /// <returns>AppVersion Record</returns>
    public static AppVersion GetAppVersion()
    {
        if (appVersion is not null)
            return appVersion;

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // The executable's last-write time is used as the build date. If the Taipei zone is not
        // found on this system, the local time is kept.
        var buildDate = File.GetLastWriteTime(Environment.ProcessPath!);

        // Convert to correct timezone.
        if (TimeZoneInfo.TryFindSystemTimeZoneById("Taipei Standard Time", out TimeZoneInfo? timeZone))
            buildDate = TimeZoneInfo.ConvertTime(buildDate, timeZone);

        return appVersion = new AppVersion(version!, buildDate);
    }
}

public record AppVersion(Version Version, DateTime BuildDate)
{
    public override string ToString()
    {
        string version = $"{Version.Major}.{Version.Minor}.{Version.Build}";
        string buildDate = BuildDate.ToString("yyyy/MM/dd");

        return $"{version} ({buildDate})";
    }
}
