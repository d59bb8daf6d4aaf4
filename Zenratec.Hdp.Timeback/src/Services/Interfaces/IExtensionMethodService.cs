/*
 * Declares preparing a WebSocket method invocation, which yields a string, and invoking a method
 * over a given socket.
 */
using System.Net.WebSockets;

using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    public interface IExtensionMethodService
    {
        string PrepareWebsocketInvocation(WebsocketMethodInvocationRequest request);
        void InvokeWebsocketMethod(WebSocket webSocket);
    }
}
