/*
 * Serves the auth endpoints that hand out access/refresh token pairs. Login checks the credentials
 * through the injected authentication service and maps each LoginResult to either a token pair or
 * a 401. AcquireToken opens the SQLite context, reads the single stored HDP record, and compares
 * the raw signature of its stored access token with the signature in the payload. RefreshToken
 * asks the service for a new access token derived from the old one. Every success path builds a
 * fresh pair by calling GenerateAccessToken and GenerateRefreshToken on the same service.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Controllers;

[ApiController]
[Route("auth")]
[Produces("application/json")]
public class AuthenticationController : ControllerBase
{
    private IAuthenticationService authService;

    public AuthenticationController(IAuthenticationService service)
    {
        authService = service;
    }

    // ===== POST auth/login =====
    //
    [HttpPost]
    [Route("login")]
    public IActionResult Login(Credential credential)
    {
        // TryLogin yields a LoginResult, and the switch below turns each known value into a
        // response. A new enum member needs its own case, or it reaches the default and throws.
        var result = authService.TryLogin(credential);
        IActionResult actResult;

        switch (result)
        {
            case LoginResult.Success:
                actResult = Ok(new AccessTokenPair()
                {
                    AccessToken = authService.GenerateAccessToken(),
                    RefreshToken = authService.GenerateRefreshToken()
                });
                break;

            case LoginResult.InvalidUserPassword:
                // The error code sent to the client is the integer value of the LoginResult
                // itself. The initializer fills the Error object the response already holds
                // instead of creating a new one.
                actResult = Unauthorized(new ErrorResponse()
                {
                    Error = { Code = (int)LoginResult.InvalidUserPassword, Message = "Invalid username or password." }
                });
                break;

            case LoginResult.UserNotInAdminGroup:
                actResult = Unauthorized(new ErrorResponse()
                {
                    Error =
                    {
                        Code = (int)LoginResult.UserNotInAdminGroup,
                        Message = "The user does not have administrative privileges."
                    }
                });
                break;

            default:
                throw new Exception($"Got unexpected result: {result}.");
        }

        return actResult;
    }

    // ===== POST auth/tokens/acquire =====
    //
    [HttpPost]
    [Route("tokens/acquire")]
    [Authorize(Roles = $"{Roles.Local},{Roles.BusinessAgent}")] // The only policies that can access this API.
    public IActionResult AcquireToken(AcquireTokenPayload payload)
    {
        using (var context = new AppDbContext())
        {
            // SingleOrDefault returns null when the table is empty, which gives the
            // MissingHdpInformation 401. It throws if more than one row exists.
            var hdpInfo = context.HdpInfo.SingleOrDefault();
            if (hdpInfo == null)
            {
                return Unauthorized(new ErrorResponse()
                {
                    Error = { Code = ErrorCode.MissingHdpInformation, Message = "No HDP information." }
                });
            }

            // Parses the stored token only to read its signature segment. Equals is an ordinal,
            // case-sensitive match against the payload, so any difference gives InvalidSignature.
            var parts = new JwtSecurityToken(hdpInfo.AccessToken);
            if (!parts.RawSignature.Equals(payload.Signature))
            {
                return Unauthorized(new ErrorResponse()
                {
                    Error = { Code = ErrorCode.InvalidSignature, Message = "Invalid signature." }
                });
            }
        }

        return Ok(new AccessTokenPair()
        {
            AccessToken = authService.GenerateAccessToken(),
            RefreshToken = authService.GenerateRefreshToken()
        });
    }

    // ===== POST auth/tokens/refresh =====
    //
    [HttpPost]
    [Route("tokens/refresh")]
    [Authorize(Roles = Roles.Refresh)] // The only policy that can access this API.
    public IActionResult RefreshToken(RefreshTokenPayload payload)
    {
        try
        {
            // A RefreshTokenException from the service is reported as 403. The new refresh token
            // is generated only after the access token refresh succeeds.
            var newAccessToken = authService.RefreshToken(payload.AccessToken);
            var newRefreshToken = authService.GenerateRefreshToken();

            return Ok(new AccessTokenPair() { AccessToken = newAccessToken, RefreshToken = newRefreshToken });
        }
        catch (RefreshTokenException)
        {
            return StatusCode(403, new ErrorResponse() { Error = { Message = "Invalid access token." } });
        }
    }
}
