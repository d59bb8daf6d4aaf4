using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Zenratec.Hdp.Timeback.Controllers;

/// <summary>
/// Controller to handle requests regarding recovery utility.
/// </summary>
/// <param name="logger"></param>
/// <param name="recoveyService"></param>
[ApiController]
[Authorize(Roles = "Local")]
[Route("recovery")]
[Produces("application/json")]
public class RecoveryController(ILogger<RecoveryController> logger, IRecoveryService recoveyService) : ControllerBase
{
    private readonly ILogger<RecoveryController> logger = logger;
    private readonly IRecoveryService recoveryService = recoveyService;

    /// <summary>
    /// Queries all removable drives.
    /// </summary>
    /// <response code="200">Returns an array of UsbDrive objects, which could be empty.</response>
    /// <response code="500">Error with details.</response>
    [HttpGet("usb-drives")]
    public IActionResult GetRemovableDrives()
    {
        try
        {
            // An empty array is still returned as 200.
            var usbDrives = recoveryService.GetUsbDrives();
            return Ok(new { UsbDrives = usbDrives });
        }
        catch (Exception ex)
        {
            // Failures are logged here and the caller receives a generic 500 body without details.
            logger.LogError(ex.ToString());
            return StatusCode(500, new ErrorResponse());
        }
    }

    /// <summary>
    /// Get the status of Windows Assessment and Deployment Kit (Windows ADK) and Windows Preinstallation Environment (Windows PE).
    /// </summary>
    /// <response code="200">Returns the status of Windows ADK and Windows PE.</response>
    [HttpGet("win-adk/status")]
    public IActionResult GetWinAdkStatus()
    {
        // Has no try block, so an exception goes to the framework's default handling.
        return Ok(recoveryService.GetAdkStatus());
    }

    /// <summary>
    /// Download Windows Assessment and Deployment Kit (Windows ADK) and/or Windows Preinstallation Environment (Windows PE) packages.
    /// </summary>
    /// <response code="200">Returns the path of the directory where the packages were download.</response>
    /// <response code="500">Error with details.</response>
    [HttpPost("win-adk/download")]
    public IActionResult DownloadWinADK(DownloadAdkRequest request)
    {
        try
        {
            // Runs synchronously; the request stays open until the download finishes.
            var exportFolder = recoveryService.DownloadAdk(request);
            return Ok(new { ExportFolder = exportFolder });
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(500, new ErrorResponse());
        }
    }

    /// <summary>
    /// Creates a TimeBack Recovery Utility.
    /// </summary>
    /// <remarks>USB type does not return until the media creation process ends.</remarks>
    /// <response code="204">Started.</response>
    /// <response code="400">Bad request, check body.</response>
    /// <response code="501">Another task is already running.</response>
    /// <response code="500">Error with details.</response>
    [HttpPost("media-creation/start")]
    public IActionResult CreateMedia([FromBody] CreateMediaRequest request)
    {
        try
        {
            // Whether this returns early or after the creation ends depends on the media type, per
            // the remarks above.
            recoveryService.CreateMedia(request);
            return NoContent();
        }
        catch (MediaCreationException mcex)
        {
            logger.LogError(mcex.Error.ToString());
            // An already-running task gives 501 with code 256; validation errors give 400; any
            // other error falls through to 500.
            return mcex.Error switch
            {
                MediaCreationError.TaskAlreadyRunning => StatusCode(501, new ErrorResponse { Error = { Code = 256, Message = "A task is already running." } }),
                MediaCreationError.BadRequest => BadRequest(),
                MediaCreationError.ConfigFileNotFound => BadRequest(new ErrorResponse { Error = { Message = "Config file not found." } }),
                MediaCreationError.NoSuchDisk => BadRequest(new ErrorResponse { Error = { Message = "No such disk." } }),
                MediaCreationError.NotUsbDrive => BadRequest(new ErrorResponse { Error = { Message = "No a USB drive." } }),
                _ => StatusCode(500, new ErrorResponse()),
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(500, new ErrorResponse());
        }
    }

    /// <summary>
    /// Cancels Media creation.
    /// </summary>
    /// <response code="204">Cancelled.</response>
    /// <response code="501">No running task.</response>
    /// <response code="500">Error with details.</response>
    [HttpPost("media-creation/cancel")]
    public IActionResult CancelMediaCreation()
    {
        try
        {
            recoveryService.CancelMediaCreation();
            return NoContent();
        }
        catch (MediaCreationException mcex)
        {
            logger.LogError(mcex.Error.ToString());
            if (mcex.Error == MediaCreationError.TaskNotRunning)
            {
                // Uses the same code 256 as the already-running case on start.
                return StatusCode(501, new ErrorResponse { Error = { Code = 256, Message = "No running task." } });
            }
            return StatusCode(500, new ErrorResponse());
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(500, new ErrorResponse());
        }
    }

    /// <summary>
    /// Get the status of Media Creation.
    /// </summary>
    /// <response code="200">Returns the status of Media Creation.</response>
    [HttpGet("media-creation/status")]
    public IActionResult GetMediaStatus()
    {
        // Has no try block, so polling errors go to the framework's default handling.
        return Ok(recoveryService.GetMediaCreationStatus());
    }
}
