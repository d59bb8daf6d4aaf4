/*
 * Starts the backup job when an incoming event matches one of the job's trigger events. Handle
 * looks up the inventory and its backup job, then compares the event's integer value with each
 * trigger option. On the first match it refreshes the inventory, records the event in the database
 * and asks the HDP API to start the job.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using System;
using System.Linq;

namespace Zenratec.Hdp.Timeback.Services.Events
{
    internal class BackupJobEventHandler
    {
        private Microsoft.Extensions.Logging.ILogger<EventService> logger;
        /// <summary>
        /// Resolved from the application's service provider when the handler is constructed.
        /// </summary>
        private readonly IHdpProxyService service = Globals.Application.GetService<IHdpProxyService>();

        public BackupJobEventHandler(Microsoft.Extensions.Logging.ILogger<EventService> logger)
        {
            this.logger = logger;
        }

        public void Handle(BackupJobEvent e)
        {
            dynamic hdpInventory = HdpUtils.GetInventory();
            // A missing inventory or job ends handling silently, with no log entry.
            if (hdpInventory == null)
            {
                return;
            }

            dynamic job = HdpUtils.GetBackupJob((string)hdpInventory.uuid);
            if (job == null)
            {
                return;
            }

            string jobId = (string)job.uuid;

            foreach (var evt in job.trigger_events.options)
            {
                if ((int)evt == ((int)e))
                {
                    HdpUtils.RefreshInventory((string)hdpInventory.uuid);
                    // Saved before the start request, so the record is kept even if StartJob
                    // throws.
                    SaveDb(jobId, e);
                    StartJob(jobId, e);
                    return;
                }
            }

            logger.LogDebug("The trigger event is not set to the job.");
        }

        private void SaveDb(string jobId, BackupJobEvent e)
        {
            using var db = new AppDbContext();
            // One row per event type. SingleOrDefault throws if two rows share a type; otherwise a
            // missing row is inserted, or the existing one is overwritten with the new job and the
            // local time.
            var backupEvent = db.BackupEvent.Where(x => x.EventType == (int)e).SingleOrDefault();
            if (backupEvent == null)
            {
                db.BackupEvent.Add(new BackupEvent()
                {
                    EventType = (int)e,
                    JobId = jobId,
                    LastBackupTime = DateTime.Now
                });
            }
            else
            {
                backupEvent.JobId = jobId;
                backupEvent.LastBackupTime = DateTime.Now;
            }

            db.SaveChanges();
        }

        private void StartJob(string jobId, BackupJobEvent e)
        {
            logger.LogInformation($"Start the backup job '{jobId}' triggered by event '{e}'.");

            var request = new HdpApiRequest
            {
                Method = "POST",
                Endpoint = "/jobs/" + jobId + "/start",
                Payload = System.Text.Json.JsonSerializer.Serialize(new { Service = (int)e })
            };

            var response = service.InvokeApi(request);
            if (response.IsSuccess == false)
            {
                // A failed call becomes an exception carrying the response text, which propagates
                // out of Handle.
                throw new Exception(response.ToString());
            }

            logger.LogDebug(response.ToString());
        }
    }
}
