using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Zenratec.Hdp.Timeback.Services.Authentication;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Timeback.Tests.Agent.Host;

/// <summary>
/// The agent started through its own Program.Main and WebApp (the console start), served by the
/// test server, over a temporary data folder: ProgramData is set for the whole test run before any
/// test, SystemDrive=C:. WebApp.App and the signing key are process-wide, so one host serves every
/// test: use [Collection(AgentHostCollection.Name)] and take an AgentHostFixture in the constructor.
/// </summary>
public sealed class AgentHostFixture : WebApplicationFactory<Zenratec.Hdp.Timeback.Program>
{
    public static readonly string ProgramData = Directory.CreateTempSubdirectory("timeback-").FullName;

    [ModuleInitializer]
    internal static void SetEnvironment()
    {
        Environment.SetEnvironmentVariable("ProgramData", ProgramData);
        Environment.SetEnvironmentVariable("SystemDrive", "C:");
    }

    public AgentHostFixture()
    {
        ClientOptions.BaseAddress = new Uri("https://localhost");
        _ = Server;
    }

    /// <summary>The agent's data folder (database.db, key_0, logs).</summary>
    public string DataFolder => Zenratec.Hdp.Timeback.Globals.Application.ProgramDataFolder;

    public T GetService<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// A client sending a token of the role: Basic and Refresh as the agent's AuthenticationService
    /// makes them, other roles (Local, BusinessAgent) signed as AuthServer signs the pipe's token.
    /// </summary>
    public HttpClient CreateAuthorizedClient(string role = JwtRole.Basic)
    {
        var auth = GetService<IAuthenticationService>();
        var token = role switch
        {
            JwtRole.Basic => auth.GenerateAccessToken(),
            JwtRole.Refresh => auth.GenerateRefreshToken(),
            _ => CreateToken(role),
        };
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    private string CreateToken(string role)
    {
        var config = GetService<IConfiguration>();
        var token = new JwtSecurityToken(config["JWT:Issuer"], config["JWT:Audience"],
            [new Claim(ClaimTypes.Role, role)], expires: DateTime.Now.AddMinutes(30),
            signingCredentials: new SigningCredentials(JwtSecurityKey.Key, SecurityAlgorithms.HmacSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        SqliteConnection.ClearAllPools();
    }
}

[CollectionDefinition(Name)]
public class AgentHostCollection : ICollectionFixture<AgentHostFixture>
{
    public const string Name = "Agent host";
}
