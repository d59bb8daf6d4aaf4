/*
 * Checks the shared agent host's start-up and one route: the SQLite database is migrated with its
 * tables and a key_0 signing key file exists, a separate agent process fails to start on a port
 * already held, and service-status answers only with a token.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Zenratec.Hdp.Timeback.Database;

namespace Timeback.Tests.Agent.Host;

[Collection(AgentHostCollection.Name)]
public class HostTests(AgentHostFixture host)
{
    [Fact]
    public void StartMigratesTheDatabaseAndMakesTheSigningKey()
    {
        using var context = new AppDbContext();
        var tables = context.Database
            .SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'")
            .ToList();

        // Assert.Subset passes when these tables are among those found, so extra tables do not
        // fail it.
        Assert.Subset(tables.ToHashSet(),
            new HashSet<string> { "HdpInfo", "HdpBusinesses", "Registration", "HdpEventLog", "BackupEvent" });
        Assert.Empty(context.Database.GetPendingMigrations());
        // The signing key file must be exactly 256 bytes.
        Assert.Equal(256, new FileInfo(Path.Combine(host.DataFolder, "key_0")).Length);
    }

    [Fact]
    public async Task StartOnAPortInUseEndsWithTheError()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A fresh ProgramData keeps this process off the shared host's data, and
        // Kestrel__Endpoints__Https__Url sets Kestrel:Endpoints:Https:Url to the port the listener
        // still holds.
        var start = new ProcessStartInfo("dotnet", ["ZenratecHdpTimeback.dll"])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment =
            {
                ["ProgramData"] = Directory.CreateTempSubdirectory("timeback-").FullName,
                ["Kestrel__Endpoints__Https__Url"] = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}",
            },
        };
        using var process = Process.Start(start)!;
        // Stdout is drained so a full pipe cannot stall the process; stderr is kept for the
        // assertion.
        _ = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();

        var exited = process.WaitForExit(TimeSpan.FromSeconds(30));
        // Kill(true) ends the whole process tree if it outlives 30 seconds, before the assertion
        // fails.
        if (!exited) process.Kill(true);
        Assert.True(exited);
        Assert.Contains("address already in use", await error);
    }

    [Fact]
    public async Task ServiceStatusNeedsAnAgentToken()
    {
        var anonymous = await host.CreateClient().GetAsync("service-status");
        var authorised = await host.CreateAuthorizedClient().GetAsync("service-status");

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, authorised.StatusCode);
    }
}
