/*
 * After a boot, refreshes the inventory. If the machine booted within five minutes and has a
 * backup job, it waits two minutes and raises a power-on backup job event, unless the stored
 * power-on backup is too recent.
 */
using Zenratec.Hdp.Timeback.Migrations;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using System.Management;

namespace Zenratec.Hdp.Timeback.Events
{
	internal class PowerOnEventHandler : EventHandler
	{
		private const int DelayMinutes = 2;
		private const int Threshold = 5;

		protected override void HandleInternal()
		{
			var inventory = HdpUtils.GetInventory();
			if (inventory == null)
				return;

			var uuid = (string)inventory.uuid;
			HdpUtils.RefreshInventory(uuid);

			// Don't create backup job event if the service was restarted manually. E.g. software update.
			var now = DateTime.Now;
			var lastUpTime = GetLastUpTime();
			// For example, a boot three minutes ago passes, while a service started ten minutes
			// after boot returns here.
			if ((now - lastUpTime).TotalMinutes > Threshold)
			{
				logger.LogDebug("It seems that the service was restarted manually.");
				return;
			}

			var backupJob = HdpUtils.GetBackupJob(uuid);
			if (backupJob == null)
				return;
		
			var jobId = (string)backupJob.uuid;
			// Blocks the calling thread for the whole delay.
			Thread.Sleep(TimeSpan.FromMinutes(DelayMinutes));
			
			using var context = new Database.AppDbContext();
			var evt = context.BackupEvent
				.Where(x => x.EventType == BackupEventType.PowerOn)
				.Where(x => x.JobId.Equals(jobId))
				.SingleOrDefault();
			
			// Measured from `now`, taken before the sleep: a backup one minute earlier is ignored,
			// while three minutes earlier triggers the event.
			if (evt == null || (now - evt.LastBackupTime).TotalMinutes > DelayMinutes)
				Application.GetService<IEventService>().OnBackupJobEventTriggered(BackupJobEvent.PowerOn);
			else
				logger.LogInformation("Ignore too close power on event.");
		}

		private DateTime GetLastUpTime()
		{
			using var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem");
			using var collection = searcher.Get();
			foreach (ManagementBaseObject obj in collection)
				return ManagementDateTimeConverter.ToDateTime(obj["LastBootUpTime"].ToString());

			throw new Exception("Failed to get the last boot time.");
		}
	}
}
