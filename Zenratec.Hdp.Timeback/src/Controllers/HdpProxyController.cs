/*
 * Fronts the HDP server for local clients under the "hdp" route. Login and arbitrary API calls go
 * to the proxy service. The stored HDP connection record is read directly, replaced through the
 * service, or deleted directly in the database. Each action turns the service's typed exceptions
 * into HTTP statuses with numbered error codes, and anything unexpected becomes 500 with an empty
 * ErrorResponse. The controller has no class-level Authorize, so each action's own role attribute
 * decides who may call it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Exceptions;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using HttpRequestException = Zenratec.Hdp.Timeback.Utils.HttpRequestException;

namespace Zenratec.Hdp.Timeback.Controllers;

[Route("hdp"), ApiController]
[Produces("application/json")]
public class HdpProxyController : ControllerBase
{
    private readonly ILogger<HdpProxyController> _logger;
    private readonly IHdpProxyService _service;

    public HdpProxyController(ILogger<HdpProxyController> logger, IHdpProxyService service)
    {
        _logger = logger;
        _service = service;
    }

    [Authorize(Roles = Roles.Local)]
    [HttpPost, Route("login")]
    public IActionResult LoginHdp([FromBody] HdpLoginRequest request)
    {
        try
        {
            HdpJwt jwt = _service.Login(request);
            return Ok(jwt);
        }
        catch (HdpLoginException e)
        {
            _logger.LogError(e.Error.ToString());
            // AuthError gives 401 carrying the exception's own ErrorCode, ApiNotFound gives 501
            // with code 256, and any other login error gives 500.
            return e.Error switch
            {
                HdpLoginError.AuthError => Unauthorized(new ErrorResponse
                {
                    Error =
                    {
                        Code = e.ErrorCode,
                        Message = "Failed to login to HDP.",
                    },
                }),
                HdpLoginError.ApiNotFound => StatusCode(StatusCodes.Status501NotImplemented, new ErrorResponse
                {
                    Error =
                    {
                        Code = 256,
                        Message = "The destination server does not have the login API.",
                    },
                }),
                _ => StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse()),
            };
        }
        catch (HttpRequestException e)
        {
            _logger.LogError(e.ToString());
            // Failures of the outbound HTTP call are reported as 501 rather than 500, with a body
            // that the exception builds itself.
            return StatusCode(StatusCodes.Status501NotImplemented, e.GetErrorResponse());
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse());
        }
    }

    [Authorize(Roles = $"{Roles.Local},{Roles.BusinessAgent}")]
    [HttpPost, Route("invoke-api")]
    public IActionResult InvokeApi([FromBody] HdpApiRequest request)
    {
        try
        {
            HdpApiResponse response = _service.InvokeApi(request);
            return Ok(response);
        }
        catch (HdpApiInvocationException e)
        {
            // Codes are numbered per endpoint, so 256 means invalid method (400), expired HDP
            // session (401) or missing HDP info (501) depending on the error. An unlisted error
            // value throws AssertionFailedException from inside this catch clause, and C# does not
            // route it to the sibling handlers below, so it leaves the action.
            return e.Error switch
            {
                HdpApiInvocationError.InvalidMethod => BadRequest(new ErrorResponse
                {
                    Error =
                    {
                        Code = 256,
                        Message = "Invalid method.",
                    },
                }),
                HdpApiInvocationError.PayloadNotAllowed => BadRequest(new ErrorResponse
                {
                    Error =
                    {
                        Code = 257,
                        Message = "GET and DELETE requests cannot have payload.",
                    },
                }),
                HdpApiInvocationError.SessionExpired => Unauthorized(new ErrorResponse
                {
                    Error =
                    {
                        Code = 256,
                        Message = "HDP token has expired.",
                    },
                }),
                HdpApiInvocationError.NoHdpInfo => StatusCode(StatusCodes.Status501NotImplemented, new ErrorResponse
                {
                    Error =
                    {
                        Code = 256,
                        Message = "No HDP information.",
                    },
                }),
                _ => throw new AssertionFailedException(e.Error)
            };
        }
        catch (HttpRequestException e)
        {
            _logger.LogError(e.ToString());
            return StatusCode(StatusCodes.Status501NotImplemented, e.GetErrorResponse());
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse());
        }
    }

    [Authorize(Roles = $"{Roles.Basic}")]
    [HttpGet, Route("info")]
    public IActionResult GetHdpInfo()
    {
        using AppDbContext db = new();
        // SingleOrDefault expects at most one stored row. An empty table gives 404 here, and more
        // than one row makes SingleOrDefault throw.
        Database.HdpInfo? info = db.HdpInfo.SingleOrDefault();
        if (info == null)
        {
            return NotFound(new ErrorResponse
            {
                Error =
                {
                    Message = "No HDP information.",
                },
            });
        }

        // Only Url and VerifySsl are copied into the response.
        HdpInfoResponse response = new()
        {
            Url = info.Url,
            VerifySsl = info.VerifySsl,
        };
        return Ok(response);
    }

    /// <summary>
    /// Unlike the read and delete actions on this route, updating also admits the Local and
    /// BusinessAgent roles as well as Basic.
    /// </summary>
    [Authorize(Roles = $"{Roles.Basic},{Roles.Local},{Roles.BusinessAgent}")]
    [HttpPost, Route("info")]
    public IActionResult UpdateHdpInfo([FromBody] UpdateHdpInfoRequest request)
    {
        try
        {
            _service.UpdateHdpInfo(request);
            return NoContent();
        }
        catch (UpdateHdpInfoException e)
        {
            _logger.LogError(e.Error.ToString());
            // Codes 256 to 259 distinguish the four validation failures, and all of them share
            // status 501. An unlisted error value throws AssertionFailedException out of the
            // action, as in InvokeApi. With no HttpRequestException handler here, such failures
            // fall to the generic 500.
            return e.Error switch
            {
                UpdateHdpInfoError.NasInaccessible => StatusCode(
                    StatusCodes.Status501NotImplemented, new ErrorResponse
                    {
                        Error =
                        {
                            Code = 256,
                            Message = "The provided NAS URL could not be accessed.",
                        },
                    }
                ),
                UpdateHdpInfoError.InvalidSslCert => StatusCode(
                    StatusCodes.Status501NotImplemented, new ErrorResponse
                    {
                        Error =
                        {
                            Code = 257,
                            Message = "The SSL certificate of the remote server is invalid.",
                        },
                    }
                ),
                UpdateHdpInfoError.TokensRequired => StatusCode(
                    StatusCodes.Status501NotImplemented, new ErrorResponse
                    {
                        Error =
                        {
                            Code = 258,
                            Message = "Access and refresh tokens are required because there is no existing NAS info.",
                        },
                    }
                ),
                UpdateHdpInfoError.InvalidTokens => StatusCode(
                    StatusCodes.Status501NotImplemented, new ErrorResponse
                    {
                        Error =
                        {
                            Code = 259,
                            Message = "The provided tokens are invalid.",
                        },
                    }
                ),
                _ => throw new AssertionFailedException(e.Error)
            };
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse());
        }
    }

    [Authorize(Roles = $"{Roles.Basic}")]
    [HttpDelete, Route("info")]
    public IActionResult DeleteHdpInfo()
    {
        using AppDbContext db = new();
        // The same single-row lookup as GetHdpInfo is used. The URL is logged before the row is
        // removed, and the removal is committed by SaveChanges.
        Database.HdpInfo? info = db.HdpInfo.SingleOrDefault();
        if (info == null)
        {
            return NotFound(new ErrorResponse
            {
                Error =
                {
                    Message = "No HDP information.",
                },
            });
        }

        _logger.LogInformation($"Delete HDP '{info.Url}'.");
        db.HdpInfo.Remove(info);
        db.SaveChanges();
        return NoContent();
    }
}
