/*
 * Exposes the recovery-media operations: listing disks whose DiskType is 3, reporting and
 * downloading deployment-kit components, and starting, cancelling and polling a background
 * media-creation run. CreateMedia validates the request and hands it to a MediaCreationTaskRunner,
 * which is kept in the runner field and started on the thread pool. CancelMediaCreation and
 * GetMediaCreationStatus act on that same field, so they refer to the most recently created
 * runner. AdkStatusChecker reads the kit's install root from the registry and compares file
 * versions. AdkDownloader saves a setup program chosen by component name and OS version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Zenratec.Hdp.Timeback.Globals;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Services.Recovery;
using Zenratec.Hdp.Timeback.Utils;
using OS = Zenratec.Hdp.Timeback.Utils.Windows.OperatingSystem;

namespace Zenratec.Hdp.Timeback.Services
{
    public class RecoveryService : IRecoveryService
    {
        private ILogger<RecoveryService> logger;
        /// <summary>
        /// Holds the latest run. It is replaced only after the previous run reports completed, and
        /// it stays set afterwards so its final status can still be read.
        /// </summary>
        private MediaCreationTaskRunner? runner = null;

        public RecoveryService(ILogger<RecoveryService> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Builds one entry per disk whose DiskType is 3, the same value ValidateRequest requires
        /// of a USB target.
        /// </summary>
        public UsbDriveInfo[] GetUsbDrives()
        {
            var drives = new List<UsbDriveInfo>();
            foreach (DiskInfo disk in DiskInfoUtil.GetDiskInfoList())
            {
                if (disk.DiskType == 3)
                {
                    var drive = new UsbDriveInfo {
                        DiskNumber = disk.Number,
                        ModelName = disk.ModelName,
                        TotalSize = disk.Size
                    };
                    // Each partition that has a volume overwrites DriveLetter, so the last such
                    // partition's letter wins. A disk with no volume keeps the default.
                    foreach (PartitionInfo partition in disk.Partitions)
                    {
                        VolumeInfo? v = partition.Volume;
                        if (v != null)
                        {
                            drive.DriveLetter = v.DriveLetter;
                        }
                    }
                    drives.Add(drive);
                }
            }
            return drives.ToArray();
        }

        public WinAdkStatus GetAdkStatus()
        {
            return new AdkStatusChecker().GetAdkStatus();
        }

        public string DownloadAdk(DownloadAdkRequest request)
        {
            var downloader = new AdkDownloader(request.DownloadDir);
            return downloader.Download(request.Component);
        }

        /// <summary>
        /// Synchronized locks on this instance, so two concurrent calls can't both pass the
        /// running-task check and start two runners.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CreateMedia(CreateMediaRequest request)
        {
            logger.LogInformation($"Create a recovery media: {request}");

            // Validation comes before the running-task check, so a bad request reports its own
            // error even while a run is in progress.
            ValidateRequest(request);
            if ((runner != null) && (!runner.IsCompleted))
            {
                throw new MediaCreationException(MediaCreationError.TaskAlreadyRunning);
            }
            runner = new MediaCreationTaskRunner(request);
            // The task is not awaited, so the call returns at once and failures surface only
            // through the runner's status.
            Task.Run(runner.Run);
        }

        /// <summary>
        /// Throws when nothing was ever started, and also when Cancel returns false because the run
        /// is not in the Running state.
        /// </summary>
        public void CancelMediaCreation()
        {
            if ((runner == null) || (!runner.Cancel()))
            {
                throw new MediaCreationException(MediaCreationError.TaskNotRunning);
            }
        }

        public MediaCreationStatus GetMediaCreationStatus()
        {
            // Before the first CreateMedia call there is no runner, so a default status object is
            // returned.
            return runner?.GetProgress() ?? new MediaCreationStatus();
        }

        /// <summary>
        /// Throws a MediaCreationException on the first failed check. Media types other than usb
        /// and iso pass after the config check, and the run then fails when MakeProductStep rejects
        /// them.
        /// </summary>
        private void ValidateRequest(CreateMediaRequest request)
        {
            if (!File.Exists(request.ConfigPath))
            {
                throw new MediaCreationException(MediaCreationError.ConfigFileNotFound);
            }
            string mediaType = request.MediaType;
            if (mediaType.Equals("usb"))
            {
                DiskInfo? disk = null;
                // The disk list is read again here instead of reusing an earlier GetUsbDrives
                // result.
                foreach (DiskInfo d in DiskInfoUtil.GetDiskInfoList())
                {
                    if (d.Number == request.DiskNumber)
                    {
                        disk = d;
                        break;
                    }
                }
                if (disk == null)
                {
                    throw new MediaCreationException(MediaCreationError.NoSuchDisk);
                }
                if (disk.DiskType != 3)
                {
                    throw new MediaCreationException(MediaCreationError.NotUsbDrive);
                }
            }
            else if (mediaType.Equals("iso"))
            {
                string? isoPath = request.IsoPath;
                // Quotes are rejected because IsoMediaCreator wraps IsoPath in double quotes on
                // its command line. The suffix check is case-sensitive, so a name ending in .ISO
                // fails.
                if ((isoPath == null) || (!isoPath.EndsWith(".iso")) || isoPath.Contains('"'))
                {
                    throw new MediaCreationException(MediaCreationError.BadRequest);
                }
            }
        }
    }

    /// <summary>
    /// Reports WinAdk and WinPe readiness as two independent flags. A missing KitsRoot10 value
    /// gives a default WinAdkStatus.
    /// </summary>
    internal class AdkStatusChecker
    {
        public WinAdkStatus GetAdkStatus()
        {
            string? adkRoot = (string?) Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows Kits\\Installed Roots", "KitsRoot10", null);
            if (adkRoot == null)
            {
                return new WinAdkStatus();
            }
            string adkDir = Path.Combine(adkRoot, "Assessment and Deployment Kit");
            string wpeDir = Path.Combine(adkDir, "Windows Preinstallation Environment");
            bool isWinAdkReady = CheckVersion(adkDir + "\\Deployment Tools\\amd64\\DISM\\dism.exe");
            bool isWinPeReady = CheckVersion(wpeDir + "\\amd64\\Media\\Boot\\Resources\\bootres.dll");
            return new WinAdkStatus { WinAdk = isWinAdkReady, WinPe = isWinPeReady };
        }

        /// <summary>
        /// Returns true only when the file's ProductVersion parses and meets the minimum for the
        /// running OS. The higher threshold applies from V24H2 on.
        /// </summary>
        private bool CheckVersion(string fileName)
        {
            try
            {
                // A null or malformed ProductVersion makes the Version constructor throw, and the
                // general catch turns that into false with a warning.
                var version = new Version(FileVersionInfo.GetVersionInfo(fileName).ProductVersion);
                if (OS.Version >= Utils.Windows.WindowsVersions.V24H2)
                {
                    return version >= new Version("10.0.26100.2454");
                }
                return version >= new Version("10.0.19041.1");
            }
            catch (FileNotFoundException)
            {
                // A missing file yields false without a log entry.
                return false;
            }
            catch (Exception e)
            {
                Application.GetLogger<AdkStatusChecker>().LogWarning(e, $"Failed to get the version of {fileName}.\n");
                return false;
            }
        }
    }

    /// <summary>
    /// Downloads a component's setup program into a directory that is created on demand.
    /// </summary>
    internal class AdkDownloader
    {
        private string workingDir;

        public AdkDownloader(string downloadDir)
        {
            if (!Directory.Exists(downloadDir))
            {
                Directory.CreateDirectory(downloadDir);
            }
            workingDir = downloadDir;
        }

        /// <summary>
        /// For component win_pe the file is downloadDir\win_pe_setup.exe. An existing file of that
        /// name is deleted first, and the path is returned after the whole body has been copied.
        /// </summary>
        public string Download(string component)
        {
            // GetUrl runs first, so an unknown component throws before any file is touched.
            string url = GetUrl(component);
            string filePath = Path.Combine(workingDir, component + "_setup.exe");
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
            {
                // Blocking on Result means network failures arrive wrapped in an
                // AggregateException.
                using (Stream stream = client.GetStreamAsync(url).Result)
                {
                    using (FileStream fileStream = File.Create(filePath))
                    {
                        stream.CopyTo(fileStream);
                        return filePath;
                    }
                }
            }
        }

        /// <summary>
        /// Maps win_adk to slot 0 and win_pe to slot 1, then fills both slots with link ids chosen
        /// by whether the OS is at least V24H2.
        /// </summary>
        private string GetUrl(string component)
        {
            int index;
            switch (component)
            {
                case "win_adk":
                    index = 0;
                    break;
                case "win_pe":
                    index = 1;
                    break;
                default:
                    throw new ArgumentException(component);
            }
            string[] ids = new string[2];
            if (OS.Version >= Utils.Windows.WindowsVersions.V24H2)
            {
                ids[0] = "2289980";
                ids[1] = "2289981";
            }
            else
            {
                ids[0] = "2120254";
                ids[1] = "2120253";
            }
            return "https://go.microsoft.com/fwlink/?linkid=" + ids[index];
        }
    }
}
