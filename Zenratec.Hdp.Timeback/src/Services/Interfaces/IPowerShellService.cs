namespace Zenratec.Hdp.Timeback.Services.Interfaces;

/// <summary>
/// Runs PowerShell commands on pooled PowerShell processes.
/// </summary>
public interface IPowerShellService
{
    Task<PowerShellResult> ExecuteAsync(string command, TimeSpan timeout);

    /// <summary>
    /// Runs a command without a time limit.
    /// </summary>
    Task<PowerShellResult> ExecuteAsync(string command) => ExecuteAsync(command, Timeout.InfiniteTimeSpan);
}
