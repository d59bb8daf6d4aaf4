/*
 * Helpers for the agent installation. They find the agent DLL and read its version, raise log
 * levels in the registry, delete program and data directories with retries, and hand a JSON ticket
 * to another process over a local named pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Microsoft.Win32;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal static class HdpAgentUtils
{
    private static readonly ILogger logger = LoggerFactory.GetLogger();

    public static string ProgramDir { get; } = Path.Combine(
        Environment.GetEnvironmentVariable("SystemDrive") + @"\", "Program Files", "ZENRATEC", "HDP", "Agent");

    /// <summary>
    /// Returns version 0.0 when the DLL is absent, so any real remote version compares as newer.
    /// </summary>
    public static Version GetVersion()
    {
        var file = ProgramDir + "\\Zenratec.Hdp.Agent.dll";
        return !File.Exists(file)
            ? new Version()
            : new Version(FileVersionInfo.GetVersionInfo(file).FileVersion);
    }

    /// <summary>
    /// Set SoftwareManager and Agent log level to debug.
    /// </summary>
    public static void EnableDebugLogs()
    {
        // The 64-bit view is opened explicitly so keys land in the native hive even when the
        // calling process is 32-bit.
        using var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        foreach (var parent in new[] { "Agent", "SoftwareManager" })
        {
            var key = $"SOFTWARE\\ZENRATEC\\HDP\\{parent}";
            using var subKey = rootKey.OpenSubKey(key, true) ?? rootKey.CreateSubKey(key, true);
            // Writes DWORD 4 to LogLevel under both keys, creating either key when it is missing.
            subKey.SetValue("LogLevel", 4, RegistryValueKind.DWord);
        }
    }

    public static void RemoveProgramFiles()
    {
        RemoveDirectory(ProgramDir);
    }

    /// <summary>
    /// Remove hdp-agent logs and configuration.
    /// </summary>
    public static void RemoveProgramData()
    {
        foreach (var parent in new[] { "Agent", "SoftwareManager" })
        {
            var path = Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "ZENRATEC", "HDP", parent);
            RemoveDirectory(path);
        }
    }

    private static void RemoveDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        // Up to ten attempts 500 ms apart, about five seconds in total, before an exception is
        // thrown.
        const int retryCount = 10;
        for (var i = 0; i < retryCount; i++)
        {
            try
            {
                logger.Info($"Delete {path}.");
                Directory.Delete(path, true);
                return;
            }
            catch (Exception e)
            {
                // o7t-13633: Remove directory may failed because of antivirus.
                logger.Warning(e.Message);
                Thread.Sleep(500);
            }
        }

        throw new Exception($"Failed to remove {path}.");
    }

    public static void WriteTicket(string content)
    {
        // Connect throws if the pipe server does not accept within 30 seconds. Disposing the
        // writer flushes the content into the pipe.
        using var client = new NamedPipeClientStream(".", "Zenratec.Hdp.SoftwareManager", PipeDirection.Out);
        client.Connect(TimeSpan.FromSeconds(30));
        using var writer = new StreamWriter(client);
        writer.Write(content);
    }
}
