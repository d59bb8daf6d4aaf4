/*
 * On resume from suspend, reloads the stored inventory, refreshes it by its uuid, and raises the
 * PowerOn backup job event. With no inventory it does nothing.
 */
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;


namespace Zenratec.Hdp.Timeback.Events;

/// <summary>
/// Handle the resume event of suspend.
/// </summary>
internal class ResumeSuspendEventHandler : EventHandler
{
    protected override void HandleInternal()
    {
        var inventory = HdpUtils.GetInventory();
        if (inventory == null)
            return;

        var uuid = (string)inventory.uuid;
        HdpUtils.RefreshInventory(uuid);

        var eventService = Application.GetService<IEventService>();
        eventService.OnBackupJobEventTriggered(BackupJobEvent.PowerOn);
    }
}
