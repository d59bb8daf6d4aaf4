/*
 * Reports whether the Windows ADK and its WinPE add-on are installed at a recent enough version.
 * It reads the kits root from the registry, then checks the product version of one known file from
 * each kit. A missing registry value yields a default WinAdkStatus, and each kit is judged on its
 * own.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Zenratec.Hdp.Timeback.Globals;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils.Windows;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Zenratec.Hdp.Timeback.Services.Recovery;

internal class AdkStatusChecker
{
    public WinAdkStatus GetAdkStatus()
    {
        var value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows Kits\Installed Roots", "KitsRoot10", null);
        if (value is null)
        {
            return new WinAdkStatus();
        }
        
        var adkPath = Path.Combine((string)value, "Assessment and Deployment Kit");
        var pePath = Path.Combine(adkPath, "Windows Preinstallation Environment");

        return new WinAdkStatus
        {
            WinAdk = CheckVersion(adkPath + @"\Deployment Tools\amd64\DISM\dism.exe"),
            WinPe = CheckVersion(pePath + @"\amd64\Media\Boot\Resources\bootres.dll")
        };
    }

    private bool CheckVersion(string fileName)
    {
        try
        {
            // A null or unparsable ProductVersion throws here and ends in the general catch, which
            // logs a warning and returns false.
            Version version = new(FileVersionInfo.GetVersionInfo(fileName).ProductVersion!);

            // The minimum depends on the running OS. On V24H2 or later, a file at 10.0.22621.1
            // fails, while before V24H2 it passes because it is at least 10.0.19041.1.
            if (OperatingSystem.Version >= WindowsVersions.V24H2)
            {
                return version >= new Version("10.0.26100.2454");
            }
            
            return version >= new Version("10.0.19041.1");
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (Exception e)
        {
            Application.GetLogger<AdkStatusChecker>().LogWarning(e, $"Failed to get the version of {fileName}.\n");
            return false;
        }
    }
}
