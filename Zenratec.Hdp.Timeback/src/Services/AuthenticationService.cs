using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Runtime.InteropServices;
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Authentication;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils.PInvoke;

namespace Zenratec.Hdp.Timeback.Services;

/// <summary>
/// Issues the agent's own tokens, signed with <see cref="JwtSecurityKey.Key"/>, with issuer and
/// audience from JWT:Issuer and JWT:Audience.
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    /// <summary>
    /// The results of <see cref="TryLogin"/>; the failures are also the error codes of auth/login.
    /// </summary>
    public static class LoginResult
    {
        public const int SUCCESS = 0;
        public const int INVALID_USERNAME_OR_PASSWORD = 1;
        public const int NOT_ADMIN_USER = 2;
    }

    private const int AccessTokenMinutes = 30;
    private const int RefreshTokenDays = 30;
    private const int LOGON32_LOGON_NETWORK = 3;
    private const int LOGON32_PROVIDER_DEFAULT = 0;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUser(string? username, string domain, string? password, int logonType,
                                         int logonProvider, out IntPtr token);

    private readonly ILogger<AuthenticationService> logger;
    private readonly IConfiguration configuration;

    public AuthenticationService(ILogger<AuthenticationService> logger, IConfiguration configuration)
    {
        this.logger = logger;
        this.configuration = configuration;
    }

    /// <summary>
    /// Serves tokens of the Local role on the named pipe; blocks for as long as the agent runs.
    /// </summary>
    public void StartAuthServer()
    {
        new AuthServer(logger, configuration).Start();
    }

    public string GenerateAccessToken()
    {
        return GenerateToken([new Claim(ClaimTypes.Role, JwtRole.Basic)], DateTime.Now.AddMinutes(AccessTokenMinutes));
    }

    public string GenerateRefreshToken()
    {
        return GenerateToken([new Claim(ClaimTypes.Role, JwtRole.Refresh)], DateTime.Now.AddDays(RefreshTokenDays));
    }

    /// <summary>
    /// Issues a new access token with the roles of the given one, which must carry this agent's
    /// signature, issuer and audience; its expiry is not checked.
    /// </summary>
    public string RefreshToken(string accessToken)
    {
        var parameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = false,
            ValidateIssuerSigningKey = true,
            ValidIssuer = configuration["JWT:Issuer"],
            ValidAudience = configuration["JWT:Audience"],
            IssuerSigningKey = JwtSecurityKey.Key,
        };

        ClaimsPrincipal principal;
        try
        {
            principal = new JwtSecurityTokenHandler().ValidateToken(accessToken, parameters, out _);
        }
        catch (Exception ex) when (ex is ArgumentException or SecurityTokenException)
        {
            throw new RefreshTokenException(ex.Message);
        }

        return GenerateToken(principal.FindAll(ClaimTypes.Role), DateTime.Now.AddMinutes(AccessTokenMinutes));
    }

    /// <summary>
    /// Logs the Windows account on and looks for BUILTIN\Administrators in its token.
    /// </summary>
    public int TryLogin(Credential credential)
    {
        if (!LogonUser(credential.Username, ".", credential.Password, LOGON32_LOGON_NETWORK,
                       LOGON32_PROVIDER_DEFAULT, out IntPtr token))
        {
            logger.LogWarning($"Failed to log on '{credential.Username}'. (ERR={Marshal.GetLastWin32Error()})");
            return LoginResult.INVALID_USERNAME_OR_PASSWORD;
        }

        try
        {
            foreach (var group in Win32Api.GetTokenGroups(token))
            {
                if (group.Sid.Equals("S-1-5-32-544"))
                {
                    return LoginResult.SUCCESS;
                }
            }
            return LoginResult.NOT_ADMIN_USER;
        }
        finally
        {
            Kernel32.CloseHandle(token);
        }
    }

    private string GenerateToken(IEnumerable<Claim> claims, DateTime expires)
    {
        var token = new JwtSecurityToken(
            configuration["JWT:Issuer"], configuration["JWT:Audience"], claims,
            signingCredentials: new SigningCredentials(JwtSecurityKey.Key, SecurityAlgorithms.HmacSha256),
            expires: expires
        );
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
