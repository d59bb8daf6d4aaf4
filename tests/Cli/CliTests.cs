/*
 * Runs the CLI as a child process to check how Program handles its arguments. It also calls
 * operation factories directly to see where each operation stops off Windows. RunCli starts dotnet
 * on the built TimeBackAgentCLI.dll and returns the exit code and stderr. Head keeps only the
 * first stderr line, which holds the exception type and message.
 */
using System.Diagnostics;
using TimeBackAgentCLI.Operations;

namespace Timeback.Tests.Cli;

public class CliTests
{
    /// <summary>Runs the CLI's own Main as a process: its exit code and what it wrote to stderr.</summary>
    internal static (int ExitCode, string Error) RunCli(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TimeBackAgentCLI.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // stderr is read on a task while stdout is drained on this thread, so neither pipe fills
        // up and blocks the child. error.Result is read only after the process has exited.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error.Result);
    }

    [Fact]
    public void Program_dispatches_the_commands_and_checks_admin_before_all_but_authenticate()
    {
        // Each failure exits with 1 and prints its exception first. A missing argument, an unknown
        // command and a bad --export-report option are all caught before the administrator check.
        Assert.Equal((1, "System.ArgumentException: No argument provided."), Head(RunCli()));
        Assert.Equal((1, "System.ArgumentException: Unrecognized command."), Head(RunCli("--status")));
        Assert.Equal((1, "System.ArgumentException: Invalid arguments."), Head(RunCli("--export-report", "--out")));
        // The administrator check (WindowsIdentity) is Windows-only: reaching it ends here.
        Assert.Equal((1, "System.PlatformNotSupportedException: Windows Principal functionality is not supported on this platform."),
            Head(RunCli("--login")));
    }

    private static (int, string) Head((int ExitCode, string Error) result) => (result.ExitCode, result.Error.Split('\n')[0]);

    [Fact]
    public void ExportReport_takes_upload_or_out_DIR_only()
    {
        var factory = new DebugReportOperationFactory();
        // --out and --upload together are refused, even though each one is accepted alone.
        Assert.Equal("Invalid arguments.", Assert.Throws<ArgumentException>(() => factory.Create(["--out", "dir", "--upload"])).Message);
    }

    [Fact]
    public void ExportReport_ends_at_the_reports_Windows_step_and_saves_nothing()
    {
        var dir = Path.Combine(Directory.CreateTempSubdirectory("cli-report-").FullName, "out");
        // A folder path that does not exist yet.
        var operation = new DebugReportOperationFactory().Create(["--out", dir]);

        // The report's PowerShell pool reads the memory status from kernel32.
        var error = Assert.Throws<AggregateException>(operation.Perform);
        // Perform stops with a DllNotFoundException wrapped in an AggregateException, and the
        // output folder is never created.
        Assert.IsType<DllNotFoundException>(error.InnerException);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void Uninstall_ends_at_the_registry_here()
    {
        // Registry.LocalMachine is null off Windows: the uninstall key is never reached.
        Assert.Throws<NullReferenceException>(new UninstallOperationFactory().Create([]).Perform);
    }
}
