/*
 * Calls system routes of the agent host that work without Windows and checks their status codes
 * and JSON bodies: directory listing, TCP reachability, deleting a routing rule, scheduled-task
 * validation and two BMR requests. Each test takes an authorized client from the shared host
 * fixture, and the BMR test uses the Local role. Any temp folders or sockets a test needs are
 * created inside that test and released when it ends.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Timeback.Tests.Agent.Host;

namespace Timeback.Tests.Agent.SystemRoutes;

/// <summary>
/// The system routes that need no Windows, through the agent's host.
/// </summary>
[Collection(AgentHostCollection.Name)]
public class SystemRoutesTests(AgentHostFixture host)
{
    [Fact]
    public async Task ListDirectory_GivesSubfoldersAndFiles()
    {
        // A temp tree with one folder that has a child (a), one folder that has none (b), and one
        // file.
        var dir = Directory.CreateTempSubdirectory("list-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "a", "inner"));
        Directory.CreateDirectory(Path.Combine(dir, "b"));
        File.WriteAllText(Path.Combine(dir, "f.txt"), "x");
        try
        {
            var response = await host.CreateAuthorizedClient().PostAsJsonAsync("list-directory", new { path = dir });
            var body = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Keyed by name, so the check does not depend on the order in which the route lists
            // the folders.
            var dirs = body["directories"]!.AsArray().ToDictionary(x => (string)x!["name"]!, x => (bool)x!["has_subdirectories"]!);
            Assert.Equal(new Dictionary<string, bool> { ["a"] = true, ["b"] = false }, dirs);
            // Only the first file entry is checked, since the tree holds just f.txt.
            Assert.Equal("f.txt", (string)body["files"]![0]!["name"]!);
        }
        finally
        {
            // Runs even when an assert fails, so temp trees do not pile up.
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task ListDirectory_MissingPathIsBadRequest()
    {
        var response = await host.CreateAuthorizedClient().PostAsJsonAsync("list-directory", new { path = "/no/such/dir" });
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("No such directory.", (string)body["error"]!["message"]!);
    }

    [Fact]
    public async Task TestConnection_OpenAndClosedLoopbackPorts()
    {
        // Port 0 lets the OS pick a free port. This listener stays open for the whole test, so
        // connecting to it succeeds.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = ((IPEndPoint)listener.LocalEndpoint).Port;
        // A second free port is picked the same way and then stopped at once, so nothing is
        // listening on it during the request.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closed = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var client = host.CreateAuthorizedClient();
        var connected = await client.PostAsJsonAsync("test-connection", new { ip_address = "127.0.0.1", port = open });
        var unreachable = await client.PostAsJsonAsync("test-connection", new { ip_address = "127.0.0.1", port = closed });

        // The route answers status 1 for the port that accepted the connection and 2 for the one
        // that did not.
        Assert.Equal(1, (int)JsonNode.Parse(await connected.Content.ReadAsStringAsync())!["status"]!);
        Assert.Equal(2, (int)JsonNode.Parse(await unreachable.Content.ReadAsStringAsync())!["status"]!);
    }

    [Fact]
    public async Task RoutingRules_FailedDeleteIsAnError()
    {
        // The delete does not succeed on this machine, and the route answers 501 with its generic
        // message.
        var response = await host.CreateAuthorizedClient().DeleteAsync("routing-rules?destination=10.0.0.0/8");

        Assert.Equal(HttpStatusCode.NotImplemented, response.StatusCode);
        Assert.Contains("Unknown error occurred.", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// April has 30 days, so day 31 cannot be a date. The second row leaves out day, hour and
    /// minute.
    /// </summary>
    [Theory]
    [InlineData("""{"year":2027,"month":4,"day":31,"hour":1,"minute":0}""", "un-representable")]
    [InlineData("""{"year":2027,"month":4}""", "missing required properties")]
    public async Task ScheduledTask_BadTriggerIsBadRequestBeforeTheScheduler(string settings, string message)
    {
        // In this $$ raw string, single braces are literal JSON and {{settings}} inserts the row's
        // trigger settings.
        var request = $$"""{"template":1,"triggers":[{"type":1,"settings":{{settings}}}]}""";
        var response = await host.CreateAuthorizedClient().PostAsync("task-schedulers",
            new StringContent(request, global::System.Text.Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains(message, await response.Content.ReadAsStringAsync());
    }
}

/// <summary>
/// The BMR requests that are refused before any Windows tool runs.
/// </summary>
[Collection(AgentHostCollection.Name)]
public class BmrRoutesTests(AgentHostFixture host)
{
    [Fact]
    public async Task BadRequestsStopBeforeWindows()
    {
        var client = host.CreateAuthorizedClient("Local");
        // halt is not an accepted operation, and the driver path does not exist; both are answered
        // with 400.
        var wpeutil = await client.PostAsJsonAsync("bmr/wpeutil", new { operation = "halt" });
        var install = await client.PostAsJsonAsync("bmr/drivers/install", new { inf_path = "/no/such/driver.inf" });

        Assert.Equal(HttpStatusCode.BadRequest, wpeutil.StatusCode);
        Assert.Contains("Invalid operation.", await wpeutil.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, install.StatusCode);
        Assert.Contains("No such file.", await install.Content.ReadAsStringAsync());
    }
}
