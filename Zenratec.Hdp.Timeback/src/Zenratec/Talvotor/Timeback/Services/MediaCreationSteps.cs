/*
 * Defines the ordered steps of a WinPE recovery-media build and the two makers of the final
 * product. All steps share one MediaCreationContext, whose fixed working and mount directories tie
 * them together. The sequence creates the working files, mounts the boot image, puts a .NET
 * runtime, program files and packages into it, unmounts it with commit, and writes the media to a
 * USB disk or an ISO file. Run blocks until a step finishes, while Stop is called from another
 * thread during cancellation. Process-based steps abort their tool; task-based steps wait up to 30
 * seconds and throw TimeoutException if still busy.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zenratec.Talvotor.Timeback.Models;
using Zenratec.Talvotor.Timeback.Services.Interfaces;
using Zenratec.Talvotor.Timeback.Utils;

namespace Zenratec.Talvotor.Timeback.Services
{
    internal class MediaCreationContext
    {
        public MediaCreationContext(CreateMediaRequest request)
        {
            Request = request;
        }

        public CreateMediaRequest Request { get; }

        /// <summary>
        /// The path is fixed, so a later InitStep finds whatever an earlier run left there.
        /// </summary>
        public string WorkingDirectory => "C:\\ZENRATEC_Recovery_Media";

        public string MountDirectory => WorkingDirectory + "\\mount";
    }

    /// <summary>
    /// Each step reports a fixed Progress fraction that the runner turns into a percentage. Steps
    /// that keep a task or executor handle find it null if Stop comes before Run, and then do
    /// nothing.
    /// </summary>
    internal abstract class MediaCreationStep
    {
        protected ILogger logger;
        protected MediaCreationContext context;

        protected MediaCreationStep(MediaCreationContext context)
        {
            // Every subclass logs under the MediaCreationStep category rather than its own type.
            logger = Application.GetLogger<MediaCreationStep>();
            this.context = context;
        }

        public string Name => GetType().Name;

        public abstract double Progress { get; }

        public abstract string DisplayMessage { get; }

        public abstract void Run();

        public abstract void Stop();
    }

    /// <summary>
    /// Clears what an earlier or cancelled run may have left. The runner also reuses this step for
    /// cleanup after cancellation.
    /// </summary>
    internal class InitStep : MediaCreationStep
    {
        private Task? task;

        public InitStep(MediaCreationContext context)
            : base(context)
        {
        }

        public override double Progress => 0.1;

        public override string DisplayMessage => "Initializing...";

        public override void Run()
        {
            // Running the work on a separate task lets Stop wait on it with a timeout, while Run
            // itself still blocks.
            task = Task.Run(RunTask);
            task.Wait();
        }

        private void RunTask()
        {
            var cmd1 = new AdkToolExecutor("DISM", "/cleanup-wim");
            // The results of these cleanup commands aren't checked.
            cmd1.Execute(false);

            string workingDir = context.WorkingDirectory;
            string mountDir = context.MountDirectory;
            if (Directory.Exists(mountDir))
            {
                // Any image still mounted at the fixed mount directory is unmounted with /Discard,
                // so its changes are dropped before the directory is deleted.
                var cmd2 = new AdkToolExecutor("Dism", "/Unmount-Image /MountDir:" + mountDir + " /Discard");
                cmd2.Execute(false);
            }
            if (Directory.Exists(workingDir))
            {
                Directory.Delete(workingDir, true);
            }
        }

        public override void Stop()
        {
            if (task != null)
            {
                bool exited = task.Wait(TimeSpan.FromSeconds(30));
                if (!exited)
                {
                    throw new TimeoutException();
                }
            }
        }
    }

    internal class PrepareWorkingFilesStep : MediaCreationStep
    {
        private AdkToolExecutor? executor;

        public PrepareWorkingFilesStep(MediaCreationContext context)
            : base(context)
        {
        }

        public override double Progress => 0.2;

        public override string DisplayMessage => "Preparing working files...";

        public override void Run()
        {
            // Runs after InitStep has removed the working directory, and produces the media tree
            // that MountImageStep and the media creators read from it.
            executor = new AdkToolExecutor("copype", "amd64 " + context.WorkingDirectory);
            executor.Execute(true);
        }

        public override void Stop()
        {
            executor?.Abort();
        }
    }

    internal class MountImageStep : MediaCreationStep
    {
        private AdkToolExecutor? executor;

        public MountImageStep(MediaCreationContext context)
            : base(context)
        {
        }

        public override double Progress => 0.3;

        public override string DisplayMessage => "Mounting image...";

        public override void Run()
        {
            string workingDir = context.WorkingDirectory;
            string mountDir = context.MountDirectory;
            // Mounts index 1 of media\sources\boot.wim at the mount directory, where the next
            // steps write into the image.
            executor = new AdkToolExecutor("DISM", "/Mount-Image /ImageFile:" + workingDir +
                "\\media\\sources\\boot.wim /index:1 /MountDir:" + mountDir);
            executor.Execute(true);
        }

        public override void Stop()
        {
            executor?.Abort();
        }
    }

    internal class DownloadDotNetRuntimeStep : MediaCreationStep
    {
        private Executor? executor;

        public DownloadDotNetRuntimeStep(MediaCreationContext context)
            : base(context)
        {
        }

        public override double Progress => 0.4;

        public override string DisplayMessage => "Downloading .NET runtime...";

        public override void Run()
        {
            string scriptFile = Path.Combine(MediaCreationUtils.GetInstallPath(), "dotnet-install.ps1");
            // Installing under the mount directory places the runtime at Program Files\dotnet
            // inside the image.
            string installDir = Path.Combine(context.MountDirectory, "Program Files", "dotnet");

            executor = new Executor(PowerShell.PowerShellPath, $" -NoProfile -ExecutionPolicy Bypass -File \"{scriptFile}\"" +
                $" -Architecture x64 -Channel 8.0 -Runtime aspnetcore -InstallDir \"{installDir}\"");
            // Waits up to 30 minutes. A non-zero exit code fails the step with the full result
            // text.
            ExecutionResult r = executor.Execute(TimeSpan.FromMinutes(30));
            if (r.ExitCode != 0)
            {
                throw new Exception(r.ToString());
            }
            logger.LogInformation(r.Output);
        }

        public override void Stop()
        {
            executor?.Abort();
        }
    }

    internal class CopyProgramFilesStep : MediaCreationStep
    {
        private Task? task;

        public CopyProgramFilesStep(MediaCreationContext context)
            : base(context)
        {
        }

        public override double Progress => 0.5;

        public override string DisplayMessage => "Copying program files...";

        public override void Run()
        {
            task = Task.Run(RunTask);
            task.Wait();
        }

        private void RunTask()
        {
            string installDir = MediaCreationUtils.GetInstallPath();
            string mountDir = context.MountDirectory;

            // The service directory becomes recoverywinpe at the image root, and the request's
            // config file is copied beside it as config.json, overwriting any existing copy.
            string serviceDir = installDir + "\\service";
            string winPeDir = mountDir + "\\recoverywinpe";
            FileUtils.CopyDirectory(serviceDir, winPeDir);
            File.Copy(context.Request.ConfigPath, winPeDir + "\\config.json", true);

            string winPeToolsDir = installDir + "\\Recovery_Media_Creator";
            // The leading backslash lets the same suffix be appended to both the tools directory
            // and the mount directory.
            string bgTaskDir = "\\recoveryTimebackBMR";
            FileUtils.CopyDirectory(winPeToolsDir + bgTaskDir, mountDir + bgTaskDir);
            // Overwrite is set so that any existing files of these names in the image's System32
            // are replaced.
            File.Copy(winPeToolsDir + "\\startnet.cmd", mountDir + "\\Windows\\System32\\startnet.cmd", true);
            File.Copy(winPeToolsDir + "\\winpeshl.ini", mountDir + "\\Windows\\System32\\winpeshl.ini", true);
        }

        public override void Stop()
        {
            if (task != null)
            {
                bool exited = task.Wait(TimeSpan.FromSeconds(30));
                if (!exited)
                {
                    throw new TimeoutException();
                }
            }
        }
    }

    internal class AddPackageStep : MediaCreationStep
    {
        private bool isCanceled = false;
        private AdkToolExecutor? executor;
        /// <summary>
        /// Packages are added in this order, each language cab after its base package. Paths are
        /// relative to the kit's WinPE_OCs folder.
        /// </summary>
        private readonly string[] packages = new string[]
        {
            "WinPE-WMI.cab",
            "WinPE-NetFX.cab",
            "WinPE-Scripting.cab",
            "en-us\\WinPE-Scripting_en-us.cab",
            "WinPE-HTA.cab",
            "en-us\\WinPE-HTA_en-us.cab",
            "WinPE-PowerShell.cab",
            "en-us\\WinPE-PowerShell_en-us.cab",
            "WinPE-StorageWMI.cab",
            "en-us\\WinPE-StorageWMI_en-us.cab",
            "WinPE-FontSupport-KO-KR.cab",
            "WinPE-FontSupport-ZH-TW.cab",
        };

        public AddPackageStep(MediaCreationContext context)
            : base(context)
        {
        }

        public override double Progress => 0.6;

        public override string DisplayMessage => "Adding packages...";

        public override void Run()
        {
            foreach (string package in packages)
            {
                // Stop sets this flag and aborts the current DISM call, so the loop ends before
                // the next package.
                if (isCanceled)
                {
                    break;
                }
                AddPackage(package);
            }
        }

        private void AddPackage(string name)
        {
            logger.LogDebug("Add package: " + name);
            // GetAdkDirectory throws when the kit's registry root is missing, which fails the
            // step.
            string packagePath = Path.Combine(MediaCreationUtils.GetAdkDirectory(), "Windows Preinstallation Environment\\amd64\\WinPE_OCs", name);
            executor = new AdkToolExecutor("DISM", $"/Add-Package /Image:{context.MountDirectory} /PackagePath:\"{packagePath}\"");
            executor.Execute(true);
        }

        public override void Stop()
        {
            isCanceled = true;
            executor?.Abort();
        }
    }

    internal class UnmountImageStep : MediaCreationStep
    {
        private AdkToolExecutor? executor;

        public UnmountImageStep(MediaCreationContext context)
            : base(context)
        {
        }

        public override double Progress => 0.7;

        public override string DisplayMessage => "Unmounting image...";

        public override void Run()
        {
            // /commit writes the changes made since mounting back into boot.wim.
            executor = new AdkToolExecutor("DISM", "/Unmount-Image /MountDir:" + context.MountDirectory + " /commit");
            executor.Execute(true);
        }

        /// <summary>
        /// Aborting a commit could leave the image broken, so Stop only waits up to 30 seconds for
        /// it, and never kills it.
        /// </summary>
        public override void Stop()
        {
            executor?.WaitForExit(TimeSpan.FromSeconds(30), false);
        }
    }

    internal class MakeProductStep : MediaCreationStep
    {
        private IMediaCreator mediaCreator;

        /// <summary>
        /// The media type is resolved here, so an unsupported type throws while the runner builds
        /// its step list, before any step runs.
        /// </summary>
        public MakeProductStep(MediaCreationContext context)
            : base(context)
        {
            string type = context.Request.MediaType;
            mediaCreator = type switch
            {
                "usb" => new UsbMediaCreator(context),
                "iso" => new IsoMediaCreator(context),
                _ => throw new ArgumentException(type),
            };
        }

        /// <summary>
        /// Delegates to the creator so the reported percentage can move within this step, for
        /// example from 80 to 90 for USB.
        /// </summary>
        public override double Progress => mediaCreator.Progress;

        public override string DisplayMessage => "Making final product...";

        public override void Run()
        {
            mediaCreator.Create();
        }

        public override void Stop()
        {
            mediaCreator.Abort();
        }
    }

    internal class FinalizeStep : MediaCreationStep
    {
        private Task? task;

        public FinalizeStep(MediaCreationContext context)
            : base(context)
        {
        }

        /// <summary>
        /// 0.99 shows as 99 while running. 100 is reported only after the runner sets Success.
        /// </summary>
        public override double Progress => 0.99;

        public override string DisplayMessage => "Finalizing...";

        public override void Run()
        {
            task = Task.Run(RunTask);
            task.Wait();
        }

        private void RunTask()
        {
            var cmd = new AdkToolExecutor("DISM", "/cleanup-wim");
            cmd.Execute(false);

            try
            {
                // A failed delete is only logged, so the run can still end in Success.
                Directory.Delete(context.WorkingDirectory, true);
            }
            catch (Exception e)
            {
                logger.LogWarning(e.ToString());
            }
        }

        public override void Stop()
        {
            if (task != null)
            {
                bool exited = task.Wait(TimeSpan.FromSeconds(30));
                if (!exited)
                {
                    throw new TimeoutException();
                }
            }
        }
    }

    /// <summary>
    /// Writes the media to a USB disk in two phases: formatting, reported at 80%, and copying,
    /// reported at 90%. Abort stops the copy process and makes the check between the phases throw.
    /// </summary>
    internal class UsbMediaCreator : IMediaCreator
    {
        private MediaCreationContext context;
        private ILogger logger;
        private double progress;
        private bool isCanceled;
        private Executor? executor;

        public UsbMediaCreator(MediaCreationContext context)
        {
            this.context = context;
            logger = Application.GetLogger<UsbMediaCreator>();
            this.progress = 0.8;
        }

        public double Progress => progress;

        public void Create()
        {
            // Abort doesn't interrupt formatting. The cancellation check after it keeps the copy
            // from starting.
            char letter = FormatUsb();
            CheckCancellation();
            progress = 0.9;
            CopyFiles(letter);
        }

        private char FormatUsb()
        {
            logger.LogInformation("Formatting USB drive...");

            var ps = Application.GetService<IPowerShellService>();
            // A failed PowerShell command is logged as a warning and doesn't stop the sequence.
            void Execute(string command)
            {
                PowerShellResult r = ps.ExecuteAsync(command).Result;
                if (!r.Success) logger.LogWarning(r.Output);
            }

            int diskNumber = context.Request.DiskNumber;
            // The letter is chosen before the partitions are removed, so a letter already on the
            // disk's first partition can be reused for the new one.
            char letter = GetDriveLetter(); // xcopy requires a drive letter
            // Removes every partition, creates one 1 GB partition, assigns it the letter and
            // formats it as FAT32 with a fixed label.
            Execute($"Get-Partition -DiskNumber {diskNumber} | Remove-Partition -Confirm:$false");
            Execute($"New-Partition -DiskNumber {diskNumber} -Size 1GB");
            Execute($"Get-Partition -DiskNumber {diskNumber} -PartitionNumber 1 | "
                + $"Set-Partition -NewDriveLetter {letter}");
            Execute($"Format-Volume -DriveLetter {letter} -FileSystem FAT32 "
                + $"              -NewFileSystemLabel 'ZENRATEC Media' -Force");
            return letter;
        }

        private void CopyFiles(char driveLetter)
        {
            logger.LogInformation("Copying WinPE files to the USB drive...");

            string workingDir = context.WorkingDirectory;
            // /s /e copies subdirectories, including empty ones. /y overwrites without asking, /h
            // includes hidden and system files, /i treats the target as a directory, and /f lists
            // full names.
            executor = new Executor("xcopy", $"{workingDir}\\media\\*.* {driveLetter}: /s /e /f /y /i /h");
            // Waits up to one hour. A non-zero exit code fails the step.
            ExecutionResult r = executor.Execute(TimeSpan.FromHours(1));
            if (r.ExitCode != 0)
            {
                throw new Exception(r.ToString());
            }
        }

        /// <summary>
        /// Prefers the letter already on the disk's first partition. Otherwise it returns the first
        /// letter from D to Z not used by any drive: with C, D and E in use, it returns F.
        /// </summary>
        private char GetDriveLetter()
        {
            foreach (var disk in DiskInfoUtil.GetDiskInfoList())
            {
                if (disk.Number == context.Request.DiskNumber)
                {
                    if (disk.Partitions.Length == 0)
                    {
                        // Windows does not arrange a drive letter if a USB device is formatted by unknown filesystem. Just pick a letter for it.
                        break;
                    }
                    string? name = disk.Partitions[0].Volume?.DriveLetter;
                    if (string.IsNullOrEmpty(name))
                    {
                        break;
                    }
                    return name[0];
                }
            }
            // Drive names look like C:\, so the first character, upper-cased, is the letter.
            var drives = System.Linq.Enumerable.ToHashSet(
                System.Linq.Enumerable.Select(DriveInfo.GetDrives(), x => x.Name.ToUpper()[0]));
            for (char letter = 'D'; letter <= 'Z'; letter++)
            {
                if (!drives.Contains(letter))
                {
                    return letter;
                }
            }
            throw new InvalidOperationException("No available drive letter.");
        }

        private void CheckCancellation()
        {
            if (isCanceled)
            {
                throw new TaskCanceledException();
            }
        }

        public void Abort()
        {
            isCanceled = true;
            executor?.Abort();
        }
    }

    /// <summary>
    /// Progress stays at 0.9 for the whole ISO build.
    /// </summary>
    internal class IsoMediaCreator : IMediaCreator
    {
        private MediaCreationContext context;
        private ILogger logger;
        private AdkToolExecutor? executor;

        public IsoMediaCreator(MediaCreationContext context)
        {
            this.context = context;
            logger = Application.GetLogger<IsoMediaCreator>();
        }

        public double Progress => 0.9;

        public void Create()
        {
            logger.LogInformation("Creating ISO image...");
            // Reads the media tree in the working directory and writes the ISO to the requested
            // path. A non-zero exit code fails the step.
            executor = new AdkToolExecutor("MakeWinPEMedia", "/ISO /f " + context.WorkingDirectory + " \"" + context.Request.IsoPath + "\"");
            ExecutionResult r = executor.Execute(true);
            if (r.ExitCode != 0)
            {
                throw new Exception(r.ToString());
            }
            logger.LogInformation(r.Output);
        }

        public void Abort()
        {
            executor?.Abort();
        }
    }
}
