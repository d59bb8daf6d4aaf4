/*
 * Exposes named extension methods to clients over HTTP and over web sockets. InvokeMethod looks a
 * method up by name and runs it on a thread-pool task. It then either waits for the task, with an
 * optional timeout in seconds, or returns 202 and reports the outcome later through the method's
 * PostResult. The web socket path takes two requests. A POST has the extension method service
 * prepare an invocation and returns its ticket id. A GET is then upgraded to a web socket, which
 * is handed to the same service.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenratec.Hdp.Timeback.ExtensionMethods;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Controllers;

[Authorize(Roles = Roles.Basic)]
[ApiController]
[Produces("application/json")]
public class ExtensionController : ControllerBase
{
    private readonly IExtensionMethodService _extMethodService;
    private readonly ILogger<ExtensionController> _logger;

    public ExtensionController(IExtensionMethodService extMethodService,
        ILogger<ExtensionController> logger)
    {
        _extMethodService = extMethodService;
        _logger = logger;
    }

    [HttpPost, Route("extension-methods")]
    public IActionResult InvokeMethod([FromBody] MethodInvocationRequest request)
    {
        _logger.LogInformation(request.ToString());

        // Timeout is in seconds, and zero means no limit. For example, Timeout 5 gives a
        // five-second bounded Wait, while Timeout 0 equals TimeSpan.Zero and takes the unbounded
        // Wait branch.
        TimeSpan timeout = TimeSpan.FromSeconds(request.Timeout);
        // The task lambda assigns this variable. It stays empty until the method returns, and a
        // timed-out Wait does not cancel the task that writes it.
        string? result = "";
        try
        {
            // The ArgumentException handler below answers 400 with code 1 and the message that the
            // method could not be found.
            IMethod method = Methods.GetMethod(request.Name);
            IAsynchronousMethod? asyncMethod = request.Async ? (IAsynchronousMethod)method : null;
            Task<string?> t = Task.Run(() => result = method.Invoke(request.Args));
            // In async mode the caller gets 202 at once and the outcome is reported later through
            // PostResult, so the method must implement IAsynchronousMethod or the cast above
            // throws before the method starts and is caught by the generic handler.
            if (request.Async)
            {
                Task.Run(() =>
                {
                    try
                    {
                        if (timeout != TimeSpan.Zero)
                        {
                            // In async mode the 202 has already been returned by the time this
                            // wait ends. A timeout or failure therefore reaches the caller only
                            // through PostResult(false, null) in the catches below.
                            if (!t.Wait(timeout))
                            {
                                // Server operation timed out.
                                throw new TimeoutException();
                            }
                        }
                        else
                        {
                            t.Wait();
                        }

                        // Wait has returned, so the task has finished assigning result and this
                        // posts the method's output with success true.
                        asyncMethod!.PostResult(true, result);
                    }
                    catch (TimeoutException e)
                    {
                        _logger.LogWarning(e, "Async method timed out.");
                        asyncMethod!.PostResult(false, null);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Async method exception occurred.");
                        asyncMethod!.PostResult(false, null);
                    }
                });
                return Accepted();
            }

            // In sync mode a timeout is thrown as TimeoutException and answered with 500. A method
            // that completes falls through to the 200 response with Success true and its output.
            if (timeout != TimeSpan.Zero)
            {
                if (!t.Wait(timeout))
                {
                    // Server operation timed out.
                    throw new TimeoutException();
                }
            }
            else
            {
                t.Wait();
            }
        }
        catch (ArgumentException e)
        {
            _logger.LogError(e.Message);
            ErrorResponse errorResponse = new()
            {
                Error =
                {
                    Code = 1,
                    Message = "Could not find the specified method.",
                },
            };
            return BadRequest(errorResponse);
        }
        catch (InvocationException e)
        {
            _logger.LogError(e.Message);
            // Method-specific errors are sent as part of the result.
            MethodInvocationResult invocationResult = new()
            {
                Success = false,
                Output = null,
            };
            return Ok(invocationResult);
        }
        catch (TimeoutException e)
        {
            _logger.LogWarning(e, "Sync method timed out.");
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse());
        }
        catch (Exception e)
        {
            _logger.LogError(e.Message);
            MethodInvocationResult invocationResult = new()
            {
                Success = false,
                Output = null,
            };
            return Ok(invocationResult);
        }

        MethodInvocationResult methodInvocationResult = new()
        {
            Success = true,
            Output = result,
        };
        return Ok(methodInvocationResult);
    }

    [HttpPost, Route("extension-methods/websocket")]
    public IActionResult PrepareWebsocketInvocation([FromBody] WebsocketMethodInvocationRequest request)
    {
        try
        {
            // The id returned by the service is sent back with status 201. Any exception during
            // preparation is logged in full and answered with 500 and an empty ErrorResponse.
            WebsocketMethodInvocationTicket ticket = new()
            {
                TicketId = _extMethodService.PrepareWebsocketInvocation(request),
            };
            return StatusCode(StatusCodes.Status201Created, ticket);
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse());
        }
    }

    [HttpGet, Route("extension-methods/websocket")]
    public async Task CreateExtensionMethodConnection()
    {
        // Only upgraded requests reach the service, and a plain HTTP GET gets 400.
        if (HttpContext.WebSockets.IsWebSocketRequest)
        {
            using System.Net.WebSockets.WebSocket webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync();
            // The call blocks until the invocation ends, so the socket's using scope outlives it.
            _extMethodService.InvokeWebsocketMethod(webSocket);
        }
        else
        {
            HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
        }
    }
}
