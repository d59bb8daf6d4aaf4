/*
 * Returns the product version of a plugin DLL under Program Files on the system drive as JSON, for
 * example {"version":"1.2.3"}, or {"version":null} when the file is missing.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal class GetPluginVersion : IMethod
{
    private const string TimebackPluginFile =
        @"Program Files\ZENRATEC\HDP\Bareos\Plugins\hdp\timeback\hdp-fd-plugin-timeback.dll";

    private static readonly ILogger logger = LoggerFactory.GetLogger();

    public string Invoke(string args)
    {
        var version = GetVersion();
        return JsonSerializer.Serialize(new
        {
            version
        });
    }

    private string GetVersion()
    {
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
        // A drive value such as "C:" needs a trailing backslash, otherwise Path.Combine yields a
        // drive-relative path like "C:Program Files\...".
        var pluginFile = Path.Combine(systemDrive + @"\", TimebackPluginFile);
        if (!File.Exists(pluginFile))
        {
            logger.Warning("Dumper does not exist.");
            return null;
        }

        var info = FileVersionInfo.GetVersionInfo(pluginFile);
        return info.ProductVersion;
    }
}
