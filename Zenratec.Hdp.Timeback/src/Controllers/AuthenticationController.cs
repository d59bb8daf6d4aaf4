/*
 * Exposes endpoints under "auth" that hand out access and refresh token pairs. Login passes the
 * credential to the injected authentication service and turns its result into 200 with tokens or
 * 401 with an error code. AcquireToken compares a client-supplied signature with the signature of
 * the access token stored in the single HdpInfo row. RefreshToken asks the service to exchange an
 * access token and turns a RefreshTokenException into 403. Each success path builds the pair from
 * two separate service calls, so a new refresh token is generated every time.
 */
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services;
using Zenratec.Hdp.Timeback.Services.Interfaces;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.IdentityModel.Tokens.Jwt;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace Zenratec.Hdp.Timeback.Controllers
{
    [ApiController]
    [Route("auth")]
    [Produces("application/json")]
    public class AuthenticationController : ControllerBase
    {
        private IAuthenticationService _authenticationService;

        public AuthenticationController(IAuthenticationService service)
        {
            _authenticationService = service;
        }

        [HttpPost]
        [Route("login")]
        public IActionResult Login(Credential credential)
        {
            var result = _authenticationService.TryLogin(credential);
            // Any LoginResult other than the three handled cases escapes the action as an
            // exception instead of producing a response body.
            switch (result)
            {
                case AuthenticationService.LoginResult.SUCCESS:
                    return Ok(new AccessTokenPair
                    {
                        AccessToken = _authenticationService.GenerateAccessToken(),
                        RefreshToken = _authenticationService.GenerateRefreshToken(),
                    });
                case AuthenticationService.LoginResult.INVALID_USERNAME_OR_PASSWORD:
                    return Unauthorized(new ErrorResponse
                    {
                        Error = { Code = AuthenticationService.LoginResult.INVALID_USERNAME_OR_PASSWORD, Message = "Invalid username or password." },
                    });
                case AuthenticationService.LoginResult.NOT_ADMIN_USER:
                    return Unauthorized(new ErrorResponse
                    {
                        Error = { Code = AuthenticationService.LoginResult.NOT_ADMIN_USER, Message = "The user does not have administrative privileges." }
                    });
                default:
                    throw new Exception($"Got unexpected result: {result}.");
            }
        }

        [HttpPost]
        [Route("tokens/acquire")]
        [Authorize(Roles = $"{Roles.Local},{Roles.BusinessAgent}")]
        public IActionResult AcquireToken(AcquireTokenPayload payload)
        {
            using var db = new AppDbContext();
            // SingleOrDefault returns null for an empty table and throws if more than one row
            // exists.
            var hdpInfo = db.HdpInfo.SingleOrDefault();
            if (hdpInfo == null)
            {
                return Unauthorized(new ErrorResponse
                {
                    Error = { Code = ErrorCode.MissingHdpInformation, Message = "No HDP information." }
                });
            }
            // The stored token is only parsed here, not validated; RawSignature is its third
            // dot-separated segment, and a malformed token throws.
            var token = new JwtSecurityToken(hdpInfo.AccessToken);
            // String Equals is ordinal and case-sensitive, so the signature must match exactly; a
            // null payload signature is rejected.
            if (!token.RawSignature.Equals(payload.Signature))
            {
                return Unauthorized(new ErrorResponse
                {
                    Error = { Code = ErrorCode.InvalidSignature, Message = "Invalid signature." }
                });
            }
            return Ok(new AccessTokenPair
            {
                AccessToken = _authenticationService.GenerateAccessToken(),
                RefreshToken = _authenticationService.GenerateRefreshToken(),
            });
        }

        [HttpPost]
        [Route("tokens/refresh")]
        [Authorize(Roles = "Refresh")]
        public IActionResult RefreshToken(RefreshTokenPayload payload)
        {
            try
            {
                return Ok(new AccessTokenPair
                {
                    AccessToken = _authenticationService.RefreshToken(payload.AccessToken),
                    RefreshToken = _authenticationService.GenerateRefreshToken(),
                });
            }
            catch (RefreshTokenException)
            {
                // Returns 403 rather than 401, and leaves the error code at its default.
                return StatusCode(403, new ErrorResponse
                {
                    Error = { Message = "Invalid access token." }
                });
            }
        }
    }
}
