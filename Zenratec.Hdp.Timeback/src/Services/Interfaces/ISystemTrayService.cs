using Zenratec.Hdp.Timeback.Events;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    /// <summary>
    /// Domain interface: system tray events and statistics.
    /// </summary>
    public interface ISystemTrayService
    {
        /// <summary>
        /// Forwards agent events to the tray.
        /// </summary>
        void PushEvent(HdpEvent e);
        void SendJobStatistics(string data);
    }
}
