/*
 * Launches UpdateManager from a fresh temporary copy of its folder, and finds such copies among
 * running processes by the temp directory prefix in their executable path.
 */
using System.Diagnostics;
using System.Reflection;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Services.System;

internal class RunUpdateManagerHelper
{
    private const string ProcessName = "UpdateManager";
    private const string TempDirPrefix = "HDP-UpdateManager-";

    public static int GetProcessId()
    {
        // Only processes whose main module path contains the prefix count, so an UpdateManager
        // started from its own folder is ignored. A return of -1 means none was found.
        foreach (var p in Process.GetProcessesByName(ProcessName))
            if (p.MainModule!.FileName.Contains(TempDirPrefix))
                return p.Id;

        return -1;
    }

    public int Run(string args)
    {
        var execDir = CopyProgramFolder();
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(execDir, "UpdateManager.exe"),
                Arguments = args,
                UseShellExecute = true,
                CreateNoWindow = true
            }
        };
        
        process.Start();
        // Disposing the Process object at the end of the method only releases the handle, and the
        // started process keeps running.
        return process.Id;
    }

    /// <summary>
    /// Copy the program folder to a temp location and execute.
    /// </summary>
    /// <returns>Path of the copied folder.</returns>
    private string CopyProgramFolder()
    {
        // The source is the UpdateManager folder that sits beside the directory holding this
        // assembly, found by going up two levels from the assembly file.
        var srcDir = Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location)!.Parent!.FullName,
            ProcessName);
        var tempDir = Directory.CreateTempSubdirectory(TempDirPrefix).FullName;

        FileUtils.CopyDirectory(srcDir, tempDir);
        return tempDir;
    }
}
