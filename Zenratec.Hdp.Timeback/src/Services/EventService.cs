/*
 * Passes each job status event and backup job event to a new handler that shares the service's
 * logger, so no state is kept between events.
 */
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Events;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Services;

public class EventService(ILogger<EventService> logger) : IEventService
{
    public void OnJobStatusUpdated(JobStatusEvent e)
    {
        new JobStatusEventHandler(logger).Handle(e);
    }

    public void OnBackupJobEventTriggered(BackupJobEvent e)
    {
        new BackupJobEventHandler(logger).Handle(e);
    }
}
