/*
 * Helpers around the agent installation: the fixed program directory, the installed DLL's file
 * version, registry log levels for Agent and SoftwareManager, retried deletion of program and data
 * directories, and writing text to the SoftwareManager named pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Microsoft.Win32;
using Zenratec.Hdp.Logging;

namespace Zenratec.Hdp.Timeback.ExtensionMethods.HdpAgent;

internal static class HdpAgentUtils
{
    private static ILogger logger = LoggerFactory.GetLogger();

    /// <summary>
    /// Built from the SystemDrive variable; for example, "C:" gives C:\Program
    /// Files\ZENRATEC\HDP\Agent.
    /// </summary>
    public static string ProgramDir { get; } = Path.Combine(Environment.GetEnvironmentVariable("SystemDrive") + @"\", @"Program Files\ZENRATEC\HDP\Agent");

    public static Version GetVersion()
    {
        var path = ProgramDir + @"\Zenratec.Hdp.Agent.dll";
        if (!File.Exists(path))
        {
            // A missing DLL yields version 0.0, which compares lower than any real file version.
            return new Version();
        }
        // Throws if FileVersion is null or cannot be parsed as a version.
        return new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion!);
    }

    public static void EnableDebugLogs()
    {
        using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        foreach (var app in new[] { "Agent", "SoftwareManager" })
        {
            var subKeyName = $@"SOFTWARE\ZENRATEC\HDP\{app}";
            // The key is created when it does not exist, so this also works before the programs
            // have written their own settings.
            using var key = localMachine.OpenSubKey(subKeyName, true) ?? localMachine.CreateSubKey(subKeyName, true);
            key.SetValue("LogLevel", 4, RegistryValueKind.DWord);
        }
    }

    public static void RemoveProgramFiles()
    {
        RemoveDirectory(ProgramDir);
    }

    public static void RemoveProgramData()
    {
        foreach (var app in new[] { "Agent", "SoftwareManager" })
        {
            RemoveDirectory(Path.Combine(Environment.GetEnvironmentVariable("ProgramData")!, @"ZENRATEC\HDP\" + app));
        }
    }

    private static void RemoveDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }
        // Up to 10 attempts, 500 ms apart, to ride out transient delete failures; if every attempt
        // fails, a plain Exception is thrown.
        for (var i = 0; i < 10; i++)
        {
            try
            {
                logger.Info($"Delete {path}.");
                Directory.Delete(path, true);
                return;
            }
            catch (Exception e)
            {
                logger.Warning(e.Message);
                Thread.Sleep(500);
            }
        }
        throw new Exception($"Failed to remove {path}.");
    }

    public static void WriteTicket(string content)
    {
        using var pipeClient = new NamedPipeClientStream(
            ".", "Zenratec.Hdp.SoftwareManager", PipeDirection.Out);
        // Throws a TimeoutException if no pipe server accepts the connection within 30 seconds.
        pipeClient.Connect(TimeSpan.FromSeconds(30));

        // The writer is disposed before the pipe client, so its buffered text is flushed into the
        // pipe before the pipe closes.
        using var sw = new StreamWriter(pipeClient);
        sw.Write(content);
    }
}
