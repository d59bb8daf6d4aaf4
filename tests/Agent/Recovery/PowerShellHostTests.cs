using Microsoft.Extensions.Logging.Abstractions;
using Zenratec.Hdp.Timeback.Services;

namespace Timeback.Tests.Agent.Recovery;

/// <summary>
/// PowerShellHost runs "%SystemDrive%\Windows\System32\WindowsPowerShell\v1.0\powershell.exe",
/// which these machines lack. On Linux that path is one file name in the folder given as
/// SystemDrive, so the test puts a small shell stand-in there: it echoes each command after a
/// prompt line (lower-case "ps") and ends with the host's markers, "&lt;guid&gt; &lt;False&gt;"
/// and an error line for commands starting with "fail", none at all for "hang".
/// </summary>
public class PowerShellHostTests
{
    private const string FakePowerShell = """
        #!/bin/sh
        while IFS= read -r line; do
          case "$line" in *'; Write-Output "'*) ;; *) continue ;; esac
          marker=${line##*Write-Output \"}; marker=${marker%% *}
          command=${line%%; Write-Output*}
          printf 'ps %s\\Windows\\System32> %s\n' "$SystemDrive" "$command"
          case "$command" in
            hang*) continue ;;
            fail*) printf '%s: failed\n' "$command" >&2; printf '%s <False>\n' "$marker" ;;
            *) printf '%s\n' "$command"; printf '%s <True>\n' "$marker" ;;
          esac
          printf '%s\n' "$marker" >&2
        done
        """;

    private static PowerShellHost StartHost()
    {
        var drive = Directory.CreateTempSubdirectory().FullName;
        var path = drive + @"\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";
        File.WriteAllText(path, FakePowerShell.Replace("\r", "") + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
        Environment.SetEnvironmentVariable("SystemDrive", drive);
        try
        {
            return new PowerShellHost(NullLogger.Instance);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SystemDrive", systemDrive);
        }
    }

    [Fact]
    public async Task OutputEndsAtTheMarkerWithoutPromptLines()
    {
        using var host = StartHost();

        var ok = await host.ExecuteAsync("Get-Disk", TimeSpan.FromSeconds(10));
        var failed = await host.ExecuteAsync("fail Get-Volume", TimeSpan.FromSeconds(10));

        Assert.True(ok.Success);
        Assert.Equal("Get-Disk", ok.Output);
        Assert.False(failed.Success);
        Assert.Equal("fail Get-Volume: failed", failed.Output);
        Assert.True(host.Usable);

        await Assert.ThrowsAsync<TimeoutException>(() => host.ExecuteAsync("hang", TimeSpan.FromMilliseconds(300)));
        Assert.False(host.Usable);
    }
}
