/*
 * Collects a diagnostic report into a zip archive and runs trace routes. DebugService drives a
 * DebugReportBuilder whose constructor creates a temp folder holding one timestamped subfolder.
 * Each Add step writes files under that subfolder; most steps run synchronously, while the
 * PowerShell steps only queue tasks on a shared PowerShellHelper. Build must come after all Add
 * calls: it awaits the queued tasks, then zips the subfolder into a sibling of the temp folder, so
 * the archive survives Dispose, which deletes the temp folder. Small dumper classes for the
 * registry, VSS, event logs and firewall rules each write plain-text files into the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.ExtensionMethods;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Debug;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Services;

public class DebugService : IDebugService
{
    private ILogger<DebugService> logger;

    public DebugService(ILogger<DebugService> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Event log, VSS and firewall steps are skipped when Application.IsBmr is set. A non-null
    /// extraFolders replaces the default UI log folders instead of adding to them. The returned
    /// archive path outlives the builder's temp folder, and the caller owns that file.
    /// </summary>
    public async Task<string> CreateDebugReportAsync(string[] extraFolders)
    {
        using var builder = new DebugReportBuilder(logger);
        builder.AddVersionInfo().AddProgramDataLogs().AddUiLogs(extraFolders).AddBareosConfigs();

        builder.AddRegistryContent().
            AddSystemInfo().
            AddServicesInfo().
            AddDrivesInfo().
            AddProcessesInfo().
            AddNetworkInfo();

        if (!Application.IsBmr)
        {
            builder.AddEventLogs().
                AddVssInfo().
                AddFirewallInfo();
        }
        
        // Build is awaited before returning, so the builder is disposed at the end of the using
        // scope only after the archive has been written.
        return await builder.Build();
    }
    
    public TraceRouteResult TraceRoute(TraceRouteRequest request)
    {
        // The helper is disposed as soon as Start returns its result.
        using var helper = new TraceRouteHelper(request, logger);
        return helper.Start();
    }
}

/// <remarks> Always call <see cref="DebugReportBuilder.Dispose"/> after use to correctly clean up temp file. </remarks>
partial class DebugReportBuilder : IDisposable
{
    private ILogger logger;
    /// <summary>
    /// tempDir is the folder deleted on Dispose; dstDirName is its timestamped subfolder and the
    /// only content that gets zipped.
    /// </summary>
    private DirectoryInfo tempDir;
    private string dstDirName;
    /// <summary>
    /// Shared by all PowerShell-based steps so that Build can await every queued command.
    /// </summary>
    private PowerShellHelper ps = new PowerShellHelper();

    public DebugReportBuilder(ILogger logger)
    {
        this.logger = logger;
        // CreateTempSubdirectory gives a uniquely named folder under the system temp path, so
        // concurrent reports do not collide. The timestamp subfolder, precise to the second,
        // becomes the archive's root folder.
        tempDir = Directory.CreateTempSubdirectory("HDP.");
        dstDirName = tempDir.CreateSubdirectory(DateTime.Now.ToString("yyyyMMddHHmmss")).FullName;
        logger.LogInformation($"Creating a diagnostic report. Working directory: {tempDir}.");
    }

    /// <summary>
    /// Errors while deleting are logged and swallowed so disposal never throws. The zip sits beside
    /// tempDir and is not removed.
    /// </summary>
    public void Dispose()
    {
        if (tempDir.Exists)
        {
            try
            {
                tempDir.Delete(recursive: true);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Failed to delete temp directory.");
            }
        }
    }

    public async Task<string> Build()
    {
        // PowerShell steps write their output files only when these tasks finish, so zipping any
        // earlier would miss or truncate those files.
        await Task.WhenAll(ps.Tasks);

        string archivePath = $"{tempDir.FullName}.zip";

        // includeBaseDirectory keeps the timestamp folder as the single top-level entry in the
        // archive. CreateFromDirectory throws if a file already exists at the archive path.
        System.IO.Compression.ZipFile.CreateFromDirectory(
            dstDirName,
            archivePath,
            System.IO.Compression.CompressionLevel.Optimal,
            includeBaseDirectory: true);

        return archivePath;
    }

    public DebugReportBuilder AddVersionInfo()
    {
        logger.LogDebug("> Adding version info.");

        var version = InfoUtil.GetVersionInfo(withBuildDate: true);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Version: {version.Version}");
        sb.Append($"Build date: {version.BuildDate}");
        File.WriteAllText(Path.Combine(dstDirName, "version"), sb.ToString());

        return this;
    }

    public DebugReportBuilder AddProgramDataLogs()
    {
        logger.LogDebug("> Adding program data logs.");

        var srcDirName = Path.Combine(
            Environment.GetEnvironmentVariable("ProgramData")!,
            @"ZENRATEC\HDP");
        // A missing source folder is skipped by CopyDirectory, leaving no ProgramData folder in
        // the report.
        var dstSubdirName = Path.Combine(dstDirName, "ProgramData");

        CopyDirectory(srcDirName, dstSubdirName);

        return this;
    }

    /// <summary>
    /// Each folder is copied under UI. The target is named by the user part of a per-user data path
    /// matched by UiDataPathRegex, or otherwise by the path without its drive. For example
    /// D:\logs\app copies to UI\logs\app, while a bare drive such as D:\ or a relative path is
    /// logged as invalid and skipped.
    /// </summary>
    public DebugReportBuilder AddUiLogs(string[]? extraFolders)
    {
        foreach (var folder in extraFolders ?? GetDefaultUiLogFolders())
        {
            logger.LogDebug("> Adding UI logs: '" + folder + "'.");

            if (!Directory.Exists(folder))
            {
                logger.LogWarning("No such folder: " + folder);
                continue;
            }

            string subFolderName;

            // Normalising to forward slashes lets both the pattern and the drive check below
            // handle either separator.
            var folderStr = folder.Replace('\\', '/');  // replace back slash to forward slash.
            var uiDataPathMatch = UiDataPathRegex().Match(folderStr);
            if (uiDataPathMatch.Success)
            {
                subFolderName = uiDataPathMatch.Groups[1].Value;
            }
            else if (folderStr.Length > 3 && folderStr.Substring(1).StartsWith(":/"))
            {
                // A character at index 1 followed by ":/" means the path begins with a drive. The
                // length check rejects a bare root like D:/, which would give an empty subfolder
                // name.
                subFolderName = folderStr.Substring(3);  // trims drive letter and first `/`.
            }
            else
            {
                logger.LogWarning("Invalid folder: " + folder);
                continue;
            }

            var dstSubdirName = Path.Combine(dstDirName, "UI", subFolderName);
            CopyDirectory(folder, dstSubdirName);
        }

        return this;
    }

    private IEnumerable<string> GetDefaultUiLogFolders()
    {
        // Picks the per-user relative path by product: "HDP" selects the roaming path, and any
        // other value selects the local one.
        var relPath = InfoUtil.GetVersionInfo(false).AppProduct switch
        {
            "HDP" => "AppData\\Roaming\\NetBak PC Agent", // HDP Client Agent
            _ => "AppData\\Local\\ZENRATEC\\HDP for Business Agent",  // HDP Agent for Business
        };

        // Every profile folder under C:\Users is tried, and only those containing the relative
        // path are kept. The sequence is lazy and is enumerated by the foreach in AddUiLogs.
        return Directory.EnumerateDirectories(@"C:\Users")
            .Select(x => Path.Combine(x, relPath))
            .Where(Directory.Exists);
    }

    public DebugReportBuilder AddBareosConfigs()
    {
        logger.LogDebug("> Adding bareos logs.");

        var srcDirName = Path.Combine(
            Environment.GetEnvironmentVariable("ProgramData")!, "Bareos");
        // Copies a second ProgramData subfolder wholesale, under the same skip rules as
        // CopyDirectory.
        var dstSubdirName = Path.Combine(dstDirName, "Bareos");

        CopyDirectory(srcDirName, dstSubdirName);

        return this;
    }

    public DebugReportBuilder AddRegistryContent()
    {
        logger.LogDebug("> Adding registry content.");

        var dumper = new RegistryDumper();
        // Reads the key from the 64-bit registry view; if the key does not exist, the file is
        // written empty.
        var output = dumper.Dump(@"SOFTWARE\ZENRATEC\HDP");

        var fileName = Path.Combine(dstDirName, "registry");
        File.WriteAllText(fileName, output);

        return this;
    }

    public DebugReportBuilder AddSystemInfo()
    {
        logger.LogDebug("> Adding system info.");

        var fileName = Path.Combine(dstDirName, "system-info");
        // Only queued here, so the output file appears after Build awaits the task. -ErrorAction
        // Ignore keeps individual failures from stopping the command.
        ps.Execute("Get-ComputerInfo -ErrorAction Ignore | Format-List -Property *", fileName);

        fileName = Path.Combine(dstDirName, "product-id");
        // Written synchronously, unlike the queued PowerShell output above.
        File.WriteAllText(fileName, SystemProductId.RealValue);

        return this;
    }

    public DebugReportBuilder AddServicesInfo()
    {
        logger.LogDebug("> Adding service info.");

        var fileName = Path.Combine(dstDirName, "services");
        ps.Execute("Get-Service | Format-List -Property *", fileName);

        return this;
    }

    public DebugReportBuilder AddDrivesInfo()
    {
        logger.LogDebug("> Adding drives info.");

        // No folder is created here; PowerShellHelper creates DrivesInfo before queuing the first
        // command.
        var foldername = Path.Combine(dstDirName, "DrivesInfo");

        var fileName = Path.Combine(foldername, "disks");
        ps.Execute("Get-Disk | Format-List -Property *", fileName);

        fileName = Path.Combine(foldername, "partitions");
        ps.Execute("Get-Partition | Format-List -Property *", fileName);

        fileName = Path.Combine(foldername, "volumes");
        ps.Execute("Get-Volume | Format-List -Property *", fileName);

        return this;
    }

    public DebugReportBuilder AddProcessesInfo()
    {
        logger.LogDebug("> Adding processes info.");

        var fileName = Path.Combine(dstDirName, "processes");
        // Written directly rather than through PowerShell, so the file is complete when this
        // method returns.
        using var sw = new StreamWriter(File.Create(fileName));

        // Ids are right-aligned to five characters to line up under the header, e.g. id 4 becomes
        // four spaces followed by 4.
        sw.WriteLine($"{"ID",5}  Process name and path");
        sw.WriteLine($"{"--",5}  ---------------------");

        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            var info = $"{p.Id,5}  {p.ProcessName}";
            try
            {
                // Reading MainModule throws for processes this one cannot open. The error is
                // ignored, and the line keeps only the id and name.
                info += " (" + p.MainModule?.FileName + ")";
            }
            catch (Exception) { }

            sw.WriteLine(info);
            // Each Process object is disposed after use to release its handle.
            p.Dispose();
        }

        return this;
    }

    public DebugReportBuilder AddNetworkInfo()
    {
        logger.LogDebug("> Adding network info.");

        var fileName = Path.Combine(dstDirName, "netstat");
        // Each tool runs synchronously, and its output is saved whatever its exit code.
        var result = new Executor("netstat.exe", "-a -n -o").Execute();
        File.WriteAllText(fileName, result.Output);

        fileName = Path.Combine(dstDirName, "netsh");
        result = new Executor("netsh.exe", "interface ipv4 show excludedportrange protocol=tcp").Execute();
        File.WriteAllText(fileName, result.Output);

        fileName = Path.Combine(dstDirName, "ipconfig");
        result = new Executor("ipconfig.exe", "/all").Execute();
        File.WriteAllText(fileName, result.Output);

        fileName = Path.Combine(dstDirName, "route");
        result = new Executor("route.exe", "print /4").Execute();
        File.WriteAllText(fileName, result.Output);

        return this;
    }

    public DebugReportBuilder AddEventLogs()
    {
        // Each source is queried separately and written to EventLogs\<log>\<source>. A source with
        // no events in range produces no file, and a failing query is only logged.
        logger.LogDebug("> Adding event logs.");

        // Application logs.
        new EventLogsDumper("Application", dstDirName).DumpAll([
            ".NET Runtime",
            "Application Error",
            "ZENRATEC_NetBak_PC_Agent",
            "ZENRATEC HDP Agent Service",
            "ZENRATEC NetBak PC Agent",
            "HDP for Business Agent",
            "MsiInstaller",
            "VSS",
        ]);

        // System logs.
        new EventLogsDumper("System", dstDirName).DumpAll([
            "disk",
            "Ntfs",
            "Microsoft-Windows-Ntfs",
            "Volsnap",
            "Microsoft-Windows-Kernel-General",
            "Microsoft-Windows-Kernel-Power",
        ]);

        return this;
    }

    public DebugReportBuilder AddVssInfo()
    {
        logger.LogDebug("> Adding VSS info.");

        // Creates a VSS subfolder and saves the output of four vssadmin listings there.
        var dumper = new VssInfoDumper(dstDirName);
        dumper.Dump();

        return this;
    }

    public DebugReportBuilder AddFirewallInfo()
    {
        logger.LogDebug("> Adding firewall info.");

        FirewallRuleDumper.Dump(dstDirName);

        return this;
    }

    /// <summary>
    /// Recursively copies files, overwriting existing ones, and then subfolders. A missing source,
    /// or any folder named temp in any letter case, including the root, is skipped along with its
    /// contents. A destination folder is created even for an empty source.
    /// </summary>
    private void CopyDirectory(string srcFolder, string dstFolder)
    {
        var srcDir = new DirectoryInfo(srcFolder);
        if (!srcDir.Exists || srcDir.Name.ToLower().Equals("temp"))
        {
            return;
        }

        Directory.CreateDirectory(dstFolder);

        foreach (FileInfo file in srcDir.GetFiles())
        {
            string tmpPath = Path.Combine(dstFolder, file.Name);
            file.CopyTo(tmpPath, true);
        }
        foreach (DirectoryInfo srcSubDir in srcDir.GetDirectories())
        {
            CopyDirectory(srcSubDir.FullName, Path.Combine(dstFolder, srcSubDir.Name));
        }
    }

    /// <summary>
    /// Matches only the two default per-user data paths on drive C after slash normalisation; group
    /// 1 captures the user folder name used as the subfolder.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^C:/Users/(.+)/AppData/(?:Roaming/NetBak PC Agent|Local/ZENRATEC/HDP for Business Agent)$")]
    private static partial System.Text.RegularExpressions.Regex UiDataPathRegex();
}

class PowerShellHelper
{
    /// <summary>
    /// Resolved from the application's service locator when the helper is created.
    /// </summary>
    private IPowerShellService service = Application.GetService<IPowerShellService>();

    /// <summary>
    /// Tasks accumulate for the helper's whole life and are never removed; Build awaits them all.
    /// </summary>
    public IList<Task> Tasks { get; } = new List<Task>();

    public void Execute(string command, string outFileName)
    {
        // The parent folder is created before the command is queued, so Out-File has a folder to
        // write into.
        var dir = Directory.GetParent(outFileName)!;
        if (!dir.Exists)
        {
            dir.Create();
        }

        // Output is redirected to the file inside the PowerShell command itself, so the file is
        // complete only when the task ends.
        Tasks.Add(service.ExecuteAsync(command + " | Out-File '" + outFileName + "'"));
    }
}

class RegistryDumper
{
    /// <summary>
    /// Accumulates across calls, so a second Dump on the same instance appends to the earlier
    /// result.
    /// </summary>
    private System.Text.StringBuilder result = new System.Text.StringBuilder();

    /// <param name="keyName">Does not contain a root key, such as `SOFTWARE\abc`.</param>
    public string Dump(string keyName)
    {
        // Opening the 64-bit view reads the native key even from a 32-bit process.
        using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var subKey = hklm.OpenSubKey(keyName);
        CollectResult(subKey);

        return result.ToString();
    }

    /// <summary>
    /// Walks depth-first. It writes the key name in brackets, then each value as its name padded to
    /// 15 characters and the value, then a blank line, and then recurses into each subkey. A null
    /// key, as from a missing path, adds nothing.
    /// </summary>
    private void CollectResult(Microsoft.Win32.RegistryKey? key)
    {
        if (key is null)
        {
            return;
        }

        result.AppendLine($"[{key.Name}]");

        string[] valueNames = key.GetValueNames();
        foreach (string name in valueNames)
        {
            object value = key.GetValue(name)!;
            result.AppendLine($"{name,-15} : {value}");
        }

        result.AppendLine();

        string[] subKeyNames = key.GetSubKeyNames();
        foreach (string subKeyName in subKeyNames)
        {
            using Microsoft.Win32.RegistryKey subSubKey = key.OpenSubKey(subKeyName)!;
            CollectResult(subSubKey);
        }
    }
}

class VssInfoDumper
{
    private string dstDirName;

    public VssInfoDumper(string dstDirName)
    {
        // All four listings go into a VSS subfolder, which is created up front.
        this.dstDirName = Path.Combine(dstDirName, "VSS");
        Directory.CreateDirectory(this.dstDirName);
    }

    public void Dump()
    {
        // Shadows.
        ExecuteAndDump("shadows");

        // Shadow storage.
        ExecuteAndDump("shadowstorage");

        // Providers.
        ExecuteAndDump("providers");

        // Writers.
        ExecuteAndDump("writers");
    }

    private void ExecuteAndDump(string name)
    {
        var path = Path.Combine(dstDirName, name);
        // For example, name shadows runs vssadmin list shadows and writes the output to a file
        // named shadows.
        var result = new Executor("vssadmin", $"list {name}").Execute();
        File.WriteAllText(path, result.Output);
    }
}

class EventLogsDumper
{
    private string eventLogName;
    private string dstDirName;
    private ILogger logger = Application.GetLogger<EventLogsDumper>();

    public EventLogsDumper(string eventLogName, string dstDirName)
    {
        this.eventLogName = eventLogName;
        // Output goes to EventLogs\<log name>, with one file per source.
        this.dstDirName = Path.Combine(dstDirName, "EventLogs", eventLogName);
        Directory.CreateDirectory(this.dstDirName);
    }

    public void DumpAll(string[] sources)
    {
        foreach (var source in sources)
        {
            Dump(source);
        }
    }

    /// <summary>
    /// Any failure for one source is logged and swallowed so the remaining sources still run.
    /// </summary>
    public void Dump(string source)
    {
        logger.LogDebug($"Dump event logs: '{eventLogName}/{source}'.");
        try
        {
            var eventLogs = QueryEventLogs(source);
            WriteFile(eventLogs);
        }
        catch (Exception e)
        {
            logger.LogError(e.ToString());
        }
    }

    private List<System.Diagnostics.Eventing.Reader.EventLogRecord> QueryEventLogs(string source)
    {
        // The window starts at midnight three months before the current local date.
        var dateStr = DateTime.Now.AddMonths(-3).Date.ToString("yyyy-MM-ddTHH:mm:ss");
        // XPath filter on provider name and creation time; the source string is placed inside
        // single quotes as given.
        var queryString = $"*[System/Provider/@Name='{source}'" +
            $" and System/TimeCreated/@SystemTime>='{dateStr}']";

        var eventQuery = new System.Diagnostics.Eventing.Reader.EventLogQuery(
            eventLogName,
            System.Diagnostics.Eventing.Reader.PathType.LogName,
            queryString);

        var records = new List<System.Diagnostics.Eventing.Reader.EventLogRecord>();
        using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(eventQuery);
        System.Diagnostics.Eventing.Reader.EventLogRecord? eventInstance;
        // ReadEvent returns null at the end of the results; all records are held in memory before
        // any writing.
        while ((eventInstance = reader.ReadEvent() as System.Diagnostics.Eventing.Reader.EventLogRecord) is not null)
        {
            records.Add(eventInstance);
        }

        return records;
    }

    private void WriteFile(List<System.Diagnostics.Eventing.Reader.EventLogRecord> eventLogs)
    {
        // No events means no file, so an absent file marks a source with nothing in range.
        if (eventLogs.Count == 0)
        {
            return;
        }

        // The file is named after the first record's provider, which is the queried source.
        var fileName = Path.Combine(dstDirName, eventLogs[0].ProviderName);
        var file = File.Create(fileName);

        using var sw = new StreamWriter(file);
        foreach (var e in eventLogs)
        {
            var timeCreated = e.TimeCreated?.ToString("yyyy-MM-dd HH:mm:ss");
            var level = GetLevel(e.Level);

            sw.WriteLine($"[{timeCreated}] [{level}] ({e.Id})");
            sw.WriteLine(e.FormatDescription());
            sw.WriteLine("\n-----------\n");
            // Records are disposed as they are written, so the list must not be used afterwards.
            e.Dispose();
        }
    }

    /// <summary>
    /// Maps standard event levels to names. Level 4 is written as Information, and null or any
    /// value above 5 gives an empty string.
    /// </summary>
    private string GetLevel(byte? level)
    {
        return level switch
        {
            0 => nameof(System.Diagnostics.Tracing.EventLevel.LogAlways),
            1 => nameof(System.Diagnostics.Tracing.EventLevel.Critical),
            2 => nameof(System.Diagnostics.Tracing.EventLevel.Error),
            3 => nameof(System.Diagnostics.Tracing.EventLevel.Warning),
            4 => "Information",
            5 => nameof(System.Diagnostics.Tracing.EventLevel.Verbose),
            _ => "",
        };
    }
}

class FirewallRuleDumper
{
    /// <summary>
    /// Writes every rule returned by FirewallUtils as a block: the rule name in brackets, then one
    /// "key = value" line per property, with a blank line between rules.
    /// </summary>
    public static void Dump(string dstDirName)
    {
        var path = Path.Combine(dstDirName, "firewall");
        using var sw = new StreamWriter(File.Create(path));

        foreach (var rule in FirewallUtils.GetFirewallRules())
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[{rule.Name}]");
            sb.AppendLine($"Description = {rule.Description}");
            sb.AppendLine($"Action = {rule.Action}");
            sb.AppendLine($"ApplicationName = {rule.ApplicationName}");
            sb.AppendLine($"Direction = {rule.Direction}");
            sb.AppendLine($"Enabled = {rule.Enabled}");
            sb.AppendLine($"Grouping = {rule.Grouping}");
            sb.AppendLine($"Interfaces = {rule.Interfaces}");
            sb.AppendLine($"InterfaceTypes = {rule.InterfaceTypes}");
            sb.AppendLine($"LocalAddresses = {rule.LocalAddresses}");
            sb.AppendLine($"LocalPorts = {rule.LocalPorts}");
            sb.AppendLine($"Profiles = {rule.Profiles}");
            sb.AppendLine($"Protocol = {rule.Protocol}");
            sb.AppendLine($"RemoteAddresses = {rule.RemoteAddresses}");
            sb.AppendLine($"RemotePorts = {rule.RemotePorts}");

            sw.WriteLine(sb.ToString());
        }
    }
}
