using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Services;

/// <summary>
/// Manages a single PowerShell process.
/// </summary>
internal class PowerShellHost : IDisposable
{
    /// <summary>
    /// Gets the path to powershell.exe.
    /// </summary>
    private static readonly string PowerShellPath;

    /// <summary>
    /// Gets the PowerShell prompt.
    /// </summary>
    private static readonly string Prompt;

    private readonly ILogger logger;

    private readonly Process process;

    /// <summary>
    /// A per-instance marker that script output is unlikely to contain, used to find where one
    /// command's output ends.
    /// </summary>
    private readonly string endOfOutput = Guid.NewGuid().ToString();

    private int pid;
    private bool isActive;
    /// <summary>
    /// MinValue makes a never-used host count as idle, so the idle check only waits for isActive.
    /// </summary>
    private DateTime lastCompleteTime = DateTime.MinValue;

    /// <summary>
    /// Initializes static members of the <see cref="PowerShellHost"/> class.
    /// </summary>
    static PowerShellHost()
    {
        var drive = Environment.GetEnvironmentVariable("SystemDrive");
        PowerShellPath = drive + @"\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";
        // Lines starting with this prompt are echoes from the interactive shell and are dropped
        // from the output.
        Prompt = "PS " + drive + @"\Windows\System32>";
    }

    /// <summary>
    /// Initializes a new <see cref="PowerShellHost"/> instance.
    /// </summary>
    /// <param name="logger">A <see cref="ILogger"/> object.</param>
    public PowerShellHost(ILogger logger)
    {
        this.logger = logger;
        process = new()
        {
            StartInfo = new()
            {
                FileName = PowerShellPath,
                Arguments = "-NoLogo -NoProfile -NoExit -ExecutionPolicy Bypass",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            },
        };
        process.Start();
        // Stops PowerShell from cutting long collections short in formatted output.
        process.StandardInput.WriteLine("$FormatEnumerationLimit = -1");
        pid = process.Id;
        logger.LogDebug($"Started PowerShell process. (pid={pid})");
        _ = Task.Run(DisposeOnIdle);
    }

    /// <summary>
    /// Gets a value indicating whether the current instance is usable.
    /// </summary>
    public bool Usable => IsUsable();

    /// <summary>
    /// Disposes the current instance.
    /// </summary>
    public void Dispose()
    {
        // A pid of -1 marks an already disposed host, so a second Dispose does nothing.
        if (pid < 0)
        {
            return;
        }

        try
        {
            process.Kill();
            process.Dispose();
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
        }
        finally
        {
            logger.LogDebug($"Disposed PowerShellHost. (pid={pid})");
            pid = -1;
        }
    }

    /// <summary>
    /// Executes the given PowerShell script.
    /// </summary>
    /// <param name="command">The PowerShell script to run.</param>
    /// <param name="timeout">The execution timeout.</param>
    /// <returns>The execution result.</returns>
    public async Task<PowerShellResult> ExecuteAsync(
        string command,
        TimeSpan timeout)
    {
        isActive = true;
        // $? reports whether the last statement succeeded; it is written after the output as
        // "<marker> <True>" or "<marker> <False>".
        command += $@"; Write-Output ""{endOfOutput} <$?>""";
        // Puts a marker on stderr too, so reading stderr can stop after this command's errors
        // without waiting for EOF.
        command += $@"; [Console]::Error.WriteLine(""{endOfOutput}"")";
        process.StandardInput.WriteLine(command);

        using var cts = new CancellationTokenSource();
        var task = ReceiveOutput();
        var timeoutTask = Task.Delay(timeout, cts.Token);
        var result = await Task.WhenAny(task, timeoutTask);
        isActive = false;
        if (result == task)
        {
            lastCompleteTime = DateTime.Now;
            cts.Cancel();
            return await task;
        }

        // After a timeout the streams may still hold this command's output, so the process is
        // killed and not reused.
        Dispose();
        throw new TimeoutException();
    }

    /// <summary>
    /// Gets the result output.
    /// </summary>
    /// <returns>The <see cref="PowerShellResult"/> object.</returns>
    /// <exception cref="InvalidOperationException">EOF reached.</exception>
    private async Task<PowerShellResult> ReceiveOutput()
    {
        var output = new StringBuilder();
        // Standard error is read while standard output is, so a command writing much error text
        // never blocks on a full pipe.
        var errors = new StringBuilder();
        var errorTask = ReceiveErrors();

        // Standard output
        bool success;
        while (true)
        {
            var line = await process.StandardOutput.ReadLineAsync() ?? throw new InvalidOperationException("Reached EOF.");
            // The prompt check ignores case because the system drive letter may differ in case.
            if (!line.StartsWith(Prompt, StringComparison.CurrentCultureIgnoreCase))
            {
                // Return status
                var match = Regex.Match(line, "^" + endOfOutput + @" <(.+)>");
                if (match.Success)
                {
                    // $? is written as True or False, which bool.Parse accepts.
                    success = bool.Parse(match.Groups[1].Value);
                    break;
                }

                output.AppendLine(line);
            }
        }

        await errorTask;
        output.Append(errors);
        return new()
        {
            Success = success,
            Output = output.ToString().Trim(),
        };

        // Standard error
        async Task ReceiveErrors()
        {
            while (true)
            {
                var line = await process.StandardError.ReadLineAsync() ?? throw new InvalidOperationException("Reached EOF.");
                if (line.Contains(endOfOutput))
                {
                    break;
                }

                errors.AppendLine(line);
            }
        }
    }

    /// <summary>
    /// Checks if the PowerShell process is still alive.
    /// </summary>
    /// <returns>
    /// <c>true</c> if the PowerShell process is still alive; otherwise, <c>false</c>.
    /// </returns>
    private bool IsUsable()
    {
        try
        {
            // pid > 0 also covers a disposed host, whose Process object can no longer be queried.
            return pid > 0 && !process.HasExited;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Disposes the PowerShell process if idle is for too long.
    /// </summary>
    private void DisposeOnIdle()
    {
        var maxIdle = TimeSpan.FromMinutes(10);

        do
        {
            Thread.Sleep(TimeSpan.FromMinutes(1));
        }
        while (isActive || DateTime.Now - lastCompleteTime < maxIdle);

        logger.LogDebug($"Terminate idle PowerShell process. (pid={pid})");
        Dispose();
    }
}
