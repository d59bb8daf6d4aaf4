/*
 * One row per event type, keyed by EventType, holding a job id and the last backup time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Database
{
    public class BackupEvent
    {
        [Key]
        public int EventType { get; set; }
        public string JobId { get; set; }
        public DateTime LastBackupTime { get; set; }
    }
}
