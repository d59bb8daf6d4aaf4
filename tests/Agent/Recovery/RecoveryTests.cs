/*
 * Tests recovery-media creation and the ADK download links in two ways: through the agent host's
 * HTTP routes, and by calling the runner and downloader classes directly. The HTTP tests share the
 * host fixture and one temp config file. They poll the media-creation status route until the
 * background run leaves its busy states. The ADK test reaches a private method through reflection.
 * GetStatus turns the JSON status and percentage values into ints.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Timeback.Tests.Agent.Host;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Services.Recovery;
using Zenratec.Hdp.Timeback.Utils.Windows;
using WindowsOs = Zenratec.Hdp.Timeback.Utils.Windows.OperatingSystem;

namespace Timeback.Tests.Agent.Recovery;

[Collection(AgentHostCollection.Name)]
public class RecoveryTests(AgentHostFixture host)
{
    /// <summary>
    /// One empty temp file, created once per test process and shared by every test here. It only
    /// has to exist so that start requests pass their config-file check.
    /// </summary>
    private static readonly string ConfigPath = Path.GetTempFileName();

    private static async Task<(int Status, int Percentage)> GetStatus(HttpClient client)
    {
        var json = await client.GetFromJsonAsync<Dictionary<string, object?>>("recovery/media-creation/status");
        // The dictionary values come back as JSON elements typed as object, so each one is turned
        // into text before Convert.ToInt32. A missing key throws.
        return (Convert.ToInt32(json!["status"]!.ToString()), Convert.ToInt32(json["percentage"]!.ToString()));
    }

    /// <summary>
    /// Status before any start, a cancel with nothing running, then a real ISO
    /// creation that ends in Error here (no Windows ADK), after which cancel still finds nothing.
    /// </summary>
    [Fact]
    public async Task MediaCreationStatusStartAndCancel()
    {
        var client = host.CreateAuthorizedClient(JwtRole.Local);

        // Before any start, the route reports status 0 and percentage 0.
        Assert.Equal((0, 0), await GetStatus(client));

        var cancel = await client.PostAsync("recovery/media-creation/cancel", null);
        Assert.Equal((HttpStatusCode)501, cancel.StatusCode);
        Assert.Contains("\"code\":256", await cancel.Content.ReadAsStringAsync());

        var started = await client.PostAsJsonAsync("recovery/media-creation/start",
            new { media_type = "iso", config_path = ConfigPath, iso_path = "C:\\media.iso" });
        Assert.Equal(HttpStatusCode.NoContent, started.StatusCode);

        var status = await GetStatus(client);
        // Polls at most 100 times, 50 ms apart (about 5 s), while the status is 1 or 2, the values
        // this loop treats as still running. It stops early once the status leaves them.
        for (var i = 0; i < 100 && status.Status is 1 or 2; i++)
        {
            await Task.Delay(50);
            status = await GetStatus(client);
        }
        // The run ends in Error with the percentage at 0. After that, a cancel again answers 501
        // because nothing is running.
        Assert.Equal(((int)MediaCreationStatus.StatusCode.Error, 0), status);
        Assert.Equal((HttpStatusCode)501, (await client.PostAsync("recovery/media-creation/cancel", null)).StatusCode);
    }

    /// <summary>
    /// Each row differs from the accepted request in the test above by one field: a config path
    /// that does not exist, an ISO path ending in .img, or the media type dvd. Only the first row
    /// also checks the message.
    /// </summary>
    [Theory]
    [InlineData("iso", "missing", "C:\\media.iso", "Config file not found.")]
    [InlineData("iso", null, "C:\\media.img", null)]
    [InlineData("dvd", null, "C:\\media.iso", null)]
    public async Task MediaCreationRequestChecks(string mediaType, string? config, string? isoPath, string? message)
    {
        var client = host.CreateAuthorizedClient(JwtRole.Local);
        var response = await client.PostAsJsonAsync("recovery/media-creation/start",
            new { media_type = mediaType, config_path = config ?? ConfigPath, iso_path = isoPath });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        if (message != null)
        {
            Assert.Contains(message, await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public void TaskRunnerStatusSteps()
    {
        var runner = new MediaCreationTaskRunner(new CreateMediaRequest { MediaType = "iso", ConfigPath = ConfigPath, IsoPath = "C:\\m.iso" });
        var pending = runner.GetProgress();

        Assert.Equal((MediaCreationStatus.StatusCode.Pending, 0), (pending.Status, pending.Percentage));
        Assert.False(runner.IsCompleted);
        // Cancel returns false when nothing is running.
        Assert.False(runner.Cancel());

        runner.Run();
        // Run may be called once per runner. A second call throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(runner.Run);
    }

    [Fact]
    public void AdkDownloadLinkFollowsWindowsVersion()
    {
        var downloader = new AdkDownloader(Directory.CreateTempSubdirectory().FullName);
        // GetUrl is private, so it is fetched by reflection. Any exception it throws comes back
        // wrapped in TargetInvocationException, which the last assert unwraps.
        var getUrl = typeof(AdkDownloader).GetMethod("GetUrl", BindingFlags.NonPublic | BindingFlags.Instance)!;
        string Url(string component) => (string)getUrl.Invoke(downloader, [component])!;

        // The expected link ids depend on the Windows version of the machine running the test: one
        // pair from V24H2 on, another pair before it.
        var ids = WindowsOs.Version >= WindowsVersions.V24H2 ? ("2289980", "2289981") : ("2120254", "2120253");
        Assert.Equal("https://go.microsoft.com/fwlink/?linkid=" + ids.Item1, Url("win_adk"));
        Assert.Equal("https://go.microsoft.com/fwlink/?linkid=" + ids.Item2, Url("win_pe"));
        // A component name other than win_adk or win_pe is rejected with ArgumentException.
        var error = Assert.Throws<TargetInvocationException>(() => Url("win_sdk"));
        Assert.IsType<ArgumentException>(error.InnerException);
    }
}
