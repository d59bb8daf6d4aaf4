using Microsoft.Win32.TaskScheduler;

namespace Zenratec.Hdp.Timeback.Utils.Windows
{
    /// <summary>
    /// A task that wakes the computer from sleep at its triggers, so scheduled backups can run.
    /// </summary>
    internal class WakeUpTaskTemplate : ITaskTemplate
    {
        public string Name => "WakeUp";

        public void Configure(TaskDefinition def)
        {
            def.RegistrationInfo.Description = "Wakes the computer up for HDP backups.";
            def.Principal.UserId = "SYSTEM";
            def.Principal.LogonType = TaskLogonType.ServiceAccount;
            def.Settings.WakeToRun = true;
            def.Settings.DisallowStartIfOnBatteries = false;
            def.Settings.StopIfGoingOnBatteries = false;
            // Waking is the whole job; the action itself only has to end at once.
            def.Actions.Add(new ExecAction("cmd.exe", "/c exit 0"));
        }
    }
}
