using System.Net;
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

        Assert.Subset(tables.ToHashSet(),
            new HashSet<string> { "HdpInfo", "HdpBusinesses", "Registration", "HdpEventLog", "BackupEvent" });
        Assert.Empty(context.Database.GetPendingMigrations());
        Assert.Equal(256, new FileInfo(Path.Combine(host.DataFolder, "key_0")).Length);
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
