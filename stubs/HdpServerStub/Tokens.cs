// Stand-in for the HDP server: the account and the JWT pairs it hands out (see Program.cs).
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace HdpServerStub;

/// <summary>Settings of the stand-in, section "Hdp" of appsettings.json or --Hdp:Name=value.</summary>
public class StubOptions
{
    public string Name { get; set; } = "HDP stand-in";
    public string Username { get; set; } = "admin";
    public string Password { get; set; } = "";
    /// <summary>When set, login also needs this TOTP / security code.</summary>
    public string? SecurityCode { get; set; }
    public string HdpUuid { get; set; } = Guid.NewGuid().ToString();
    public string UserUuid { get; set; } = Guid.NewGuid().ToString();
    /// <summary>Seconds.</summary>
    public int AccessTokenLifetime { get; set; } = 3600;
    /// <summary>Seconds.</summary>
    public int RefreshTokenLifetime { get; set; } = 604800;
    public string? JoinKey { get; set; }
    /// <summary>Answer of management/bind; empty means this server's own base URL.</summary>
    public string? ManagementUrl { get; set; }
    /// <summary>hdpURL handed out by the management API; empty means this server's own base URL.</summary>
    public string? BackupServerUrl { get; set; }
    /// <summary>Folder served under hdp-agent/files/.</summary>
    public string? FilesDir { get; set; }
    /// <summary>Register a new inventory with its agent (POST registration), as HDP does.</summary>
    public bool RegisterInventories { get; set; } = true;
    public TemplateOptions Template { get; set; } = new();
}

public class TemplateOptions
{
    public string Name { get; set; } = "Default policy";
    public bool BackupInstantly { get; set; }
    public int[] TriggerEvents { get; set; } = [];
    public string BackupScope { get; set; } = "entireDevice";
    /// <summary>JSON of the schedule object, e.g. {"scheduleType":"manually"}.</summary>
    public string Schedule { get; set; } = "{\"scheduleType\":\"manually\"}";
}

public record TokenPair(string access_token, string refresh_token);

/// <summary>Issues and checks HS256 JWTs signed with a key made at start.</summary>
public class TokenService(StubOptions options)
{
    public const string Access = "access", Refresh = "refresh";

    private readonly SymmetricSecurityKey key = new(RandomNumberGenerator.GetBytes(32));
    private readonly JwtSecurityTokenHandler handler = new() { MapInboundClaims = false };

    public TokenPair IssuePair() =>
        new(Issue(Access, options.AccessTokenLifetime), Issue(Refresh, options.RefreshTokenLifetime));

    private string Issue(string type, int seconds)
    {
        var now = DateTime.UtcNow;
        var token = new JwtSecurityToken(
            issuer: options.HdpUuid,
            claims:
            [
                new Claim("hdp_uuid", options.HdpUuid),
                new Claim("user_uuid", options.UserUuid),
                new Claim("name", options.Username),
                new Claim("token_type", type),
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString())
            ],
            notBefore: now,
            expires: now.AddSeconds(seconds),
            signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
        return handler.WriteToken(token);
    }

    /// <summary>The user uuid of a token signed here, of the given type and (unless told) not expired; else null.</summary>
    public string? Validate(string? token, string type, bool checkLifetime = true)
    {
        if (string.IsNullOrEmpty(token))
            return null;
        try
        {
            handler.ValidateToken(token, new TokenValidationParameters
            {
                ValidIssuer = options.HdpUuid,
                ValidateAudience = false,
                ValidateLifetime = checkLifetime,
                ClockSkew = TimeSpan.Zero,
                IssuerSigningKey = key
            }, out var validated);
            var jwt = (JwtSecurityToken)validated;
            return jwt.Payload["token_type"] as string == type ? jwt.Payload["user_uuid"] as string : null;
        }
        catch (Exception e) when (e is SecurityTokenException or ArgumentException)
        {
            return null;
        }
    }
}
