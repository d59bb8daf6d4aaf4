/*
 * Builds WinPE recovery media, either on a USB disk or as an ISO file, by running a fixed sequence
 * of steps against one working directory and its mount folder. MediaCreationTaskRunner runs the
 * steps in order on the calling thread and records which step is current. Cancel, called from
 * another thread, stops that step and then reruns InitStep to unmount and delete the working
 * files. All steps share one MediaCreationContext holding the request and the paths. Most external
 * tools are started through AdkToolExecutor, which chains them after the ADK environment batch
 * file, collects their output and enforces time limits.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Zenratec.Hdp.Timeback.Exceptions;
using Zenratec.Hdp.Timeback.Globals;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils;
using Zenratec.Hdp.Timeback.Utils.Windows;

namespace Zenratec.Hdp.Timeback.Services.Recovery;

#region MediaCreationTaskRunner

/// <summary>
/// Runs a single media creation task once. Cancel, GetProgress and IsCompleted read and change the
/// same status and currentStep fields that Run updates, so they can be called while Run is still
/// blocked inside a step.
/// </summary>
internal class MediaCreationTaskRunner
{
    private readonly ILogger logger;
    private readonly CreateMediaRequest request;
    private MediaCreationStep? currentStep;
    /// <summary>
    /// Starts as Pending, the enum's default value, so a new runner can be started exactly once.
    /// </summary>
    private Status status;

    public MediaCreationTaskRunner(CreateMediaRequest request)
    {
        this.request = request;
        logger = Application.GetLogger<MediaCreationTaskRunner>();
    }

    /// <summary>
    /// Both cancel states count, so Run stops before the next step whether Cancel is still cleaning
    /// up or has already finished.
    /// </summary>
    private bool IsCanceled => status is Status.Canceling or Status.Canceled;

    /// <summary>
    /// Canceling already counts as completed, even though Cancel may still be running its cleanup
    /// at that moment.
    /// </summary>
    public bool IsCompleted => status is not Status.Pending and not Status.Running;

    public void Run()
    {
        if (status is not Status.Pending)
        {
            throw new InvalidOperationException("Task already started.");
        }

        logger.LogInformation("Started media creation task.");

        try
        {
            status = Status.Running;
            // All steps are built before the first one runs. An unknown MediaType therefore throws
            // from the MakeProductStep constructor and ends the task as Error before InitStep has
            // done anything.
            foreach (var step in GetSteps())
            {
                // Cancellation is checked only between steps. A step that is already running is
                // interrupted through its own Stop method instead.
                if (IsCanceled)
                {
                    return;
                }

                currentStep = step;
                logger.LogInformation("Media creation: " + step.DisplayMessage);
                step.Run();
            }

            status = Status.Success;
            logger.LogInformation("Media creation task completed.");
        }
        catch (Exception e)
        {
            // A step stopped by Cancel usually fails with an exception. In that case Cancel owns
            // the final status, so Error is not recorded.
            if (IsCanceled)
            {
                return;
            }

            status = Status.Error;
            logger.LogError($"Media creation task failed.\n{e}");
        }
    }

    public bool Cancel()
    {
        // Cancel returns false for a task that is pending or already finished, and it changes
        // nothing in that case.
        if (status is not Status.Running)
        {
            return false;
        }

        // Running is set before the first step is, so currentStep can still be null here.
        logger.LogInformation("Stop '" + currentStep?.Name + "'.");
        try
        {
            // Canceling is set before Stop, so the exception that the stopped step raises inside
            // Run is treated as a cancellation and not as an error.
            status = Status.Canceling;
            currentStep?.Stop();
        }
        catch (Exception e)
        {
            // A failing Stop, such as a step's 30-second TimeoutException, is only logged; cleanup
            // still runs.
            logger.LogWarning(e.ToString());
        }

        logger.LogInformation("Media creation task canceled.");

        // CleanUp blocks the caller for up to ten minutes. Canceled is set only after it returns,
        // so callers see Canceling the whole time.
        CleanUp();

        status = Status.Canceled;
        return true;
    }

    /// <summary>
    /// Percentages come from each step's fixed fraction. For example, AddPackageStep reports 0.6,
    /// which becomes 60, and the USB creator moves from 80 to 90 once formatting is done.
    /// </summary>
    public MediaCreationStatus GetProgress() =>
        status switch
        {
            Status.Pending => new MediaCreationStatus { Status = MediaCreationStatus.StatusCode.Pending, Percentage = 0 },
            Status.Running => new MediaCreationStatus
            {
                Status = MediaCreationStatus.StatusCode.Running,
                // Running is set while the steps are still being built, before currentStep is.
                Percentage = (int)((currentStep?.Progress ?? 0) * 100),
                Detail = currentStep?.DisplayMessage
            },
            Status.Success => new MediaCreationStatus { Status = MediaCreationStatus.StatusCode.Done, Percentage = 100 },
            Status.Error => new MediaCreationStatus { Status = MediaCreationStatus.StatusCode.Error },
            Status.Canceling => new MediaCreationStatus { Status = MediaCreationStatus.StatusCode.Cancelling },
            Status.Canceled => new MediaCreationStatus { Status = MediaCreationStatus.StatusCode.Cancelled },
            _ => throw new AssertionFailedException(status)
        };

    /// <summary>
    /// Each call builds a fresh context. The order matters: InitStep clears leftovers, copype
    /// creates the media folder that is then mounted, the runtime, program files and packages are
    /// written into the mounted image before the commit, and only then is the media made from the
    /// committed files.
    /// </summary>
    private MediaCreationStep[] GetSteps()
    {
        MediaCreationContext context = new(request);
        return
        [
            new InitStep(context),
            new PrepareWorkingFilesStep(context),
            new MountImageStep(context),
            new DownloadNetRuntimeStep(context),
            new CopyProgramFilesStep(context),
            new AddPackageStep(context),
            new UnmountImageStep(context),
            new MakeProductStep(context),
            new FinalizeStep(context)
        ];
    }

    /// <summary>
    /// Reuses InitStep with a fresh context to discard the mount and delete the working directory.
    /// A timeout or any failure here is only logged, so Cancel still completes.
    /// </summary>
    private void CleanUp()
    {
        logger.LogInformation("Cleaning up after cancellation...");
        try
        {
            if (!Task.Run(() => new InitStep(new MediaCreationContext(request)).Run()).Wait(TimeSpan.FromMinutes(10)))
            {
                throw new TimeoutException("clean up");
            }
        }
        catch (Exception e)
        {
            logger.LogWarning(e.ToString());
        }
    }

    private enum Status
    {
        Pending,
        Running,
        Success,
        Error,
        Canceling,
        Canceled
    }
}

#endregion

#region MediaCreationContext

internal class MediaCreationContext
{
    public MediaCreationContext(CreateMediaRequest request)
    {
        Request = request;
    }

    public CreateMediaRequest Request { get; }

    /// <summary>
    /// Every context uses this same fixed path, whatever the request. Both InitStep and
    /// FinalizeStep delete it recursively.
    /// </summary>
    public string WorkingDirectory => @"C:\ZENRATEC_Recovery_Media";

    public string MountDirectory => WorkingDirectory + @"\mount";
}

#endregion

#region MediaCreationSteps

#region MediaCreationStep

/// <summary>
/// Base type for the steps. Progress is a fraction from 0 to 1 that GetProgress scales to a
/// percentage. Run blocks until the work is done and throws on failure. Stop may be called from
/// another thread while Run is still blocked.
/// </summary>
internal abstract class MediaCreationStep
{
    protected readonly ILogger logger;
    protected readonly MediaCreationContext context;

    protected MediaCreationStep(MediaCreationContext context)
    {
        // All subclasses log under the MediaCreationStep category, not under their own type.
        logger = Application.GetLogger<MediaCreationStep>();
        this.context = context;
    }

    public string Name => GetType().Name;

    public abstract double Progress { get; }

    public abstract string DisplayMessage { get; }

    public abstract void Run();

    public abstract void Stop();
}

#endregion

#region InitStep

/// <summary>
/// Removes what an earlier or interrupted run left behind: stale DISM mount state, a still-mounted
/// image and the working directory.
/// </summary>
internal class InitStep : MediaCreationStep
{
    private Task? task;

    public InitStep(MediaCreationContext context) : base(context)
    {
    }

    public override double Progress => 0.1;

    public override string DisplayMessage => "Initializing...";

    public override void Run()
    {
        // The work runs on the thread pool so that Stop can wait on it with a time limit. The work
        // itself cannot be interrupted.
        task = Task.Run(RunTask);
        task.Wait();
    }

    private void RunTask()
    {
        // Failures are ignored here, since there may be nothing to clean up.
        new AdkToolExecutor("DISM", "/cleanup-wim").Execute(false);

        var tempDir = context.WorkingDirectory;
        var mountDir = context.MountDirectory;
        if (Directory.Exists(mountDir))
        {
            // /Discard drops any changes an unfinished run made to the mounted image.
            new AdkToolExecutor("Dism", @$"/Unmount-Image /MountDir:{mountDir} /Discard").Execute(false);
        }

        if (Directory.Exists(tempDir))
        {
            Directory.Delete(tempDir, true);
        }
    }

    public override void Stop()
    {
        // When Run has not started, task is null, the expression is null rather than false, and
        // nothing is thrown.
        if (task?.Wait(TimeSpan.FromSeconds(30)) is false)
        {
            throw new TimeoutException();
        }
    }
}

#endregion

#region PrepareWorkingFilesStep

internal class PrepareWorkingFilesStep : MediaCreationStep
{
    private AdkToolExecutor? executor;

    public PrepareWorkingFilesStep(MediaCreationContext context) : base(context)
    {
    }

    public override double Progress => 0.2;

    public override string DisplayMessage => "Preparing working files...";

    public override void Run()
    {
        // copype creates the working directory, including media\sources\boot.wim, which
        // MountImageStep mounts next. InitStep has already removed any earlier copy of that
        // directory.
        executor = new AdkToolExecutor("copype", "amd64 " + context.WorkingDirectory);
        executor.Execute(true);
    }

    public override void Stop()
    {
        executor?.Abort();
    }
}

#endregion

#region MountImageStep

internal class MountImageStep : MediaCreationStep
{
    private AdkToolExecutor? executor;

    public MountImageStep(MediaCreationContext context) : base(context)
    {
    }

    public override double Progress => 0.3;

    public override string DisplayMessage => "Mounting image...";

    public override void Run()
    {
        var tempDir = context.WorkingDirectory;
        var mountDir = context.MountDirectory;
        // Mounts index 1 of boot.wim. The next steps write straight into this mounted tree, and
        // UnmountImageStep commits their changes.
        executor = new AdkToolExecutor("DISM", @"/Mount-Image /ImageFile:" + tempDir + @"\media\sources\boot.wim /index:1 /MountDir:" + mountDir);
        executor.Execute(true);
    }

    public override void Stop()
    {
        executor?.Abort();
    }
}

#endregion

#region DownloadNetRuntimeStep

internal class DownloadNetRuntimeStep : MediaCreationStep
{
    private Executor? executor;

    public DownloadNetRuntimeStep(MediaCreationContext context) : base(context)
    {
    }

    public override double Progress => 0.4;

    public override string DisplayMessage => "Downloading .NET runtime...";

    public override void Run()
    {
        // The script is looked up in the install path, which is the parent of the assembly's
        // directory.
        string installPath = MediaCreationUtils.GetInstallPath();
        var script = Path.Combine(installPath, "dotnet-install.ps1");
        string destination = Path.Combine(context.MountDirectory, "Program Files", "dotnet");
        // Installs the x64 ASP.NET Core runtime from channel 8.0 into Program Files\dotnet inside
        // the mounted image, not on the host.
        var args = $@" -NoProfile -ExecutionPolicy Bypass -File ""{script}""" +
                   $@" -Architecture x64 -Channel 8.0 -Runtime aspnetcore -InstallDir ""{destination}""";

        if (IsWindowsServer2016())
        {
            // On Windows Server 2016 an extra -WinVer 2016 argument is passed to the script.
            args += " -WinVer 2016";
        }

        executor = new Executor(PowerShell.PowerShellPath, args);
        // Waits up to 30 minutes. A nonzero exit code throws with the full result, which fails the
        // task.
        var result = executor.Execute(TimeSpan.FromMinutes(30));

        if (result.ExitCode == 0)
        {
            logger.LogInformation(result.Output);
        }
        else
        {
            throw new Exception(result.ToString());
        }
    }

    public override void Stop()
    {
        executor?.Abort();
    }

    private bool IsWindowsServer2016()
    {
        // A missing key or a missing ProductName both yield false, because the default value is an
        // empty string.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        if (key is null)
        {
            return false;
        }

        var name = (string)key.GetValue("ProductName", "")!;
        return name.Contains("Windows Server 2016");
    }
}

#endregion

#region CopyProgramFilesStep

internal class CopyProgramFilesStep : MediaCreationStep
{
    private Task? task;

    public CopyProgramFilesStep(MediaCreationContext context) : base(context)
    {
    }

    public override double Progress => 0.5;

    public override string DisplayMessage => "Copying program files...";

    public override void Run()
    {
        task = Task.Run(RunTask);
        task.Wait();
    }

    /// <summary>
    /// Copies the service and the request's config into \recoverywinpe, the BMR folder into the
    /// image root, and replaces the WinPE startup files startnet.cmd and winpeshl.ini in System32.
    /// Existing files are overwritten.
    /// </summary>
    private void RunTask()
    {
        string installPath = MediaCreationUtils.GetInstallPath();
        var mountDir = context.MountDirectory;
        FileUtils.CopyDirectory(installPath + @"\service", mountDir + @"\recoverywinpe");
        File.Copy(context.Request.ConfigPath, mountDir + @"\recoverywinpe\config.json", true);

        string srcDir = installPath + @"\Recovery_Media_Creator";
        FileUtils.CopyDirectory(srcDir + @"\recoveryTimebackBMR", mountDir + @"\recoveryTimebackBMR");
        File.Copy(srcDir + @"\startnet.cmd", mountDir + @"\Windows\System32\startnet.cmd", true);
        File.Copy(srcDir + @"\winpeshl.ini", mountDir + @"\Windows\System32\winpeshl.ini", true);
    }

    public override void Stop()
    {
        if (task?.Wait(TimeSpan.FromSeconds(30)) is false)
        {
            throw new TimeoutException();
        }
    }
}

#endregion

#region AddPackageStep

internal class AddPackageStep : MediaCreationStep
{
    /// <summary>
    /// Paths are relative to the ADK's WinPE_OCs folder. Each en-us language cab is listed right
    /// after its neutral package.
    /// </summary>
    private readonly string[] packages =
    [
        "WinPE-WMI.cab",
        "WinPE-NetFX.cab",
        "WinPE-Scripting.cab",
        @"en-us\WinPE-Scripting_en-us.cab",
        "WinPE-HTA.cab",
        @"en-us\WinPE-HTA_en-us.cab",
        "WinPE-PowerShell.cab",
        @"en-us\WinPE-PowerShell_en-us.cab",
        "WinPE-StorageWMI.cab",
        @"en-us\WinPE-StorageWMI_en-us.cab",
        "WinPE-FontSupport-KO-KR.cab",
        "WinPE-FontSupport-ZH-TW.cab"
    ];

    private bool isCanceled;
    private AdkToolExecutor? executor;

    public AddPackageStep(MediaCreationContext context) : base(context)
    {
    }

    public override double Progress => 0.6;

    public override string DisplayMessage => "Adding packages...";

    public override void Run()
    {
        foreach (var package in packages)
        {
            // The flag set by Stop is checked between packages, so no further package starts after
            // a cancel. The package whose process is killed fails through its own Execute.
            if (isCanceled)
            {
                return;
            }

            AddPackage(package);
        }
    }

    private void AddPackage(string name)
    {
        logger.LogDebug("Add package: " + name);

        var pkg = Path.Combine(MediaCreationUtils.GetAdkDirectory(), @"Windows Preinstallation Environment\amd64\WinPE_OCs", name);
        executor = new AdkToolExecutor("DISM", $@"/Add-Package /Image:{context.MountDirectory} /PackagePath:""{pkg}""");
        // A nonzero exit code throws, so one failing package ends the whole task.
        executor.Execute(true);
    }

    public override void Stop()
    {
        isCanceled = true;
        executor?.Abort();
    }
}

#endregion

#region UnmountImageStep

internal class UnmountImageStep : MediaCreationStep
{
    private AdkToolExecutor? executor;

    public UnmountImageStep(MediaCreationContext context) : base(context)
    {
    }

    public override double Progress => 0.7;

    public override string DisplayMessage => "Unmounting image...";

    public override void Run()
    {
        executor = new AdkToolExecutor("DISM", $"/Unmount-Image /MountDir:{context.MountDirectory} /commit");
        // Execute() defaults to ensureSuccess true, so a failed commit throws.
        executor.Execute();
    }

    public override void Stop()
    {
        // Stop only waits up to 30 seconds for the commit to finish, and never kills it.
        executor?.WaitForExit(TimeSpan.FromSeconds(30), false);
    }
}

#endregion

#region MakeProductStep 

internal class MakeProductStep : MediaCreationStep
{
    private readonly IMediaCreator mediaCreator;

    public MakeProductStep(MediaCreationContext context) : base(context)
    {
        // The creator is chosen when GetSteps builds the steps, before any step runs. Any type
        // other than "usb" or "iso" throws ArgumentException.
        mediaCreator = context.Request.MediaType switch
        {
            "usb" => new UsbMediaCreator(context),
            "iso" => new IsoMediaCreator(context),
            var type => throw new ArgumentException(type)
        };
    }

    /// <summary>
    /// Delegates to the creator, so this step's percentage can change while it runs, as it does for
    /// USB media.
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

#endregion

#region FinalizeStep

internal class FinalizeStep : MediaCreationStep
{
    private Task? task;

    public FinalizeStep(MediaCreationContext context) : base(context)
    {
    }

    public override double Progress => 0.99;

    public override string DisplayMessage => "Finalizing...";

    public override void Run()
    {
        task = Task.Run(RunTask);
        task.Wait();
    }

    private void RunTask()
    {
        new AdkToolExecutor("DISM", "/cleanup-wim").Execute(false);

        try
        {
            Directory.Delete(context.WorkingDirectory, true);
        }
        catch (Exception e)
        {
            logger.LogWarning(e.ToString());
        }
    }

    public override void Stop()
    {
        if (task?.Wait(TimeSpan.FromSeconds(30)) is false)
        {
            throw new TimeoutException();
        }
    }
}

#endregion

#region MediaCreator

#region UsbMediaCreator

/// <summary>
/// Erases the requested disk, creates a single 1 GB FAT32 partition with a drive letter, and copies
/// the media folder onto it. Progress is 0.8 while formatting and 0.9 while copying.
/// </summary>
internal class UsbMediaCreator : IMediaCreator
{
    private readonly MediaCreationContext context;
    private readonly ILogger logger;
    private double progress;
    private bool isCanceled;
    private Executor? executor;

    public UsbMediaCreator(MediaCreationContext context)
    {
        this.context = context;
        logger = Application.GetLogger<UsbMediaCreator>();
        progress = 0.8;
    }

    public double Progress => progress;

    public void Create()
    {
        FormatUsb();

        // Formatting cannot be interrupted, so an abort during it is noticed only here. The
        // TaskCanceledException keeps the copy from starting.
        CheckCancellation();
        progress = 0.9;
        CopyFiles();
    }

    private void FormatUsb()
    {
        logger.LogInformation("Formatting USB drive...");

        // This disk number alone selects the disk to wipe. Clear-Disk removes all of its data and
        // OEM partitions without asking.
        int driveNumber = context.Request.DiskNumber;

        using PowerShell shell = new();
        shell.Execute($"Clear-Disk -Number {driveNumber} -RemoveData -RemoveOEM -Confirm:$false");
        shell.Execute($"Initialize-Disk -Number {driveNumber} -PartitionStyle MBR -Confirm:$false");
        shell.Execute($"New-Partition -DiskNumber {driveNumber} -Size 1GB -AssignDriveLetter");
        // The partition created above is number 1 on the freshly initialized MBR disk, which is
        // why partition number 1 is formatted.
        shell.Execute($"Get-Partition -DiskNumber {driveNumber} -PartitionNumber 1 | " +
                      $"Format-Volume -FileSystem FAT32 -NewFileSystemLabel 'ZENRATEC Media' -Force");
    }

    private void CopyFiles()
    {
        logger.LogInformation("Copying WinPE files to the USB drive...");

        string source = context.WorkingDirectory;
        // Copies the whole media tree, including empty and hidden folders and files, to the root
        // of the new drive, overwriting files without prompting.
        executor = new Executor("xcopy", $@"{source}\media\*.* {GetDriveLetter()}: /s /e /f /y /i /h");
        var result = executor.Execute(TimeSpan.FromHours(1));

        if (result.ExitCode != 0)
        {
            throw new Exception(result.ToString());
        }
    }

    private string GetDriveLetter()
    {
        foreach (var info in DiskInfoUtil.GetDiskInfoList())
        {
            if (info.Number == context.Request.DiskNumber)
            {
                // Uses the first partition of the matching disk, which is the single partition
                // FormatUsb created. The lookup happens after formatting, so the new drive letter
                // is seen.
                return info.Partitions[0].Volume!.DriveLetter;
            }
        }

        throw new Exception("USB disk not found.");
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
        // The flag covers the formatting phase, where there is no process to kill. The kill covers
        // xcopy.
        isCanceled = true;
        executor?.Abort();
    }
}

#endregion

#region IsoMediaCreator

internal class IsoMediaCreator : IMediaCreator
{
    private readonly MediaCreationContext context;
    private readonly ILogger logger;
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

        var isoPath = context.Request.IsoPath;
        // The path is wrapped in double quotes on the command line, so a path containing a quote
        // is rejected.
        if (isoPath?.Contains('"') is true)
        {
            throw new ArgumentException("Invalid ISO path.");
        }

        // /f lets MakeWinPEMedia overwrite an existing ISO file without prompting.
        executor = new AdkToolExecutor("MakeWinPEMedia", "/ISO /f " + context.WorkingDirectory + " \"" + isoPath + "\"");
        var result = executor.Execute();
        if (result.ExitCode == 0)
        {
            logger.LogInformation(result.Output);
        }
        else
        {
            throw new Exception(result.ToString());
        }
    }

    public void Abort()
    {
        executor?.Abort();
    }
}

#endregion

#region MediaCreationUtils

internal static class MediaCreationUtils
{
    /// <summary>
    /// Caches the first successful lookup for the lifetime of the process. A failed lookup is not
    /// cached, so it is retried on the next call.
    /// </summary>
    private static string? adkDirectory;

    public static string GetInstallPath()
    {
        var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // Returns the parent of the assembly's folder. For example, an assembly in C:\App\bin
        // gives C:\App.
        return Directory.GetParent(assemblyDir!)!.FullName;
    }

    public static string GetAdkDirectory()
    {
        if (adkDirectory is not null)
        {
            return adkDirectory;
        }

        // This is the same registry value AdkStatusChecker reads. A missing value throws, which
        // fails whichever step needed the ADK.
        var value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows Kits\Installed Roots", "KitsRoot10", null) ??
                    throw new Exception("Windows ADK not installed.");
        adkDirectory = Path.Combine((string)value, "Assessment and Deployment Kit");
        return adkDirectory;
    }
}

#endregion
#region AdkToolExecutor

internal partial class AdkToolExecutor
{
    private readonly ILogger logger = Application.GetLogger<AdkToolExecutor>();
    /// <summary>
    /// Execute disposes this process, so each executor runs its tool only once.
    /// </summary>
    private readonly Process process;
    /// <summary>
    /// Output and error lines arrive on separate threads, so appends are locked.
    /// </summary>
    private readonly StringBuilder output = new();
    /// <summary>
    /// Set once Execute ends, so that a late WaitForExit or Abort from Stop does not touch the
    /// disposed process.
    /// </summary>
    private bool isCompleted;

    public AdkToolExecutor(string program, string args)
    {
        logger.LogDebug(program + " " + args);
        var adkDirectory = MediaCreationUtils.GetAdkDirectory();

        // Running the batch file goes through cmd, so the arguments starting with && make cmd
        // start the tool only after the ADK environment script succeeds, in the same session that
        // inherits its variables.
        process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = adkDirectory + @"\Deployment Tools\DandISetEnv.bat",
                Arguments = "&& " + program + " " + args,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };

        process.OutputDataReceived += OnDataReceived;
        process.ErrorDataReceived += OnDataReceived;
    }

    /// <summary>
    /// Starts the tool, reads both streams asynchronously, waits up to 60 minutes, and then returns
    /// the exit code and the trimmed output. The finally block marks the executor completed and
    /// disposes the process, even on timeout or failure.
    /// </summary>
    public ExecutionResult Execute(bool ensureSuccess = true)
    {
        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // With the default abort flag, a timeout kills the process and throws
            // TimeoutException.
            WaitForExit(TimeSpan.FromMinutes(60));

            ExecutionResult result = new()
            {
                ExitCode = process.ExitCode,
                Output = output.ToString().Trim()
            };

            logger.LogDebug(result.ToString());
            if (ensureSuccess && result.ExitCode is not 0)
            {
                throw new Exception(result.ToString());
            }

            return result;
        }
        finally
        {
            isCompleted = true;
            process.Dispose();
        }
    }

    /// <summary>
    /// UnmountImageStep.Stop calls this from another thread with abort false, so it only waits.
    /// </summary>
    public void WaitForExit(TimeSpan timeout, bool abort = true)
    {
        if (isCompleted)
        {
            return;
        }

        if (process.WaitForExit(timeout) is false)
        {
            if (abort)
            {
                Abort();
            }

            throw new TimeoutException("Process timed out.");
        }

        // The parameterless wait after a successful timed wait lets the asynchronous output
        // handlers finish, so no trailing lines are missing from output.
        process.WaitForExit();
    }

    public void Abort()
    {
        // Does nothing once Execute has finished or the process has already exited.
        if (!isCompleted && !process.HasExited)
        {
            process.Kill();
        }
    }

    private void OnDataReceived(object sender, DataReceivedEventArgs e)
    {
        try
        {
            // Skips empty lines and progress-bar lines such as "[==== 10.0% ]", so only real
            // messages reach the result.
            if (!string.IsNullOrEmpty(e.Data) && ProgressPattern().Match(e.Data).Success is false)
            {
                lock (output)
                {
                    output.AppendLine(e.Data);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception here is logged and swallowed, so it never escapes onto the
            // stream-reading thread.
            logger.LogError(ex.ToString());
        }
    }

    [GeneratedRegex(@"^\[.+%.+\]")]
    private static partial Regex ProgressPattern();
}

#endregion

#endregion
#endregion
