/*
 * Exposes BMR operations to callers holding the Local role: version lookup, driver listing and
 * installation, running wpeutil, and network adapter setup. Each action forwards its request to
 * the injected IBmrService and turns thrown exceptions into HTTP errors. A BmrException carries
 * its own code and message into the body, while other exceptions are logged and answered with an
 * empty ErrorResponse and 500. Successful commands return 204 No Content.
 */
using System.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Controllers;

[ApiController]
[Authorize(Roles = Roles.Local)]
[Route("bmr")]
[Produces("application/json")]
public class BmrController : ControllerBase
{
    private ILogger<BmrController> logger;
    private IBmrService bmrService;

    public BmrController(ILogger<BmrController> logger, IBmrService bmrService)
    {
        this.logger = logger;
        this.bmrService = bmrService;
    }

    // ===== GET bmr/version =====
    //
    [HttpGet("version")]
    public IActionResult GetVersionInfo()
    {
        var versionInfo = bmrService.GetVersion();
        return Ok(versionInfo);
    }

    // ===== GET bmr/drivers =====
    //
    [HttpGet]
    [Route("drivers")]
    public IActionResult GetDrivers()
    {
        try
        {
            var drivers = bmrService.GetDrivers();
            // Wrapped in an anonymous object so the JSON body is an object whose Drivers member
            // holds the service result.
            return Ok(new { Drivers = drivers });
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(500, new ErrorResponse());
        }
    }

    // ===== POST bmr/drivers/install =====
    //
    [HttpPost]
    [Route("drivers/install")]
    public IActionResult InstallDriver(InstallDriverRequest request)
    {
        // Catch order matters here, because the general Exception clause would otherwise take the
        // two specific types. A missing INF file gives 400, a BmrException gives 501 with its
        // code, and anything else gives 500.
        try
        {
            bmrService.InstallDriver(request.InfPath);
            return NoContent();
        }
        catch (FileNotFoundException ex)
        {
            logger.LogError(ex.ToString());
            return BadRequest(new ErrorResponse() { Error = { Message = "No such file." } });
        }
        catch (BmrException ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(501, new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(500, new ErrorResponse());
        }
    }

    // ===== POST bmr/wpeutil =====
    //
    [HttpPost]
    [Route("wpeutil")]
    public IActionResult ExecuteWpeutil(WpeUtilRequest request)
    {
        var operation = request.Operation;
        // Only the exact strings reboot and shutdown pass. The comparison is ordinal and
        // case-sensitive, so "Reboot" is refused with 400 before the service is called.
        if (!operation.Equals("reboot") && !operation.Equals("shutdown"))
        {
            return BadRequest(new ErrorResponse() { Error = { Message = "Invalid operation." } });
        }

        try
        {
            bmrService.ExecuteWpeutil(operation);
            return NoContent();
        }
        catch (BmrException ex)
        {
            // Here a BmrException answers 500, and a new ErrorModel is built explicitly instead of
            // filling the existing one.
            var response = new ErrorResponse()
            {
                Error = new ErrorResponse.ErrorModel() { Code = ex.Code, Message = ex.Message }
            };
            return StatusCode(500, response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(500, new ErrorResponse());
        }
    }

    // ===== POST bmr/network-adapters/configure =====
    //
    [HttpPost]
    [Route("network-adapters/configure")]
    public IActionResult SetNetworkAdapter(SetNetworkRequest request)
    {
        try
        {
            bmrService.SetNetworkAdapter(request);
            return NoContent();
        }
        catch (BmrException ex)
        {
            var response = new ErrorResponse()
            {
                Error = new ErrorResponse.ErrorModel() { Code = ex.Code, Message = ex.Message }
            };
            // A BmrException from adapter configuration answers 501 with the service's code and
            // message. The whole request object is passed to the service unchanged.
            return StatusCode(501, response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(500, new ErrorResponse());
        }
    }
}
