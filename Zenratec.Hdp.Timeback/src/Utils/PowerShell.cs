using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Globals;
using Zenratec.Hdp.Timeback.Services;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Utils;

/// <summary>
/// One PowerShell session of its own: the commands given to Execute run one after another in the
/// same process, which Dispose ends.
/// </summary>
internal class PowerShell : IDisposable
{
    public static string PowerShellPath =>
        Environment.GetEnvironmentVariable("SystemDrive") + @"\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";

    private readonly ILogger logger = Application.GetLogger<PowerShell>();
    private readonly PowerShellHost host;

    public PowerShell()
    {
        host = new PowerShellHost(logger);
    }

    /// <summary>
    /// Runs the command and waits for it; a failed command is logged and its result returned.
    /// </summary>
    public PowerShellResult Execute(string command)
    {
        var result = host.ExecuteAsync(command, Timeout.InfiniteTimeSpan).Result;
        if (!result.Success)
        {
            logger.LogWarning($"PowerShell command failed: {command}\n{result.Output}");
        }
        return result;
    }

    public void Dispose()
    {
        host.Dispose();
    }
}
