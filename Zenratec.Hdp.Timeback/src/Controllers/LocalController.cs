/*
 * Serves the local client and business agent. It provides web socket streams for events and NAS
 * discovery, and system queries for the IP address, device info and recent event logs. It also
 * handles product id failover, traceroute, and replacing the stored HDP business entry. Most
 * actions pass straight to the system, log, debug or web socket services. This controller adds
 * per-action role gates, input range and format checks, and the mapping of a missing HDP record to
 * 400.
 */
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using DeviceInfo = Zenratec.Hdp.Timeback.Models.DeviceInfo;

namespace Zenratec.Hdp.Timeback.Controllers;

[Route("local")]
[ApiController]
[Produces("application/json")]
public class LocalController : ControllerBase
{
    private readonly ILogger<LocalController> _logger;
    private readonly IDebugService _debugService;
    private readonly ILogService _logService;
    private readonly ISystemService _systemService;
    private readonly IWebSocketService _webSocketService;

    public LocalController(ILogger<LocalController> logger, IDebugService debugService, ILogService logService,
        ISystemService systemService, IWebSocketService webSocketService)
    {
        _logger = logger;
        _debugService = debugService;
        _logService = logService;
        _systemService = systemService;
        _webSocketService = webSocketService;
    }

    [HttpGet, Route("events")]
    [Authorize(Roles = Roles.Local)]
    public async Task CreateLocalWebSocket()
    {
        if (HttpContext.WebSockets.IsWebSocketRequest)
        {
            using WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync();
            // The handler task is awaited, so the socket's using scope ends only once it is closed.
            await _webSocketService.HandleLocalWebSocket(webSocket);
        }
        else
        {
            HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
        }
    }

    [HttpGet, Route("ip-address")]
    [Authorize(Roles = $"{Roles.Local},{Roles.BusinessAgent}")]
    public IActionResult GetIpAddress([FromQuery] GetIpAddressRequest request)
    {
        try
        {
            // A NoHdpInfo error from the service becomes 400. Any other invocation error or
            // exception is logged and becomes 500 with an empty ErrorResponse.
            string ipAddress = _systemService.GetIpAddress(request);
            return Ok(new { ipAddress });
        }
        catch (HdpApiInvocationException e)
        {
            _logger.LogError(e.ToString());
            if (e.Error == HdpApiInvocationError.NoHdpInfo)
            {
                return BadRequest(new ErrorResponse
                {
                    Error =
                    {
                        Message = "No HDP information."
                    }
                });
            }
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse());
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse());
        }
    }

    [HttpGet, Route("device-info")]
    [Authorize(Roles = $"{Roles.Local},{Roles.BusinessAgent}")]
    public IActionResult GetDeviceInfo()
    {
        DeviceInfo response = _systemService.GetDeviceInfo();
        return Ok(response);
    }

    [HttpPost, Route("product-id")]
    [Authorize(Roles = $"{Roles.Local},{Roles.BusinessAgent}")]
    public IActionResult EnableProductIdFailover([FromBody] FailoverProductId? request)
    {
        // A null body or an empty product id passes validation and reaches the service as null or
        // empty. Only a non-empty value that Guid.TryParse rejects gives 400. The response carries
        // whatever id the service returns, not necessarily the one sent.
        string? productId = request?.ProductId;
        if (!string.IsNullOrEmpty(productId) && !Guid.TryParse(productId, out _))
        {
            return BadRequest(new ErrorResponse()
            {
                Error =
                {
                    Message = "Invalid product id.",
                },
            });
        }

        string trackedProductId = _systemService.EnableProductIdFailover(productId);
        FailoverProductId response = new()
        {
            ProductId = trackedProductId,
        };
        return Ok(response);
    }

    [HttpGet, Route("nas-devices")]
    [Authorize(Roles = Roles.Local)]
    public async Task SearchNasDevices()
    {
        if (HttpContext.WebSockets.IsWebSocketRequest)
        {
            using WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync();
            _webSocketService.SearchNas(webSocket);
        }
        else
        {
            // Non-upgrade requests get 405 here, whereas the events route answers them with 400.
            HttpContext.Response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
        }
    }

    /// <summary>
    /// Gets recent logs for displaying to the user.
    /// </summary>
    /// <param name="limit">
    /// Maximum number of logs to be returned.
    /// </param>
    [HttpGet, Route("logs")]
    [Authorize(Roles = $"{Roles.Local},{Roles.BusinessAgent}")]
    public IActionResult GetEventLogs(int limit = 300)
    {
        // The limit must lie in 1..500, and 300 applies when the query omits it. For example,
        // ?limit=0 or ?limit=501 gives 400 without calling the service.
        if (limit < 1 || limit > 500)
        {
            return BadRequest();
        }

        EventLog[] logs = _logService.GetEventLogs(limit);
        // The logs are wrapped in a data property rather than returned as a bare array.
        return Ok(new { data = logs });
    }

    [HttpGet, Route("traceroute")]
    [Authorize(Roles = Roles.Local)]
    public IActionResult TraceRoute([FromQuery] TraceRouteRequest request)
    {
        TraceRouteResult response = _debugService.TraceRoute(request);
        return Ok(response);
    }

    [HttpPut, Route("hdp-business")]
    [Authorize(Roles = $"{Roles.Local},{Roles.BusinessAgent}")]
    public IActionResult PutHdpBusinessInfo([FromBody] PutHdpBusinessInfoRequest request)
    {
        using AppDbContext db = new();
        // An HDP record must exist before a business entry can be stored, otherwise the request
        // gets 400.
        if (!db.HdpInfo.Any())
        {
            return BadRequest(new ErrorResponse
            {
                Error =
                {
                    Message = "No HDP information.",
                },
            });
        }

        // Every existing business row is removed before the new one is added, so at most one
        // remains. A single SaveChanges commits the removal and the insert together.
        db.HdpBusinesses.RemoveRange(db.HdpBusinesses);
        db.HdpBusinesses.Add(new HdpBusiness
        {
            Url = request.Url,
            ConnectionKey = request.ConnectionKey,
        });
        db.SaveChanges();

        _logger.LogInformation("Added HDPB: " + request.Url);
        return NoContent();
    }
}
