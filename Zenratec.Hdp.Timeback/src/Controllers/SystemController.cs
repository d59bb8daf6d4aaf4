/*
 * Exposes system operations over HTTP to callers holding the Basic role. The endpoints cover
 * version and device info, network adapters, directory listing, routing rules, connection tests,
 * power settings, scheduled tasks and the update manager. Each action forwards to ISystemService
 * and turns its result or exception into a status code. Routing-rule add and delete share one
 * error mapping in DoRoutingRuleAction. Unexpected exceptions are logged in full and answered with
 * an empty 500 ErrorResponse. Some actions have no try block, so their exceptions propagate
 * unhandled.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenratec.Hdp.Timeback.Exceptions;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils.PInvoke;

namespace Zenratec.Hdp.Timeback.Controllers
{
    /// <summary>
    /// There is no class-level Route, so each action's template is its whole path, and the
    /// Authorize attribute applies to every action.
    /// </summary>
    [ApiController]
    [Authorize(Roles = JwtRole.Basic)]
    [Produces("application/json")]
    public class SystemController: ControllerBase
    {
        private ILogger<SystemController> _logger;
        private ISystemService _service;
        public SystemController(ILogger<SystemController> logger, ISystemService systemService)
        {
            _logger = logger;
            _service = systemService;
        }

        [HttpGet("service-status")]
        public IActionResult GetStatus()
        {
            // The action does no work: a 204 only shows that the service answered and the caller's
            // token holds the Basic role.
            return NoContent();
        }

        [HttpGet("version")]
        public IActionResult GetVersionInfo()
        {
            var version = _service.GetVersionInfo();
            return Ok(version);
        }

        [HttpGet("device-info")]
        public IActionResult GetDeviceInfo()
        {
            var deviceInfo = _service.GetDeviceInfo();
            return Ok(deviceInfo);
        }

        [HttpGet("network-adapters")]
        public IActionResult GetNetworkAdapters()
        {
            var result = _service.GetNetworkAdapters();
            // The array is wrapped in an object, so the JSON body is an object with one adapters
            // property rather than a bare array.
            return Ok(new { Adapters = result });
        }

        [HttpPost("list-directory")]
        public IActionResult ListDirectory(ListDirectoryRequest request)
        {
            string path = request.Path;
            // Directory.Exists returns false instead of throwing for null, empty or malformed
            // paths, so all of these get 400.
            if (!Directory.Exists(path))
            {
                return BadRequest(new ErrorResponse
                {
                    Error = { Message = "No such directory." }
                });
            }

            // Directories and Files are filled only when requested; otherwise they keep whatever
            // default ListDirectoryResponse gives them.
            var response = new ListDirectoryResponse
            {
                Path = path
            };
            if (request.IncludeDirectories)
            {
                response.Directories = _service.GetDirectoryEntries(path);
            }
            if (request.IncludeFiles)
            {
                response.Files = _service.GetFileEntries(path);
            }

            return Ok(response);
        }

        [HttpPost("routing-rules")]
        public IActionResult AddRoutingRule(AddRoutingRuleRequest request)
        {
            return DoRoutingRuleAction(() =>
            {
                _service.AddRoutingRule(request);
            });
        }

        [HttpDelete("routing-rules")]
        public IActionResult DeleteRoutingRule(string destination)
        {
            return DoRoutingRuleAction(() =>
            {
                _service.DeleteRoutingRule(destination);
            });
        }

        /// <summary>
        /// Add and delete pass their service call as a delegate, so both share the same success
        /// response and error mapping.
        /// </summary>
        private IActionResult DoRoutingRuleAction(Action action)
        {
            try
            {
                action();
                return NoContent();
            }
            catch (RoutingRuleException rx)
            {
                ObjectResult result;

                // Every branch answers with status 501, so clients tell the cases apart by the
                // body Code: 256 means the rule exists, 257 means no such adapter, and 512 means
                // no such rule. Misc and any other value get a message but no Code.
                switch (rx.Error)
                {
                    case RoutingRuleError.RuleAlreadyExist:
                        result = StatusCode(501, new ErrorResponse
                        {
                            Error =
                            {
                                Code = 256,
                                Message = "The specified routing rule already exists.",
                            }
                        });
                        break;
                    case RoutingRuleError.AdapterNotFound:
                        result = StatusCode(501, new ErrorResponse
                        {
                            Error =
                            {
                                Code = 257,
                                Message = "The specified adapter does not exist.",
                            }
                        });
                        break;
                    case RoutingRuleError.RuleNotFound:
                        result = StatusCode(501, new ErrorResponse
                        {
                            Error =
                            {
                                Code = 512,
                                Message = "The specified routing rule does not exist.",
                            }
                        });
                        break;
                    default:
                        result = StatusCode(501, new ErrorResponse
                        {
                            Error = { Message = "Unknown error occurred." }
                        });
                        break;
                }
                // Routing-rule errors are returned without being logged; only the general catch
                // writes to the log.
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError("{Exception}", ex.ToString());
                return StatusCode(500, new ErrorResponse());
            }
        }

        [HttpPost("test-connection")]
        public async Task<IActionResult> TestConnectionAsync(TestConnectionRequest request)
        {
            // There is no try block, so a service exception propagates unhandled.
            var status = await _service.TestConnectionAsync(request.IpAddress, request.Port);
            // The enum is sent as its number, so for example Unreachable goes out as 2 and
            // UnknownError as 255.
            var response = new TestConnectionResponse
            {
                Status = (int)status
            };
            return Ok(response);
        }

        [HttpGet("power-settings")]
        public IActionResult GetPowerSettings()
        {
            try
            {
                var settings = _service.GetPowerSettings();
                return Ok(settings);
            }
            catch (Win32ApiException wax)
            {
                _logger.LogError("{Message}", wax.Message);
                // The Win32ApiException message is passed to the client, unlike the empty body
                // returned for other exceptions.
                return StatusCode(500, new ErrorResponse
                {
                    Error = { Message = wax.Message }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("{Exception}", ex.ToString());
                return StatusCode(500, new ErrorResponse());
            }
        }

        [HttpPost("task-schedulers")]
        public IActionResult CreateScheduledTask(AddScheduledTaskRequest request)
        {
            try
            {
                _service.AddScheduledTask(request);
                return NoContent();
            }
            catch (Exception ex) when (ex is BadRequestException || ex is JsonException)
            {
                return BadRequest(new ErrorResponse
                {
                    Error = { Message = ex.Message }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("{Exception}", ex.ToString());
                return StatusCode(500, new ErrorResponse());
            }
        }

        [HttpDelete("task-schedulers")]
        public IActionResult DeleteAllScheduledTasks()
        {
            try
            {
                _service.DeleteAllScheduledTasks();
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError("{Exception}", ex.ToString());
                return StatusCode(500, new ErrorResponse());
            }
        }

        [HttpPost("update-manager")]
        public IActionResult Update(UpdateRequest request)
        {
            try
            {
                _service.RunUpdateManager(request.Args);
                return NoContent();
            }
            catch (UpdateManagerException umx)
            {
                _logger.LogError("{Exception}", umx.ToString());
                // AlreadyRunning maps to 409 with the exception message. Any other
                // UpdateManagerError maps to an empty 500, after the full exception has been
                // logged above.
                return umx.Error switch
                {
                    UpdateManagerError.AlreadyRunning => Conflict(new ErrorResponse
                    {
                        Error = { Message = umx.Message }
                    }),
                    _ => StatusCode(500, new ErrorResponse()),
                };
            }
            catch (Exception ex)
            {
                _logger.LogError("{Exception}", ex.ToString());
                return StatusCode(500, new ErrorResponse());
            }
        }
    }
}
