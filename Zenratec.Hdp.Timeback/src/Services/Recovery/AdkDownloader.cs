/*
 * Downloads the installer for the Windows ADK or its WinPE add-on into a chosen directory and
 * returns the saved file's path. The download link id comes from one of two fixed lists, chosen by
 * whether the running OS is at least WindowsVersions.V24H2.
 */
using Zenratec.Hdp.Timeback.Exceptions;
using Zenratec.Hdp.Timeback.Utils.Windows;

namespace Zenratec.Hdp.Timeback.Services.Recovery;

internal class AdkDownloader
{
    private readonly string workingDir;

    /// <summary>
    /// Creates the download directory if it is missing, so later File.Create calls never fail for
    /// lack of a folder.
    /// </summary>
    public AdkDownloader(string downloadDir)
    {
        if (!Directory.Exists(downloadDir))
        {
            Directory.CreateDirectory(downloadDir);
        }

        workingDir = downloadDir;
    }

    public string Download(string component)
    {
        // GetUrl runs first, so an unknown component throws before any existing file is deleted.
        var url = GetUrl(component);
        var install = Path.Combine(workingDir, component + "_setup.exe");
        if (File.Exists(install))
        {
            File.Delete(install);
        }

        using HttpClient client = new();
        using Stream stream = client.GetStreamAsync(url).Result;
        using FileStream file = File.Create(install);

        stream.CopyTo(file);

        return install;
    }

    private string GetUrl(string component)
    {
        // The index picks the same position in either id list. For example, "win_pe" gives 1,
        // which selects the second id of the chosen list.
        int index = component switch
        {
            "win_adk" => 0,
            "win_pe" => 1,
            _ => throw new ArgumentException(component)
        };

        string[] latestIds = { "2289980", "2289981" };
        string[] legacyIds = { "2120254", "2120253" };

        var ids = OperatingSystem.Version >= WindowsVersions.V24H2
                  ? latestIds
                  : legacyIds;

        return "https://go.microsoft.com/fwlink/?linkid=" + ids[index];
    }
}
