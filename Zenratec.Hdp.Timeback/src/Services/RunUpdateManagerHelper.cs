/*
 * Starts UpdateManager from a fresh copy of its program folder in a temp directory, and later
 * finds such a running copy. The temp directory prefix ties the two together: Run creates folders
 * with it, and GetProcessId only matches processes whose executable path contains it.
 */
using Zenratec.Hdp.Timeback.Utils;
using System.Diagnostics;
using System.Reflection;

namespace Zenratec.Hdp.Timeback.Services;

internal class RunUpdateManagerHelper
{
    private const string ProcessName = "UpdateManager";
    private const string TempDirPrefix = "HDP-UpdateManager-";

    public static int GetProcessId()
    {
        foreach (var item in Process.GetProcessesByName(ProcessName))
        {
            // The prefix test skips an UpdateManager running from its installed folder; -1 is
            // returned when no temp copy is running.
            if (item.MainModule!.FileName.Contains(TempDirPrefix))
            {
                return item.Id;
            }
        }

        return -1;
    }

    public int Run(string args)
    {
        var programFolder = CopyProgramFolder();
        var info = new ProcessStartInfo
        {
            FileName = Path.Combine(programFolder, "UpdateManager.exe"),
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = new Process
        {
            StartInfo = info
        };
        process.Start();

        return process.Id;
    }

    private string CopyProgramFolder()
    {
        var assemblyFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
        // The source is a sibling of the assembly's folder: for an assembly in C:\App\Agent, it is
        // C:\App\UpdateManager.
        var sourceFolder = Path.Combine(Directory.GetParent(assemblyFile.FullName)!.Parent!.FullName, ProcessName);
        var path = Directory.CreateTempSubdirectory(TempDirPrefix).FullName;

        FileUtils.CopyDirectory(sourceFolder, path);

        return path;
    }
}
