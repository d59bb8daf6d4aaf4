using Microsoft.Extensions.Logging.Abstractions;
using Zenratec.Hdp.Timeback.Services;

namespace Timeback.Tests.Agent.Recovery;

/// <summary>
/// PowerShellHost runs "%SystemDrive%\Windows\System32\WindowsPowerShell\v1.0\powershell.exe",
/// which these machines lack. On Linux that path is one file name in the folder given as
/// SystemDrive, so the test puts a small shell stand-in there: it echoes each command after a
/// prompt line (lower-case "ps") and ends with the host's markers, "&lt;guid&gt; &lt;False&gt;"
/// and an error line for commands starting with "fail", none at all for "hang"; "noisy" first
/// writes 5000 warning lines to stderr, more than its pipe holds.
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
            noisy*) yes "$command: warning" 2>/dev/null | head -n 5000 >&2; printf '%s <True>\n' "$marker" ;;
            *) printf '%s\n' "$command"; printf '%s <True>\n' "$marker" ;;
          esac
          printf '%s\n' "$marker" >&2
        done
        """;

    /// <summary>
    /// One folder for every test: PowerShellHost reads SystemDrive once, in its static constructor.
    /// </summary>
    private static readonly string Drive = CreateDrive();

    private static string CreateDrive()
    {
        var drive = Directory.CreateTempSubdirectory().FullName;
        var path = drive + @"\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";
        File.WriteAllText(path, FakePowerShell.Replace("\r", "") + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return drive;
    }

    private static PowerShellHost StartHost()
    {
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
        Environment.SetEnvironmentVariable("SystemDrive", Drive);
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

    [Fact]
    public async Task ErrorTextBeyondThePipeBufferDoesNotBlockTheCommand()
    {
        using var host = StartHost();

        var result = await host.ExecuteAsync("noisy Get-Disk", TimeSpan.FromSeconds(10));

        Assert.True(result.Success);
        Assert.Equal(5000, result.Output.Split('\n').Length);
        Assert.EndsWith("noisy Get-Disk: warning", result.Output);
    }
}
