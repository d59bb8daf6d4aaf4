/*
 * Collects diagnostic material into a timestamped folder inside a fresh temp directory and packs
 * it into a zip. The constructor creates the working directory and one PowerShell session. Each
 * Add method writes files or copied folders under the timestamp folder and returns the builder, so
 * calls chain. Build then archives that folder. Dispose removes the temp directory and the
 * session. The archive is written beside the temp directory, not inside it, so it survives Dispose
 * and the caller owns it.
 */
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Utils;
using System;
using System.IO;
using System.IO.Compression;

namespace Zenratec.Hdp.Timeback.Services.Debug
{
    class DebugReportBuilder : IDisposable
    {
        private ILogger logger;
        /// <summary>
        /// One PowerShell session shared by every PowerShellHelper the Add methods create, so
        /// commands run in a single session that is released once in Dispose.
        /// </summary>
        private PowerShell ps;
        private DirectoryInfo tempDir;
        /// <summary>
        /// Full path of the timestamp subfolder; every Add method writes beneath it and Build
        /// archives it.
        /// </summary>
        private string dstDirName;

        public DebugReportBuilder(ILogger logger)
        {
            this.logger = logger;

            this.ps = new PowerShell();
            this.ps.DisableEnumerationLimit();

            this.tempDir = Directory.CreateTempSubdirectory("HDP.");
            // The 14-digit local timestamp (year down to seconds) names the folder, and because
            // Build includes the base directory it becomes the top-level folder inside the zip.
            this.dstDirName = tempDir.CreateSubdirectory(DateTime.Now.ToString("yyyyMMddHHmmss")).FullName;

            logger.LogInformation($"Creating a diagnostic report. Working directory: {tempDir}.");
        }

        public void Dispose()
        {
            // A failed recursive delete, such as one blocked by a locked file, is only logged, so
            // the PowerShell session below is still disposed.
            if (tempDir.Exists)
            {
                try
                {
                    tempDir.Delete(true);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to delete temp directory.");
                }
            }

            this.ps.Dispose();
        }

        public string Build()
        {
            // Sibling path: the temp folder's full name plus .zip, outside what Dispose deletes. A
            // second Build on the same instance targets an existing file, which
            // CreateFromDirectory rejects with an IOException.
            var zipPath = tempDir.FullName + ".zip";

            ZipFile.CreateFromDirectory(dstDirName, zipPath, CompressionLevel.Optimal, true);

            return zipPath;
        }

        public DebugReportBuilder AddVersionInfo()
        {
            logger.LogDebug("> Adding version info.");

            var info = new TimebackInfoBuilder().AddVersionInfo(true).Build();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Version: {info.Version}");
            sb.Append($"Build date: {info.BuildDate}");

            System.IO.File.WriteAllText(System.IO.Path.Combine(dstDirName, "version"), sb.ToString());

            return this;
        }

        public DebugReportBuilder AddProgramDataLogs()
        {
            logger.LogDebug("> Adding program data logs.");

            // Source is ProgramData\ZENRATEC\HDP; if that folder is missing the report gets
            // nothing here, because CopyDirectory returns early.
            var srcFolder = System.IO.Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "ZENRATEC\\HDP");
            var dstFolder = System.IO.Path.Combine(dstDirName, "ProgramData");

            CopyDirectory(srcFolder, dstFolder);

            return this;
        }

        public DebugReportBuilder AddUiLogs(string[] extraFolders)
        {
            // A null array adds nothing. Each folder is copied to UI\<its last path segment>, so
            // two folders with the same leaf name merge into one destination, and later files
            // overwrite earlier ones with the same name.
            if (extraFolders != null)
            {
                foreach (var folder in extraFolders)
                {
                    logger.LogDebug("> Adding UI logs: '" + folder + "'.");
                    var di = new DirectoryInfo(folder);
                    var folderName = di.Name;
                    var srcFolder = folder;
                    var dstFolder = System.IO.Path.Combine(dstDirName, "UI", folderName);

                    CopyDirectory(srcFolder, dstFolder);
                }
            }

            return this;
        }

        public DebugReportBuilder AddBareosLogs()
        {
            logger.LogDebug("> Adding bareos logs.");

            var srcFolder = System.IO.Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "Bareos");
            var dstFolder = System.IO.Path.Combine(dstDirName, "Bareos");

            CopyDirectory(srcFolder, dstFolder);

            return this;
        }

        public DebugReportBuilder AddRegistryContent()
        {
            logger.LogDebug("> Adding registry content.");

            // Read from the 64-bit HKLM view; if the key is absent the registry file is written
            // empty.
            var regPath = "SOFTWARE\\ZENRATEC\\HDP";
            var regDumper = new RegistryDumper();
            var regContent = regDumper.Dump(regPath);

            System.IO.File.WriteAllText(System.IO.Path.Combine(dstDirName, "registry"), regContent);

            return this;
        }

        public DebugReportBuilder AddSystemInfo()
        {
            logger.LogDebug("> Adding system info.");

            var destFile = System.IO.Path.Combine(dstDirName, "system-info");
            var ph = new PowerShellHelper(this.ps);
            // -ErrorAction Ignore keeps the command from failing on items it cannot read, and
            // Format-List -Property * writes every property instead of the default columns.
            ph.ExecuteAndDump("Get-ComputerInfo -ErrorAction Ignore | Format-List -Property *", destFile);

            return this;
        }

        public DebugReportBuilder AddServicesInfo()
        {
            logger.LogDebug("> Adding service info.");

            var ph = new PowerShellHelper(this.ps);
            ph.ExecuteAndDump("Get-Service | Format-List -Property *", System.IO.Path.Combine(dstDirName, "services"));

            return this;
        }

        public DebugReportBuilder AddDrivesInfo()
        {
            logger.LogDebug("> Adding drives info.");

            // DrivesInfo is not created here; ExecuteAndDump creates each target file's parent
            // folder before writing.
            var dstFolder = System.IO.Path.Combine(dstDirName, "DrivesInfo");
            var ph = new PowerShellHelper(this.ps);
            ph.ExecuteAndDump("Get-Disk | Format-List -Property *", System.IO.Path.Combine(dstFolder, "disks"));
            ph.ExecuteAndDump("Get-Partition | Format-List -Property *", System.IO.Path.Combine(dstFolder, "partitions"));
            ph.ExecuteAndDump("Get-Volume | Format-List -Property *", System.IO.Path.Combine(dstFolder, "volumes"));

            return this;
        }

        public DebugReportBuilder AddProcessesInfo()
        {
            logger.LogDebug("> Adding processes info.");

            var dstFolder = System.IO.Path.Combine(dstDirName, "Processes");
            var ph = new PowerShellHelper(this.ps);
            ph.ExecuteAndDump("Get-Process -Name \"bareos-fd\" | Format-List -Property *", System.IO.Path.Combine(dstFolder, "bareos-fd"));

            return this;
        }

        public DebugReportBuilder AddNetworkInfo()
        {
            logger.LogDebug("> Adding network info.");

            var fileName = System.IO.Path.Combine(dstDirName, "netstat");
            // Each tool's output is written to a plain file named after the tool.
            var result = new Executor("netstat.exe", "-a -n -o").Execute();
            System.IO.File.WriteAllText(fileName, result.Output);

            fileName = System.IO.Path.Combine(dstDirName, "netsh");
            result = new Executor("netsh.exe", "interface ipv4 show excludedportrange protocol=tcp").Execute();
            System.IO.File.WriteAllText(fileName, result.Output);

            fileName = System.IO.Path.Combine(dstDirName, "ipconfig");
            result = new Executor("ipconfig.exe", "/all").Execute();
            System.IO.File.WriteAllText(fileName, result.Output);

            fileName = System.IO.Path.Combine(dstDirName, "route");
            result = new Executor("route.exe", "print /4").Execute();
            System.IO.File.WriteAllText(fileName, result.Output);

            return this;
        }

        public DebugReportBuilder AddEventLogs()
        {
            logger.LogDebug("> Adding event logs.");

            // One dumper per log: the Application log is given runtime, crash, product, installer
            // and VSS sources, then the System log is given disk, file system, shadow-copy, kernel
            // and power sources.
            var dumper = new EventLogsDumper("Application", dstDirName);
            dumper.DumpAll(new string[] { ".NET Runtime", "Application Error", "ZENRATEC_NetBak_PC_Agent", "ZENRATEC HDP Agent Service", "ZENRATEC TimeBack Installer", "MsiInstaller", "VSS" });

            dumper = new EventLogsDumper("System", dstDirName);
            dumper.DumpAll(new string[] { "disk", "Ntfs", "Microsoft-Windows-Ntfs", "Volsnap", "Microsoft-Windows-Kernel-General", "Microsoft-Windows-Kernel-Power" });

            return this;
        }

        public DebugReportBuilder AddVssInfo()
        {
            logger.LogDebug("> Adding VSS info.");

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
        /// Recursive copy that overwrites existing targets. The existence and name check runs at
        /// every level, so a missing source or any folder named temp in any letter case, at the
        /// root or nested, is skipped with its contents. For example, ProgramData\ZENRATEC\HDP\Temp
        /// is left out.
        /// </summary>
        private void CopyDirectory(string srcFolder, string dstFolder)
        {
            var dir = new DirectoryInfo(srcFolder);
            if (!dir.Exists || dir.Name.ToLower().Equals("temp"))
            {
                return;
            }

            // Created only after the checks pass, so a skipped source leaves no empty folder in
            // the report.
            Directory.CreateDirectory(dstFolder);

            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = System.IO.Path.Combine(dstFolder, file.Name);
                file.CopyTo(targetFilePath, true);
            }

            foreach (DirectoryInfo subDir in dir.GetDirectories())
            {
                CopyDirectory(subDir.FullName, System.IO.Path.Combine(dstFolder, subDir.Name));
            }
        }
    }
}
