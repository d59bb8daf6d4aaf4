using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Globals;

namespace Zenratec.Hdp.Timeback.Utils;

/// <summary>
/// Runs a program with its standard output and error collected into one buffer.
/// </summary>
public class Executor
{
    private readonly ILogger logger = Application.GetLogger<Executor>();
    private readonly StringBuilder output = new();
    private readonly Process process;
    private bool isCompleted = false;

    public Executor(string program, string args)
    {
        logger.LogDebug($"{program} {args}");

        process = new()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = program,
                Arguments = args,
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
    /// Sets a variable in the environment of the program only, e.g. a secret that must not show on
    /// its command line.
    /// </summary>
    public void SetEnvironmentVariable(string name, string value)
    {
        process.StartInfo.Environment[name] = value;
    }

    /// <summary>
    /// Runs the program to its end; the exit code is returned, not checked.
    /// </summary>
    public ExecutionResult Execute()
    {
        return Execute(Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Runs the program; one running longer than the timeout is killed and a TimeoutException is
    /// thrown.
    /// </summary>
    public ExecutionResult Execute(TimeSpan timeout)
    {
        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            if (!process.WaitForExit(timeout))
            {
                Abort();
                throw new TimeoutException("Process timed out.");
            }

            // The untimed wait lets the redirected output finish before it is read.
            process.WaitForExit();

            var result = new ExecutionResult
            {
                ExitCode = process.ExitCode,
                Output = output.ToString(),
            };
            logger.LogDebug("{result}", result);
            return result;
        }
        finally
        {
            isCompleted = true;
            process.Dispose();
        }
    }

    /// <summary>
    /// Kills the program only while it is still running.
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
        if (e.Data != null)
        {
            lock (output)
            {
                output.AppendLine(e.Data);
            }
        }
    }
}

/// <summary>
/// The exit code and the collected output of a program run by <see cref="Executor"/>.
/// </summary>
public class ExecutionResult
{
    public int ExitCode { get; set; }

    public string Output { get; set; } = "";

    public override string ToString()
    {
        return $"Exit code: {ExitCode}\n{Output}";
    }
}
