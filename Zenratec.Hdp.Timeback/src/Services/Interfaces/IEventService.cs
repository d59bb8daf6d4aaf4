/*
 * Declares callbacks for job status updates and backup-job triggers; BackupJobEvent numbers lock,
 * logout and power-on from 1.
 */
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    public enum BackupJobEvent
    {
        Lock = 1,
        Logout = 2,
        PowerOn = 3,
    }

    public interface IEventService
    {
        void OnJobStatusUpdated(JobStatusEvent e);
        void OnBackupJobEventTriggered(BackupJobEvent e);
    }
}
