/*
 * Runs a command through the Deployment Tools environment script and collects its stdout and
 * stderr as one text, leaving out blank lines and progress-bar lines. Each instance wraps one
 * Process: the constructor builds it, Execute starts it, waits for it and returns the exit code
 * with the output, then disposes it, so an instance runs only once. WaitForExit and Abort check
 * the isCompleted flag that Execute sets, so after completion they do nothing.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Services;

internal partial class AdkToolExecutor
{
    private readonly ILogger logger = Application.GetLogger<AdkToolExecutor>();
    private readonly StringBuilder output = new();
    private readonly Process process;
    private bool isCompleted = false;

    public AdkToolExecutor(string program, string args)
    {
        logger.LogDebug($"{program} {args}");

        var adkDirectory = MediaCreationUtils.GetAdkDirectory();
        // The batch script sets up the environment, and the requested program is chained after it
        // with && so it runs in the same shell.
        process = new()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = adkDirectory + "\\Deployment Tools\\DandISetEnv.bat",
                Arguments = $"&& {program} {args}",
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
    /// With ensureSuccess, a nonzero exit code throws an Exception whose message is the result
    /// text; the process is disposed whether or not it succeeds.
    /// </summary>
    public ExecutionResult Execute(bool ensureSuccess = true)
    {
        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // A run longer than one hour kills the process and throws TimeoutException.
            WaitForExit(TimeSpan.FromHours(1));

            var result = new ExecutionResult
            {
                ExitCode = process.ExitCode,
                Output = output.ToString().Trim(),
            };
            logger.LogDebug("{result}", result);

            if (ensureSuccess && result.ExitCode != 0)
            {
                throw new Exception(result.ToString());
            }
            return result;
        }
        finally
        {
            // Set before Dispose so later WaitForExit and Abort calls skip the disposed process.
            isCompleted = true;
            process.Dispose();
        }
    }

    /// <summary>
    /// Returns at once after completion; on timeout it kills the process unless abort is false,
    /// then throws TimeoutException.
    /// </summary>
    public void WaitForExit(TimeSpan timeout, bool abort = true)
    {
        if (isCompleted) return;

        if (!process.WaitForExit(timeout))
        {
            if (abort) Abort();
            throw new TimeoutException("Process timed out.");
        }

        // Note: Normally you only have to WaitForExit once after beginning to
        // read the streams (in either sync or async modes). However, in sync
        // mode, when there's nothing to read from STDERR stream and
        // BeginErrorReadLine() is being used, process somehow return too soon
        // without waiting.
        // Calling process.WaitForExit() again should return only if the process
        // has exited fully.
        process.WaitForExit();
    }

    /// <summary>
    /// Kills only a process that is still running and not yet disposed.
    /// </summary>
    public void Abort()
    {
        if (!isCompleted && !process.HasExited)
        {
            process.Kill();
        }
    }

    private void OnDataReceived(object sender, DataReceivedEventArgs e)
    {
        try
        {
            if (!string.IsNullOrEmpty(e.Data) && !ProgressPattern().Match(e.Data).Success)
            {
                // Locked because stdout and stderr events can arrive on different threads and
                // StringBuilder is not thread-safe.
                lock (output)
                {
                    output.AppendLine(e.Data);
                }
            }
        }
        catch (Exception ex)
        {
            // Handler errors are logged and not rethrown, so reading the output continues.
            logger.LogError(ex.ToString());
        }
    }

    /// <summary>
    /// Matches lines that start with a bracketed percentage, such as "[ 45.0% ]", which needs text
    /// on both sides of the % sign.
    /// </summary>
    [GeneratedRegex(@"^\[.+%.+\]")]
    private static partial Regex ProgressPattern();
}
