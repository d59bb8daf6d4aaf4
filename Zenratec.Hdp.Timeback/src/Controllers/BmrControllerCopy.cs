/*
 * Serves endpoints under "bmr" that only callers in the Local role can reach. Each action forwards
 * to the injected IBmrService and maps that service's exceptions to status codes. A
 * FileNotFoundException from a driver install becomes 400. A BmrException becomes 501 carrying its
 * code and message, except in ExecuteWpeutil, where it becomes 500. Any other exception is logged
 * and returns 500 with an empty ErrorResponse. GetVersionInfo has no handler, so its exceptions
 * propagate.
 */
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Zenratec.Hdp.Timeback.Controllers
{
    [ApiController]
    [Authorize(Roles = "Local")]
    [Route("bmr")]
    [Produces("application/json")]
    public class BmrController : ControllerBase
    {
        private ILogger<BmrController> _logger;
        private IBmrService _service;

        public BmrController(ILogger<BmrController> logger, IBmrService bmrService)
        {
            _logger = logger;
            _service = bmrService;
        }

        [HttpGet("version")]
        public IActionResult GetVersionInfo()
        {
            VersionInfo info = _service.GetVersion();
            return Ok(info);
        }

        [HttpGet]
        [Route("drivers")]
        public IActionResult GetDrivers()
        {
            try
            {
                DriverInfo[] drivers = _service.GetDrivers();
                // The anonymous wrapper makes the JSON body an object with a drivers array, not a
                // bare array.
                return Ok(new
                {
                    drivers
                });
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                return StatusCode(500, new ErrorResponse());
            }
        }


        [HttpPost]
        [Route("drivers/install")]
        public IActionResult InstallDriver(InstallDriverRequest request)
        {
            try
            {
                // InfPath is passed on unchanged, and a missing file is reported to the client as
                // 400.
                _service.InstallDriver(request.InfPath);
                return NoContent();
            }
            catch (FileNotFoundException e)
            {
                _logger.LogError(e.ToString());
                return BadRequest(new ErrorResponse
                {
                    Error = { Message = "No such file." }
                });
            }
            catch (BmrException e)
            {
                _logger.LogError(e.ToString());
                // 501 carries the service's own code and message through to the client.
                return StatusCode(501, new ErrorResponse
                {
                    Error = { Code = e.Code, Message = e.Message }
                });
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                return StatusCode(500, new ErrorResponse());
            }
        }

        [HttpPost]
        [Route("wpeutil")]
        public IActionResult ExecuteWpeutil(WpeUtilRequest request)
        {
            var operation = request.Operation;
            // The comparison is ordinal and case-sensitive, so "Reboot" or "SHUTDOWN" gets 400
            // before the service is called.
            if (!operation.Equals("reboot") && !operation.Equals("shutdown"))
            {
                return BadRequest(new ErrorResponse
                {
                    Error = { Message = "Invalid operation." }
                });
            }
            try
            {
                _service.ExecuteWpeutil(operation);
                return NoContent();
            }
            catch (BmrException e)
            {
                // Unlike InstallDriver and SetNetworkAdapter, a BmrException here is returned as
                // 500 and is not logged.
                ErrorResponse response = new ErrorResponse
                {
                    Error = new ErrorResponse.ErrorModel
                    {
                        Code = e.Code,
                        Message = e.Message,
                    }
                };
                return StatusCode(500, response);
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                return StatusCode(500, new ErrorResponse());
            }
        }
        
        [HttpPost]
        [Route("network-adapters/configure")]
        public IActionResult SetNetworkAdapter(SetNetworkRequest request)
        {
            try
            {
                // The controller does no validation of its own; the whole request goes to the
                // service.
                _service.SetNetworkAdapter(request);
                return NoContent();
            }
            catch (BmrException e)
            {
                var response = new ErrorResponse
                {
                    Error = new ErrorResponse.ErrorModel
                    {
                        Code = e.Code,
                        Message = e.Message,
                    }
                };
                return StatusCode(501, response);
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                return StatusCode(500, new ErrorResponse());
            }
        }
    }
}
