/*
 * Receives notifications that the HDP server posts and passes them on. Job status updates go to
 * the event service. Each defined HdpEvent is logged and then pushed first to the system tray
 * service and then to the web socket service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenratec.Hdp.Timeback.Events;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using static Zenratec.Hdp.Timeback.Events.HdpEvent;

namespace Zenratec.Hdp.Timeback.Controllers;

// HDP server notification hub
[ApiController]
[Authorize(Roles = Roles.Basic)]
[Produces("application/json")]
public class EventController : ControllerBase
{
    private readonly ILogger<EventController> _logger;
    private readonly IEventService _eventService;
    private readonly ISystemTrayService _systemTrayService;
    private readonly IWebSocketService _webSocketService;

    public EventController(ILogger<EventController> logger, IEventService eventService,
        ISystemTrayService systemTrayService, IWebSocketService webSocketService)
    {
        _logger = logger;
        _eventService = eventService;
        _systemTrayService = systemTrayService;
        _webSocketService = webSocketService;
    }

    [HttpPost, Route("jobs/status")]
    public IActionResult UpdateJobStatus(JobStatusEvent e)
    {
        _eventService.OnJobStatusUpdated(e);
        return NoContent();
    }

    [HttpPost, Route("events")]
    public IActionResult Notify(Notification notification)
    {
        HdpEvent e = notification.Event;
        // Enum.IsDefined rejects integer values that have no named member. Such a value is logged
        // in hexadecimal and answered with 400, and neither push target sees it.
        if (Enum.IsDefined(e))
        {
            _logger.LogInformation($"Received event: {e}.");
            _systemTrayService.PushEvent(e);
            _webSocketService.PushEvent(e);
        }
        else
        {
            _logger.LogWarning("Undefined event: {0:X}", (int)e);
            return BadRequest();
        }

        return NoContent();
    }
}
