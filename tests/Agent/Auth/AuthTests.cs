using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Timeback.Tests.Agent.Host;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Events;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Authentication;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using HttpClient = System.Net.Http.HttpClient;

namespace Timeback.Tests.Agent.Auth;

/// <summary>
/// Sign-in tokens, HDP pairing, the HDP API proxy, registration and the address-change pass, through
/// the agent's controllers against the HDP stand-in. Each test leaves no HDP info or registration.
/// </summary>
[Collection(AgentHostCollection.Name)]
public class AuthTests(AgentHostFixture host, HdpStubFixture hdp) : IClassFixture<HdpStubFixture>, IDisposable
{
    /// <summary>
    /// Login, invoke-api, local/hdp-business and the registration GET go through the Local-role
    /// client; hdp/info and most registration calls use the client made without a role argument.
    /// </summary>
    private readonly HttpClient local = host.CreateAuthorizedClient(JwtRole.Local);
    private readonly HttpClient basic = host.CreateAuthorizedClient();

    [Fact]
    public async Task HdpLoginStoresTheTokensOfTheRightPasswordOnly()
    {
        // The wrong password is tried before any successful login, so HasHdpInfo being false shows
        // that a failed login stores nothing.
        var wrong = await Login("wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal(1001, (int)(await Json(wrong))["error"]!["code"]!); // the stand-in's return_code
        Assert.False(HdpUtils.HasHdpInfo());

        var right = await Login();
        Assert.Equal(HttpStatusCode.OK, right.StatusCode);
        Assert.Equal(HdpStubFixture.Username, (string?)(await Json(right))["payload"]!["username"]);
        Assert.Equal(hdp.Url, StoredHdpInfo().Url);
    }

    [Fact]
    public async Task HdpInfoIsReadReplacedAndDeleted()
    {
        await Login();
        Assert.Equal(hdp.Url, (string?)(await Json(await basic.GetAsync("hdp/info")))["url"]);

        using var stub = new HttpClient();
        var pair = await Json(await stub.PostAsJsonAsync(hdp.Url + "/vmbackup/api/v1/auth/login",
            new { username = HdpStubFixture.Username, password = HdpStubFixture.Password }));
        var update = await basic.PostAsJsonAsync("hdp/info", new
        {
            url = hdp.Url, access_token = (string?)pair["access_token"], refresh_token = (string?)pair["refresh_token"]
        });
        Assert.Equal(HttpStatusCode.NoContent, update.StatusCode);
        Assert.Equal((string?)pair["refresh_token"], StoredHdpInfo().RefreshToken);

        // After the delete, the GET of hdp/info answers NotFound; the registration GET behaves
        // differently.
        Assert.Equal(HttpStatusCode.NoContent, (await basic.DeleteAsync("hdp/info")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await basic.GetAsync("hdp/info")).StatusCode);
    }

    [Fact]
    public async Task InvokeApiRefreshesAnExpiredTokenOnce()
    {
        await Login();
        var expired = StoredHdpInfo().AccessToken;
        Thread.Sleep(3500); // the stand-in's access tokens last three seconds

        var response = await Json(await local.PostAsJsonAsync("hdp/invoke-api",
            new { method = "GET", endpoint = "/auth", parameters = "verify_sid=false" }));

        Assert.Equal(200, (int)response["status_code"]!);
        Assert.Equal("false", (string?)JsonNode.Parse((string)response["content"]!)!["verify_sid"]);
        // A changed access token shows that the agent refreshed the pair and stored the new one.
        Assert.NotEqual(expired, StoredHdpInfo().AccessToken);
    }

    [Fact]
    public async Task InvokeApiAnswersSessionExpiredWhenTheRefreshIsRejected()
    {
        await Login();
        using (var db = new AppDbContext())
        {
            var info = db.HdpInfo.Single();
            (info.AccessToken, info.RefreshToken) = ("expired", "expired");
            db.SaveChanges();
        }

        var response = await local.PostAsJsonAsync("hdp/invoke-api", new { method = "GET", endpoint = "/auth" });

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal(256, (int)(await Json(response))["error"]!["code"]!);
    }

    [Fact]
    public async Task InvokeApiFollowsTheBusinessConnectionKeyWhenHdpIsUnreachable()
    {
        await Login();
        var inventoryId = await CreateInventory("10.9.9.9", "00:00:00:00:00:00");
        using var stub = new HttpClient();
        var workload = await Json(await stub.PostAsJsonAsync(hdp.Url + "/hdppro/api/v1/workloads/pc-workload",
            new { joinKey = "join-key-0001", inventoryId }));
        await local.PutAsJsonAsync("local/hdp-business",
            new { url = hdp.Url, connection_key = (string?)workload["data"]!["connectionKey"] });
        using (var db = new AppDbContext())
        {
            // The row is removed and a new one added, keeping the tokens but pointing Url at port
            // 1 on loopback, so that the first call to HDP fails.
            var info = db.HdpInfo.Single();
            db.HdpInfo.Remove(info);
            db.HdpInfo.Add(new HdpInfo { Url = "http://127.0.0.1:1", AccessToken = info.AccessToken, RefreshToken = info.RefreshToken });
            db.SaveChanges();
        }

        var response = await Json(await local.PostAsJsonAsync("hdp/invoke-api", new { method = "GET", endpoint = "/auth" }));

        Assert.Equal(200, (int)response["status_code"]!);
        Assert.Equal(hdp.Url, StoredHdpInfo().Url);
    }

    [Fact]
    public async Task RegistrationIsPostedReadAndDeletedAndASecondPostConflicts()
    {
        await Login();
        // The state reads 0 before registration and 1 after it.
        Assert.Equal(0, await ServerState());

        Assert.Equal(HttpStatusCode.NoContent, (await Register("inv-1")).StatusCode);
        // A second registration with a different inventory is refused while one already exists.
        Assert.Equal(HttpStatusCode.Conflict, (await Register("inv-2")).StatusCode);
        Assert.Equal("inv-1", (string?)(await Json(await local.GetAsync("registration")))["inventory_id"]);
        Assert.Equal(1, await ServerState());

        Assert.Equal(HttpStatusCode.NoContent, (await basic.DeleteAsync("registration")).StatusCode);
        // Deleting again, with nothing registered, answers BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await basic.DeleteAsync("registration")).StatusCode);
        // Unlike hdp/info, the GET here still succeeds after the delete and carries a null
        // inventory_id.
        Assert.Null((string?)(await Json(await basic.GetAsync("registration")))["inventory_id"]);
    }

    [Fact]
    public async Task AcquireTokenNeedsTheSignatureOfTheStoredHdpToken()
    {
        // The agent's login response carries a signature, which acquire checks against the stored
        // HDP token.
        var signature = (string?)(await Json(await Login()))["signature"];

        // Appending one character is enough to make the signature mismatch.
        var wrong = await local.PostAsJsonAsync("auth/tokens/acquire", new { signature = signature + "x" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal(ErrorCode.InvalidSignature, (int)(await Json(wrong))["error"]!["code"]!);

        // The matching signature is sent from a BusinessAgent-role client; the access token it
        // gets back must then open hdp/info on its own.
        var agent = host.CreateAuthorizedClient(JwtRole.BusinessAgent);
        var pair = await Json(await agent.PostAsJsonAsync("auth/tokens/acquire", new { signature }));
        Assert.Equal(HttpStatusCode.OK, (await Bearer((string)pair["access_token"]!).GetAsync("hdp/info")).StatusCode);
    }

    [Fact]
    public async Task RefreshTokenRenewsAnExpiredAccessToken()
    {
        // The refresh token comes from the agent's own service and serves as the bearer, while the
        // body carries an access token that expired ten minutes ago.
        var refresh = Bearer(host.GetService<IAuthenticationService>().GenerateRefreshToken());

        var pair = await Json(await refresh.PostAsJsonAsync("auth/tokens/refresh",
            new { access_token = Token(JwtRole.Basic, DateTime.Now.AddMinutes(-10)) }));
        var invalid = await refresh.PostAsJsonAsync("auth/tokens/refresh", new { access_token = "not.a.token" });

        Assert.Equal(HttpStatusCode.OK, (await Bearer((string)pair["access_token"]!).GetAsync("registration")).StatusCode);
        // A malformed access token gives Forbidden, whereas an expired refresh token in the next
        // test gives Unauthorized.
        Assert.Equal(HttpStatusCode.Forbidden, invalid.StatusCode);
    }

    [Fact]
    public async Task AnExpiredRefreshTokenIsRejected()
    {
        // With expires ten minutes ago, Token sets notBefore to forty minutes ago, so the token is
        // well formed and correctly signed but past its lifetime.
        var refresh = Bearer(Token(JwtRole.Refresh, DateTime.Now.AddMinutes(-10)));

        var response = await refresh.PostAsJsonAsync("auth/tokens/refresh",
            new { access_token = host.GetService<IAuthenticationService>().GenerateAccessToken() });

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task AddressChangePassSendsTheInventorysNewAddress()
    {
        // An adapter with both an IPv4 address and a MAC is needed so that the inventory's MAC
        // matches a real interface; First throws if the machine has none.
        var adapter = NetworkUtils.GetAvailableNetworkInterfaces()
            .First(ni => NetworkUtils.GetIpv4Addresses(ni).Length > 0 && NetworkUtils.GetMacAddress(ni) != "");
        await Login();
        // The inventory starts at an address that differs from the adapter's real one, and
        // registering it is what links this agent to it.
        var inventoryId = await CreateInventory("10.9.9.9", NetworkUtils.GetMacAddress(adapter));
        await Register(inventoryId);

        // The handler is invoked directly instead of waiting for the system to raise an
        // address-change event.
        new NetworkAddressChangeEventHandler().Handle();

        Assert.Equal(NetworkUtils.GetIpv4Addresses(adapter)[0], (string)HdpUtils.GetInventory(inventoryId)!.hostname);
    }

    public void Dispose()
    {
        using var db = new AppDbContext();
        db.HdpInfo.RemoveRange(db.HdpInfo);
        db.Registration.RemoveRange(db.Registration);
        db.HdpBusinesses.RemoveRange(db.HdpBusinesses);
        db.SaveChanges();
    }

    /// <summary>
    /// The default is the right password; only the first test passes a wrong one.
    /// </summary>
    private Task<HttpResponseMessage> Login(string password = HdpStubFixture.Password) =>
        local.PostAsJsonAsync("hdp/login", new { url = hdp.Url, username = HdpStubFixture.Username, password });

    private Task<HttpResponseMessage> Register(string inventoryId) =>
        basic.PostAsJsonAsync("registration", new { hdp_uuid = "hdp-1", inventory_id = inventoryId });

    private async Task<int> ServerState() => (int)(await Json(await basic.GetAsync("registration/state")))["state"]!;

    /// <summary>
    /// An inventory on the stand-in whose address is the given one, on an adapter of the given MAC.
    /// </summary>
    private async Task<string> CreateInventory(string address, string macAddress)
    {
        // Port and TLS are fixed. The given address is used both as the inventory's address and as
        // the address of its one network interface.
        var payload = new
        {
            name = "timeback", address, port = 11172, tls = true,
            network_interfaces = new[] { new { ipv4_address = address, mac_address = macAddress } }
        };
        var response = await Json(await local.PostAsJsonAsync("hdp/invoke-api",
            new { method = "POST", endpoint = "/inventories", payload }));
        return (string)JsonNode.Parse((string)response["content"]!)!["id"]!;
    }

    private static HdpInfo StoredHdpInfo()
    {
        using var db = new AppDbContext();
        // Single throws unless exactly one row exists, so each caller also asserts that login left
        // one HdpInfo.
        return db.HdpInfo.Single();
    }

    private static async Task<JsonNode> Json(HttpResponseMessage response) =>
        JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

    private HttpClient Bearer(string token)
    {
        // The client carries no credentials except the given bearer token, so only that token
        // decides access.
        var client = host.CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }

    /// <summary>
    /// A token of the role signed as the agent signs its own, expiring at the given time.
    /// </summary>
    private string Token(string role, DateTime expires)
    {
        var config = host.GetService<IConfiguration>();
        // Issuer, audience and key match the agent's own signing. notBefore lies 30 minutes before
        // expires: for expires at 12:00 the token is valid from 11:30.
        return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(config["JWT:Issuer"], config["JWT:Audience"],
            [new Claim(ClaimTypes.Role, role)], expires.AddMinutes(-30), expires,
            new SigningCredentials(JwtSecurityKey.Key, SecurityAlgorithms.HmacSha256)));
    }
}
