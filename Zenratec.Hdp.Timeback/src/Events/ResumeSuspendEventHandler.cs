/*
 * Refreshes the current inventory by its uuid and then reports a PowerOn backup job event. When no
 * inventory exists, it does nothing.
 */
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Events
{
    internal class ResumeSuspendEventHandler : EventHandler
    {
        protected override void HandleInternal()
        {
            dynamic? inventory = HdpUtils.GetInventory();
            if (inventory == null)
            {
                return;
            }
            HdpUtils.RefreshInventory((string)inventory.uuid);
            Application.GetService<IEventService>().OnBackupJobEventTriggered(BackupJobEvent.PowerOn);
        }
    }
}
