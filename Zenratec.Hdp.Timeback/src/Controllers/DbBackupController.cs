/*
 * Exposes database backup steps for callers with the Basic role: checking VSS, reading database
 * information, truncating the log, and starting up or shutting down the database. Each action
 * delegates to the injected IDbBackupService and returns 200 with data or 204. Failures are logged
 * and mapped to HTTP statuses by the ErrorCode inside a DbBackupException. The four request-taking
 * actions repeat the same mapping, so any change to it must be made in each. Exceptions of any
 * other type give 501 with an empty ErrorResponse.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Controllers;

[ApiController]
[Authorize(Roles = Roles.Basic)]
[Route("db-backup")]
[Produces("application/json")]
public class DbBackupController : ControllerBase
{
    /// <summary>
    /// Declared as the non-generic ILogger but holds the ILogger&lt;DbBackupController&gt; injected
    /// below, so log entries keep this controller's category.
    /// </summary>
    private Microsoft.Extensions.Logging.ILogger logger;
    private IDbBackupService dbBackupService;

    public DbBackupController(Microsoft.Extensions.Logging.ILogger<DbBackupController> logger,
        IDbBackupService dbBackupService)
    {
        this.logger = logger;
        this.dbBackupService = dbBackupService;
    }

    // ===== POST db-backup/check-vss =====
    //
    [HttpPost]
    [Route("check-vss")]
    public IActionResult CheckVss()
    {
        try
        {
            // The VSS check has no code-specific mapping, so any failure, typed or not, answers
            // 501. A DbBackupException adds its code and message to the body.
            dbBackupService.CheckVss();
            return NoContent();
        }
        catch (DbBackupException ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(501, new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(501, new ErrorResponse());
        }
    }

    // ===== POST db-backup/retrieve-db-info =====
    //
    [HttpPost]
    [Route("retrieve-db-info")]
    public IActionResult GetDbInfo(DbOperationRequest request)
    {
        try
        {
            // The request is passed whole to the service, and its result becomes the 200 body.
            var dbInfo = dbBackupService.GetDbInfo(request);
            return Ok(dbInfo);
        }
        catch (DbBackupException ex)
        {
            logger.LogError(ex.ToString());

            // The status is chosen by code: NoMatchingDiskUuid gives 422, FailToConnectDb gives
            // 503, NoInstanceInDb gives 404, and any other code gives 501. For example, a
            // DbBackupException with FailToConnectDb yields 503 with that code and the exception
            // message in the body.
            switch (ex.Code)
            {
                case ErrorCode.NoMatchingDiskUuid:
                    return StatusCode(422,
                        new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
                case ErrorCode.FailToConnectDb:
                    return StatusCode(503,
                        new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
                case ErrorCode.NoInstanceInDb:
                    return NotFound(new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
                default:
                    return StatusCode(501,
                        new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
            // A non-DbBackupException carries no code, so the body is an empty ErrorResponse sent
            // with 501.
            return StatusCode(501, new ErrorResponse());
        }
    }

    // ===== POST db-backup/truncate-log =====
    //
    [HttpPost]
    [Route("truncate-log")]
    public IActionResult TruncateLog(DbOperationWithNamesRequest request)
    {
        try
        {
            // Takes the names-carrying request type shared with StartupDb and ShutdownDb. Success
            // returns 204 with no body.
            dbBackupService.TruncateLog(request);
            return NoContent();
        }
        catch (DbBackupException ex)
        {
            logger.LogError(ex.ToString());

            // Uses the same code-to-status mapping as GetDbInfo. Keep the four copies in step so a
            // client sees the same status for the same code from every operation.
            switch (ex.Code)
            {
                case ErrorCode.NoMatchingDiskUuid:
                    return StatusCode(422,
                        new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
                case ErrorCode.FailToConnectDb:
                    return StatusCode(503,
                        new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
                case ErrorCode.NoInstanceInDb:
                    return NotFound(new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
                default:
                    return StatusCode(501,
                        new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(501, new ErrorResponse());
        }
    }

    // ===== POST db-backup/startup-db =====
    //
    [HttpPost]
    [Route("startup-db")]
    public IActionResult StartupDb(DbOperationWithNamesRequest request)
    {
        try
        {
            // Success gives 204, and failures go through the shared mapping below.
            dbBackupService.StartupDb(request);
            return NoContent();
        }
        catch (DbBackupException ex)
        {
            logger.LogError(ex.ToString());

            // Mapped like the other operations, giving 422, 503, 404 or 501 depending on ex.Code.
            switch (ex.Code)
            {
                case ErrorCode.NoMatchingDiskUuid:
                    return StatusCode(422,
                        new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
                case ErrorCode.FailToConnectDb:
                    return StatusCode(503,
                        new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
                case ErrorCode.NoInstanceInDb:
                    return NotFound(new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
                default:
                    return StatusCode(501,
                        new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(501, new ErrorResponse());
        }
    }

    // ===== POST db-backup/shutdown-db =====
    //
    [HttpPost]
    [Route("shutdown-db")]
    public IActionResult ShutdownDb(DbOperationWithNamesRequest request)
    {
        try
        {
            // Same request shape and same error mapping as StartupDb; only the service call
            // differs.
            dbBackupService.ShutdownDb(request);
            return NoContent();
        }
        catch (DbBackupException ex)
        {
            logger.LogError(ex.ToString());

            // Any code not listed here falls to the 501 default, so giving an ErrorCode another
            // status needs a case in each action.
            switch (ex.Code)
            {
                case ErrorCode.NoMatchingDiskUuid:
                    return StatusCode(422,
                        new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
                case ErrorCode.FailToConnectDb:
                    return StatusCode(503,
                        new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
                case ErrorCode.NoInstanceInDb:
                    return NotFound(new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
                default:
                    return StatusCode(501,
                        new ErrorResponse() { Error = { Code = ex.Code, Message = ex.Message } });
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex.ToString());
            return StatusCode(501, new ErrorResponse());
        }
    }
}
