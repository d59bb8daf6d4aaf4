using System.Net.WebSockets;

using Zenratec.Hdp.Timeback.Events;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    /// <summary>
    /// Domain interface: manages WebSocket connections and event broadcasting.
    /// </summary>
    public interface IWebSocketService
    {
        /// <summary>
        /// Each socket stays owned by the service until it is closed; the task ends then.
        /// </summary>
        Task HandleLocalWebSocket(WebSocket ws);
        void SearchNas(WebSocket ws);
        void PushEvent(HdpEvent e);
        void CloseAllConnections();
    }
}
