/*
 * Drives the REAgentC command-line tool to enable the Windows Recovery Environment, then posts the
 * outcome to a callback. Invoke stores the raw argument JSON in a field, and PostResult later
 * deserializes it into a callback URL and token, so Invoke must run first. Only the exit code of
 * the last /enable run decides the result: a nonzero code raises InvocationException.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal class EnableWinRE : IAsynchronousMethod
{
    private static readonly ILogger logger = LoggerFactory.GetLogger();

    private string args;

    public string Invoke(string args)
    {
        this.args = args;
        Execute("/info");
        Execute("/enable");
        if (Execute("/enable") != 0)
        {
            throw new InvocationException("Failed to enable WinRE.");
        }

        return "WinRE enabled successfully.";
    }

    public void PostResult(bool success, string output)
    {
        if (success)
        {
            logger.Info(output);
        }
        else
        {
            logger.Warning(output);
        }

        new CallbackHelper(JsonSerializer.Deserialize<CallbackArgs>(args)).PostResult(success, output);
    }

    #region private methods

    /// <summary>
    /// Starts REAgentC with the given switches and merges stdout and stderr into one buffer. It
    /// returns the exit code, or -1 when the tool runs past five minutes and is killed.
    /// </summary>
    private int Execute(string args)
    {
        logger.Info($"REAgentC {args}");
        var output = new StringBuilder();
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "REAgentC",
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        // The two handlers can fire on different threads, so appends lock the shared builder.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // wait max 5 minutes
        if (!process.WaitForExit(TimeSpan.FromMinutes(5)))
        {
            logger.Warning("REAgentC timed out.");
            process.Kill();
            return -1;
        }

        // The parameterless wait lets pending asynchronous output events finish before the buffer
        // is logged.
        process.WaitForExit();
        var exitCode = process.ExitCode;
        logger.Info($"REAgentC exited with {exitCode}.\n{output.ToString().Trim()}");
        return exitCode;
    }

    #endregion
}
