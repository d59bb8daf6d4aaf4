/*
 * Declares adding an event log and reading logs, up to 300 by default.
 */
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    public interface ILogService
    {
        void AddLog(EventLog log);
        EventLog[] GetEventLogs(int limit = 300);
    }
}
