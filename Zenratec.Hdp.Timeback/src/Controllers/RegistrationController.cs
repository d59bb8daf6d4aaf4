/*
 * Serves the device's registration over HTTP. Reading the record goes straight to the database,
 * while registering, unregistering and reading server state go through IRegistrationService. Any
 * of the Basic, Local or BusinessAgent roles may read the record, but the other actions need
 * Basic. Known service error codes become 409 or 400 responses with an ErrorResponse body and are
 * logged by code. An unexpected error code escapes as an AssertionFailedException, and any other
 * exception is logged in full and answered with an empty 500 body.
 */
using Microsoft.AspNetCore.Mvc;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Exceptions;
using Microsoft.AspNetCore.Authorization;

namespace Zenratec.Hdp.Timeback.Controllers
{
    [ApiController]
    [Route("registration")]
    [Produces("application/json")]
    public class RegistrationController: ControllerBase
    {
        private IRegistrationService _service;
        private ILogger<RegistrationController> _logger;
        public RegistrationController(IRegistrationService regService,
                                      ILogger<RegistrationController> logger)
        {
            _service = regService;
            _logger = logger;
        }

        /// <summary>
        /// The comma-separated role list admits a caller who holds any one of the three roles.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = $"{JwtRole.Basic},{JwtRole.Local},{JwtRole.BusinessAgent}")]
        public IActionResult GetInfo()
        {
            // Each call builds its own context, which is disposed when the block ends; this action
            // does not use the injected service.
            using (var db = new AppDbContext())
            {
                // SingleOrDefault returns null for an empty table and throws if there is more than
                // one row. There is no try block here, so that exception leaves the action
                // unhandled.
                Registration? record = db.Registration.SingleOrDefault();
                if (record == null)
                {
                    // An unregistered device still gets 200, with a RegistrationInfo left at its
                    // default values.
                    return Ok(new RegistrationInfo());
                }
                else
                {
                    return Ok(new RegistrationInfo
                    {
                        HdpUuid = record.HdpUuid,
                        InventoryId = record.InventoryId
                    });
                }
            }
        }

        [HttpPost]
        [Authorize(Roles = JwtRole.Basic)]
        public IActionResult Register(RegistrationInfo request)
        {
            try
            {
                // request validated in RegistrationService.Register
                _service.Register(request);
                return NoContent();
            }
            catch (RegisterException rx)
            {
                _logger.LogError("{ErrorCode}", rx.Error);
                switch (rx.Error)
                {
                    case RegisterError.AlreadyRegistered:
                        // The Error = { ... } syntax sets members on the Error object that
                        // ErrorResponse already holds rather than assigning a new one.
                        return Conflict(new ErrorResponse
                        {
                            Error = { Message = "The TimeBack has already been registered." }
                        });
                    default:
                        // An exception thrown inside a catch clause is not caught by the catch
                        // (Exception) clause below it, so this one propagates out of the action.
                        throw new AssertionFailedException(rx.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("{Exception}", ex.ToString());
                // The client gets an empty default ErrorResponse, and the exception text goes only
                // to the log.
                return StatusCode(500, new ErrorResponse());
            }
        }

        [HttpDelete]
        [Authorize(Roles = JwtRole.Basic)]
        public IActionResult Delete()
        {
            try
            {
                _service.Unregister();
                return NoContent();
            }
            catch (UnregisterException rux)
            {
                _logger.LogError("{ErrorCode}", rux.Error);
                switch (rux.Error)
                {
                    case UnregisterError.NoRegisteredServer:
                        // Unlike the Conflict case above, this response sets a body Code, 256, as
                        // well as the message.
                        return BadRequest(new ErrorResponse
                        {
                            Error = {
                                Code = 256,
                                Message = "There is no registered HDP.",
                            }
                        });
                    default:
                         throw new AssertionFailedException(rux.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("{Exception}", ex.ToString());
                return StatusCode(500, new ErrorResponse());
            }
        }

        [HttpGet("state")]
        [Authorize(Roles = JwtRole.Basic)]
        public IActionResult GetState()
        {
            try
            {
                int state = _service.GetServerState();
                return Ok(new ServerState
                {
                    State = state
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("{Exception}", ex.ToString());
                return StatusCode(500, new ErrorResponse());
            }
        }
    }
}
